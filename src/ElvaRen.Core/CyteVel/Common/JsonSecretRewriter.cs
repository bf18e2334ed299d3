using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyteVel.Common;

/// <summary>
/// Rewrites string values in config.json without touching anything that is not
/// a value: comments, trailing commas and the file's own layout survive. The
/// DPAPI protection service stores <c>dpapi:</c> values in place instead of
/// rewriting the whole file.
/// </summary>
public static class JsonSecretRewriter
{
   /// <returns>
   /// The edited file text, or null when nothing was transformed.
   /// <paramref name="formattingKept"/> is false only when the text edit could
   /// not account for every occurrence, in which case the output is the parsed
   /// file reserialised. The values are still right; only comments and layout
   /// are lost.
   /// </returns>
   public static string? Rewrite(string json, Func<string, string, string, string?> transform, out bool formattingKept)
   {
      formattingKept = true;

      // Only the document "null" parses to null. Comments and trailing commas are accepted as in
      // JsonConfigEdit.
      var root = JsonNode.Parse(json, documentOptions: ParseOptions)
         ?? throw new JsonException("config.json is empty.");

      // Ordinal, so values differing only in case get separate replacements.
      var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
      var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);

      Walk(root, "", (path, name, value) =>
      {
         // A value is identified by its text, so two places the transform replaces get the
         // same replacement: the text edit cannot tell them apart.
         if (!replacements.TryGetValue(value, out var replacement))
         {
            replacement = transform(path, name, value);
            // Untransformed values are not counted, so only values being replaced are matched
            // against the text.
            if (replacement is null || replacement == value) return null;
            replacements[value] = replacement;
         }
         // A place the transform leaves keeps its value though the same text is replaced
         // elsewhere; uncounted, it fails the text edit's count, so the fallback carries the tree.
         else if (transform(path, name, value) is not { } next || next == value) return null;
         // Tree occurrences, checked later against the text. A secret held in two properties
         // counts 2, and its literal must then appear exactly twice in the file.
         occurrences[value] = occurrences.GetValueOrDefault(value) + 1;
         return replacement;
      });

      // Null tells the caller there is nothing to write.
      if (replacements.Count == 0) return null;

      var text = TryReplaceLiterals(json, replacements, occurrences);
      if (text != null) return text;

      formattingKept = false;
      // Walk already put the new values into the tree, so this fallback carries them too.
      return root.ToJsonString(JsonFile.Options);
   }

   /// <summary>
   /// Replaces each old value's JSON literal with its new one when every
   /// occurrence can be accounted for, which is what makes file edits safe: the
   /// rest of the document is never reformatted, commas and comments stay. Any
   /// other case (the literal also appearing elsewhere in the text, or one that
   /// cannot be located) returns null, so the caller falls back to
   /// re-serialising the whole file rather than writing one that no longer says
   /// what was meant.
   /// </summary>
   internal static string? TryReplaceLiterals(
      string json, IReadOnlyDictionary<string, string> replacements, IReadOnlyDictionary<string, int> occurrences)
   {
      var text = json;
      foreach (var (oldValue, newValue) in replacements)
      {
         // The serialiser's own literal; a file that escapes the value
         // differently fails the count and takes the fallback.
         var from = JsonSerializer.Serialize(oldValue, JsonFile.Options);
         var to = JsonSerializer.Serialize(newValue, JsonFile.Options);
         // One mismatch abandons every text edit, not just this one. For example, "abc" used both
         // as a value and as a key puts its literal in the text twice against one counted
         // occurrence.
         if (CountOccurrences(text, from) != occurrences[oldValue]) return null;
         text = text.Replace(from, to, StringComparison.Ordinal);
      }
      return text;
   }

   private static int CountOccurrences(string text, string literal)
   {
      var count = 0;
      // Non-overlapping: each search resumes after the previous match.
      for (var i = text.IndexOf(literal, StringComparison.Ordinal); i >= 0; i = text.IndexOf(literal, i + literal.Length, StringComparison.Ordinal)) count++;
      return count;
   }

   private static void Walk(JsonNode node, string path, Func<string, string, string, string?> visit)
   {
      switch (node)
      {
         case JsonObject obj:
            foreach (var (key, child) in obj.ToList())
            {
               // Dotted paths, e.g. "monitor.password". Array items add "[i]", e.g.
               // "sites[0].password".
               var childPath = path.Length == 0 ? key : path + "." + key;
               if (child is JsonValue value && value.TryGetValue<string>(out var text))
               {
                  // The tree is updated too, so the re-serialised fallback holds the new value.
                  if (visit(childPath, key, text) is { } replaced) obj[key] = replaced;
               }
               else
                  Walk(child!, childPath, visit);
            }
            break;

         case JsonArray array:
            // A string sitting directly in an array is a JsonValue, which Walk ignores, so such
            // strings are never visited.
            for (var i = 0; i < array.Count; i++)
               Walk(array[i]!, $"{path}[{i}]", visit);
            break;
      }
   }

   /// <summary>
   /// The same tolerance as JsonConfigEdit.ParseOptions, so both accept the same hand-edited files.
   /// </summary>
   private static readonly JsonDocumentOptions ParseOptions = new()
   {
      CommentHandling = JsonCommentHandling.Skip,
      AllowTrailingCommas = true
   };
}
