using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteVel.Common;

/// <summary>
/// Reading and writing the agent's JSON files, such as state.json and
/// config.json, with one set of serializer options.
/// </summary>
public static class JsonFile
{
	/// <summary>
	/// camelCase names when writing, case-insensitive names when reading, and enums as their names,
	/// so renaming an enum member changes what old files deserialise to.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		// Unsafe-relaxed: URLs and weird paths into config.json keep their characters.
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		// Hand-edited config files are allowed comments and trailing commas.
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		Converters = { new JsonStringEnumConverter() }
	};

	/// <summary>
	/// Null when the file is missing or unparseable. Callers treat both as
	/// "no saved state": a writer's atomic replace briefly removes the file,
	/// and a partially written file can still parse as truncated JSON.
	/// </summary>
	public static T? Read<T>(string path) where T : class
	{
		var json = ReadText(path);
		// A type mismatch also raises JsonException and so also reads as "no saved state".
		try { return json is null ? null : JsonSerializer.Deserialize<T>(json, Options); }
		catch (JsonException) { return null; }
	}

	/// <summary>
	/// Null when missing or unreadable after a brief retry. The retry absorbs
	/// the instant between the service's atomic replace removing the old file
	/// and moving the new one into place, which otherwise surfaces as "not
	/// found". FileShare.Delete lets the replace proceed while this read is open.
	/// </summary>
	public static string? ReadText(string path)
	{
		// At most 4 attempts with 100 ms between them, about 300 ms in all before giving up.
		for (var attempt = 1; ; attempt++)
		{
			try
			{
				// A file missing at this check returns null at once. Only an IOException from the
				// open or the read is retried.
				if (!File.Exists(path)) return null;
				// ReadWrite lets a writer keep the file open; Delete lets File.Move replace it
				// while this read is open.
				using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete);
				using var reader = new StreamReader(stream);
				return reader.ReadToEnd();
			}
			catch (IOException) when (attempt < 4)
			{
				// A short wait covers the gap while the file is being replaced.
				Thread.Sleep(100);
			}
			catch (IOException) { return null; }
			catch (UnauthorizedAccessException) { return null; }
		}
	}

	public static void Write<T>(string path, T value) => WriteText(path, JsonSerializer.Serialize(value, Options));

	public static void WriteText(string path, string text)
	{
		// A bare file name has no directory and is written relative to the current directory.
		var directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

		// Per-process temp name: the tray and the service both write to this
		// folder, and a shared "<path>.tmp" let one process's replace land on
		// the other's half-written file and drop the other's write entirely.
		var temp = $"{path}.{Environment.ProcessId}.tmp";
		File.WriteAllText(temp, text);
		// The whole text is on disk before the move, so the target never holds a partial write
		// from this call.
		File.Move(temp, path, overwrite: true);
	}
}
