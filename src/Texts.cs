/*
 * Loads a localized text catalog once, on first use, from JSON files in a directory named by an
 * environment variable. Get throws when loading failed or the key is absent, and Format fills
 * {name} placeholders in a looked-up text.
 */
using System.Text;
using System.Text.Json;

namespace DorsaVel.WindowsAudio;

internal static class Texts {
  /// <summary>
  /// Lazy runs Load at most once and caches a null result, so Available stays false for the rest of
  /// the process.
  /// </summary>
  private static readonly Lazy<IReadOnlyDictionary<string, string>?> catalog = new(Load);

  internal static bool Available => catalog.Value != null;

  internal static string Get(string key) {
    if (catalog.Value == null || !catalog.Value.TryGetValue(key, out string? text)) {
      throw new KeyNotFoundException(key);
    }
    return text;
  }

  internal static string Format(string key, params (string Name, string Value)[] values) {
    string text = Get(key); StringBuilder builder = new();
    for (int index = 0; index < text.Length;) {
      // For example, "Hi {who}!" with ("who", "Ana") gives "Hi Ana!". An unknown name keeps its
      // braced text as is, and a '{' with no later '}' copies the rest verbatim and ends the loop.
      int start = text.IndexOf('{', index); int end = start < 0 ? -1 : text.IndexOf('}', start);
      if (start < 0 || end < 0) { builder.Append(text, index, text.Length - index); break; }
      builder.Append(text, index, start - index);
      string name = text.Substring(start + 1, end - start - 1);
      int replacement = Array.FindIndex(values, item => item.Name == name);
      builder.Append(replacement >= 0 ? values[replacement].Value : text.Substring(start, end - start + 1));
      index = end + 1;
    }
    return builder.ToString();
  }

  private static IReadOnlyDictionary<string, string>? Load() {
    string? directory = Environment.GetEnvironmentVariable("ARCHX_TEXTE"); string? variant = Environment.GetEnvironmentVariable("ARCHX_VARIANTE");
    if (directory == null || !Path.IsPathFullyQualified(directory) || directory.Contains('\0') ||
        (variant != "de-CH" && variant != "de-DE" && variant != "en-GB")) { return null; }
    try {
      Dictionary<string, string> shared = Read(Path.Combine(directory, "de-CH.json"));
      // de-CH is the base, and de-DE overlays its entries onto a copy of it. en-GB is used alone
      // but must still contain every de-CH key, or the whole catalog is rejected.
      Dictionary<string, string> overlay = variant == "en-GB" ? Read(Path.Combine(directory, "en-GB.json")) : new Dictionary<string, string>(shared, StringComparer.Ordinal);
      if (variant == "de-DE") { foreach (KeyValuePair<string, string> item in Read(Path.Combine(directory, "de-DE.json"))) { overlay[item.Key] = item.Value; } }
      return shared.Keys.All(overlay.ContainsKey) ? overlay : null;
    } catch { return null; }
  }

  private static Dictionary<string, string> Read(string path) {
    // Rejects missing files and files over 1 MiB, and any throw here makes Load return null.
    FileInfo info = new(path); if (!info.Exists || info.Length > 1048576) { throw new InvalidDataException(); }
    using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path)); if (document.RootElement.ValueKind != JsonValueKind.Object) { throw new InvalidDataException(); }
    Dictionary<string, string> values = new(StringComparer.Ordinal);
    foreach (JsonProperty item in document.RootElement.EnumerateObject()) {
      string? text = item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString() : null;
      if (string.IsNullOrEmpty(text)) { throw new InvalidDataException(); }
      values[item.Name] = text!;
    }
    return values;
  }
}
