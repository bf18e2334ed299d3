using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyteVel.Common;

/// <summary>
/// Surgical edits of the agent's config.json: change one top-level setting
/// without rewriting the file. Installers and the Admin console must never
/// loosen or reformat what the operator set by hand.
/// </summary>
public static class JsonConfigEdit
{
	/// <summary>Comments and trailing commas are tolerated, as everywhere else.</summary>
	public static readonly JsonDocumentOptions ParseOptions = new()
	{
		CommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true
	};

	/// <summary>
	/// Sets a top-level string property and returns the edited text. Where the
	/// property already holds a string the edit is textual, so every comment
	/// and the file's own layout survive, unless the same text stands in
	/// another place too: that place keeps it, and the file is re-serialised.
	/// A value equal to what is already there leaves the text untouched.
	/// </summary>
	public static string SetTopLevelString(string json, string name, string value)
	{
		// Textual edit first. Null here means the property is missing, is not a string, or already
		// holds this value.
		var edited = JsonSecretRewriter.Rewrite(json, (path, _, _) => path == name ? value : null, out _);
		if (edited != null) return edited;

		var root = Load(json);
		// A missing or non-string property lands here. An equal string returns the input
		// untouched.
		if (root[name] is JsonValue current && current.TryGetValue<string>(out var existing) && existing == value)
			return json;
		// This branch re-serialises the whole file, so comments and layout are lost.
		root[name] = value;
		return Save(root);
	}

	/// <summary>
	/// Replace every string value <paramref name="replace"/> changes, in place
	/// in the node tree, and return how many were replaced.
	/// <paramref name="replace"/> gets the property name (for array items, the
	/// name of the array) and the value; returning null leaves the value alone.
	/// </summary>
	public static int ReplaceStrings(JsonNode node, Func<string, string, string?> replace, string name = "")
	{
		var count = 0;
		switch (node)
		{
			case JsonObject obj:
				// Iterates a copy, because assigning obj[key] while enumerating the object itself
				// would fail.
				foreach (var (key, child) in obj.ToList())
					if (child is JsonValue value && value.TryGetValue<string>(out var text))
					{
						// A null or unchanged result is neither written nor counted.
						if (replace(key, text) is { } next && next != text)
						{
							obj[key] = next;
							count++;
						}
					}
					else
						count += ReplaceStrings(child!, replace, key);
				break;

			case JsonArray array:
				for (var i = 0; i < array.Count; i++)
				{
					if (array[i] is JsonValue value && value.TryGetValue<string>(out var text))
					{
						// Array items are reported under the array's own name, e.g. "urls" for
						// each entry of "urls": [...].
						if (replace(name, text) is { } next && next != text)
						{
							array[i] = next;
							count++;
						}
					}
					else
						count += ReplaceStrings(array[i]!, replace, name);
				}
				break;
		}
		return count;
	}

	/// <summary>
	/// Throws for an array or scalar root, and for the document "null".
	/// </summary>
	public static JsonObject Load(string json) =>
		JsonNode.Parse(json, documentOptions: ParseOptions) as JsonObject
		?? throw new JsonException("config.json is not a JSON object.");

	public static string Save(JsonNode root) => root.ToJsonString(JsonFile.Options);
}
