using Microsoft.Extensions.Logging;

namespace CyteVel.Common;

/// <summary>
/// Writes log entries to one file a day, <c>&lt;folder&gt;\&lt;prefix&gt;-yyyyMMdd.log</c>, one line
/// per entry, so a site's log can be read without the Event Viewer.
/// </summary>
public sealed class FileLoggerProvider(string folder, string prefix, LogLevel minimumLevel) : ILoggerProvider
{
	// Every logger of this provider appends through the same lock.
	private readonly object _gate = new();
	private readonly LogLevel _minimumLevel = minimumLevel;

	public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

	public void Dispose()
	{
	}

	private void Write(string line)
	{
		lock (_gate)
		{
			try
			{
				Directory.CreateDirectory(folder);
				File.AppendAllText(Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
			}
			catch (IOException)
			{
				// A log line that can't be written must not stop the agent.
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}

	private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
	{
		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

		public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider._minimumLevel;

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
		{
			if (!IsEnabled(logLevel)) return;
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {category}: {formatter(state, exception)}";
			if (exception is not null) line += Environment.NewLine + exception;
			provider.Write(line);
		}
	}
}
