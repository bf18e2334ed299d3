using Microsoft.Extensions.Logging;

namespace CyteVel.Common;

/// <summary>
/// One JSON settings file, read again only when it changes on disk. Secrets in it are protected in
/// place before it is parsed, and the last good copy stays current while an edit is broken, so a
/// typo never stops what is already running.
/// </summary>
public class ConfigFileStore<T> where T : class
{
	private readonly string _path;
	private readonly Func<string, T> _parse;
	private readonly Func<string, string, string, string?> _protect;
	private readonly string _secretName;
	private readonly ILogger _logger;
	// Refresh runs from the worker's tick, the pairing endpoint and the installer.
	private readonly object _gate = new();
	private DateTime? _lastWrite;
	private long _lastLength = -1;
	private bool _lastLoaded;

	/// <param name="protect">Gets (path, name, value) of each string value; returns its protected form, or null to leave it.</param>
	/// <param name="secretName">What the protected values are, for the warning, e.g. "the SQL password".</param>
	public ConfigFileStore(string path, Func<string, T> parse, Func<string, string, string, string?> protect, string secretName, ILogger logger)
	{
		_path = path;
		_parse = parse;
		_protect = protect;
		_secretName = secretName;
		_logger = logger;
	}

	/// <summary>The last settings that loaded; kept while a later edit fails.</summary>
	public T? Current { get; private set; }

	/// <summary>Why the file as it now stands doesn't load; null when it does.</summary>
	public string? Error { get; private set; }

	/// <summary>Set when a secret could not be protected, or the file's layout could not be kept.</summary>
	public string? SecretWarning { get; private set; }

	/// <summary>Raised by one on every successful load, so a caller can tell that the settings changed.</summary>
	public int Generation { get; private set; }

	public DateTimeOffset? LoadedAt { get; private set; }

	/// <summary>Reads the file again when it changed since the last call.</summary>
	/// <returns>Whether the file as it now stands loaded.</returns>
	public bool Refresh()
	{
		lock (_gate)
		{
			var info = new FileInfo(_path);
			DateTime? write = info.Exists ? info.LastWriteTimeUtc : null;
			var length = info.Exists ? info.Length : -1;
			// Unchanged since the last read: the answer stands.
			if (_lastWrite is not null && write == _lastWrite && length == _lastLength) return _lastLoaded;

			_lastLoaded = Load();
			// Taken after Load, so the file that Load itself rewrote is not read again.
			info.Refresh();
			_lastWrite = info.Exists ? info.LastWriteTimeUtc : null;
			_lastLength = info.Exists ? info.Length : -1;
			return _lastLoaded;
		}
	}

	private bool Load()
	{
		var text = JsonFile.ReadText(_path);
		if (text is null)
		{
			Error = $"{Path.GetFileName(_path)} was not found at {_path}.";
			return false;
		}

		text = ProtectSecrets(text);
		try
		{
			Current = _parse(text);
		}
		catch (Exception ex)
		{
			// The last good settings stay current.
			Error = ex.Message;
			_logger.LogWarning("{File} does not load: {Error}", Path.GetFileName(_path), ex.Message);
			return false;
		}

		Error = null;
		LoadedAt = DateTimeOffset.Now;
		Generation++;
		return true;
	}

	/// <summary>
	/// Writes the protected values back into the file. A failure only warns: the file still loads
	/// as written.
	/// </summary>
	private string ProtectSecrets(string text)
	{
		SecretWarning = null;
		try
		{
			var rewritten = JsonSecretRewriter.Rewrite(text, _protect, out var formattingKept);
			if (rewritten is null) return text;
			JsonFile.WriteText(_path, rewritten);
			if (!formattingKept)
				SecretWarning = $"{Path.GetFileName(_path)} was rewritten to encrypt {_secretName}, and its comments and layout could not be kept.";
			return rewritten;
		}
		catch (System.Text.Json.JsonException)
		{
			// Unparseable text is the parser's to report.
			return text;
		}
		catch (Exception ex)
		{
			SecretWarning = $"Could not encrypt {_secretName} in {Path.GetFileName(_path)}: {ex.Message}";
			_logger.LogWarning("{Warning}", SecretWarning);
			return text;
		}
	}
}
