/*
 * Reads and writes a client's settings, which are kept as three JSON files in one directory:
 * rendering, hotkeys and hotbar shortcuts. Read puts the three files into one object and fills in
 * defaults for hotkeys and shortcuts when their files are absent, while a missing rendering file
 * is left as null. Save checks the whole object before writing any file. It then keeps the
 * existing rendering file and replaces only its audio section; SaveDisplay likewise merges keys
 * into the display section. Every write goes through WriteFile, which writes a temporary file and
 * moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conquer.Launcher;

public sealed class BetaClientSettings
{
  /// <summary>
  /// Folder that holds all three JSON files; it is not checked here and is created on the first
  /// write.
  /// </summary>
  private readonly string directory;

  public BetaClientSettings(string directory) => this.directory = directory;

  /// <summary>
  /// Returns null when the file is absent, does not parse to an object, or has no object under
  /// "display".
  /// </summary>
  public JsonObject? ReadDisplay() => ReadFile("rendering.json")?["display"] as JsonObject;

  public void SaveDisplay(JsonObject selected)
  {
    JsonObject rendering = ReadFile("rendering.json") ?? [];
    if (rendering["display"] is not JsonObject display)
    {
      display = [];
      rendering["display"] = display;
    }
    // Keys in selected overwrite keys of the same name, and all other display keys stay. The
    // values are cloned because a JsonNode that already has a parent in selected cannot be
    // attached to a second parent.
    foreach (var (key, value) in selected) display[key] = value?.DeepClone();
    WriteFile("rendering.json", rendering);
  }

  /// <summary>
  /// The default shortcuts are ten slots, F1 through F10, with no modifiers; slot 1 is
  /// {"key":"F1","ctrl":false,"alt":false,"shift":false}.
  /// </summary>
  public JsonObject Read() => new()
  {
    ["rendering"] = ReadFile("rendering.json"),
    ["hotkeys"] = ReadFile("hotkeys.json") ?? new()
    {
      ["run_toggle"] = "Slash",
      ["jump"] = "ControlLeft"
    },
    ["shortcuts"] = ReadFile("hotbar-shortcuts.json") ?? new()
    {
      ["slots"] = new JsonArray([.. Enumerable.Range(1, 10)
        .Select(function => new JsonObject
        {
          ["key"] = $"F{function}",
          ["ctrl"] = false,
          ["alt"] = false,
          ["shift"] = false
        })])
    }
  };

  public void Save(JsonObject settings)
  {
    ArgumentNullException.ThrowIfNull(settings);
    JsonObject hotkeys = settings["hotkeys"] as JsonObject
      ?? throw new ArgumentException("Missing movement keys.");
    // A missing movement key reads as null, which IsPhysicalKey rejects.
    foreach (string movement in new[] { "run_toggle", "jump" })
      if (!IsPhysicalKey(hotkeys[movement]?.GetValue<string>())) throw new ArgumentException("Unsupported movement key.");
    if (hotkeys["run_toggle"]!.GetValue<string>() == hotkeys["jump"]!.GetValue<string>())
      throw new ArgumentException("Run and jump need different keys.");
    JsonObject shortcuts = settings["shortcuts"] as JsonObject
      ?? throw new ArgumentException("Missing shortcuts.");
    JsonArray? slots = shortcuts["slots"] as JsonArray;
    // The null-conditional means that a missing or non-array "slots" also fails, because null is
    // not equal to 10.
    if (slots?.Count != 10) throw new ArgumentException("Exactly ten shortcuts are required.");
    HashSet<string> shortcutSlots = new(StringComparer.Ordinal);
    foreach (JsonNode? entry in slots)
    {
      // Null entries count toward the ten slots but are not checked.
      if (entry is null) continue;
      string? key = entry["key"]?.GetValue<string>();
      if (!IsShortcutKey(key)) throw new ArgumentException("Unsupported shortcut key.");
      foreach (string modifier in new[] { "ctrl", "alt", "shift" })
        if (entry[modifier] is not JsonValue value || !value.TryGetValue(out bool _))
          throw new ArgumentException("Missing shortcut modifier.");
      // A slot's identity combines its key and all three flags, e.g. "F1:True:False:False", so F1
      // and Ctrl+F1 can both be used; only exact repeats are rejected.
      string slot = $"{key}:{entry["ctrl"]!.GetValue<bool>()}:" +
        $"{entry["alt"]!.GetValue<bool>()}:{entry["shift"]!.GetValue<bool>()}";
      if (!shortcutSlots.Add(slot)) throw new ArgumentException("Two slots cannot use the same shortcut.");
    }
    JsonObject rendering = ReadFile("rendering.json") ?? [];

    JsonObject audio = (settings["rendering"] as JsonObject)?["audio"] as JsonObject
      ?? throw new ArgumentException("Missing audio settings.");
    foreach (string volume in new[] { "soundVolume", "musicVolume" })
    {
      int? value = audio[volume]?.GetValue<int>();
      // A missing volume gives null, which fails "not >= 0" and is rejected; 0 and 100 pass, while
      // -1 and 101 throw.
      if (value is not >= 0 or > 100) throw new ArgumentException("Volume must be 0 to 100.");
    }
    foreach (string option in new[] { "musicEnabled", "loginMusicEnabled" })
      if (audio[option] is not JsonValue value || !value.TryGetValue(out bool _))
        throw new ArgumentException("Missing audio setting.");
    // Only the audio section of the supplied rendering replaces the audio in the file; display and
    // any other sections already in the file are kept.
    rendering["audio"] = audio.DeepClone();
    // The files are written one after another, so a failure partway leaves the earlier files
    // already replaced.
    WriteFile("rendering.json", rendering);
    WriteFile("hotkeys.json", hotkeys);
    WriteFile("hotbar-shortcuts.json", shortcuts);
  }

  private JsonObject? ReadFile(string name)
  {
    string path = Path.Combine(directory, name);
    // A missing file gives null, and JSON that is not an object also gives null; malformed text
    // throws from Parse.
    return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
  }

  private void WriteFile(string name, JsonObject value)
  {
    Directory.CreateDirectory(directory);
    string path = Path.Combine(directory, name);
    // Writing beside the target and then moving with overwrite replaces the file whole, never
    // partly written.
    File.WriteAllText(path + ".launcher-tmp", value.ToJsonString());
    File.Move(path + ".launcher-tmp", path, true);
  }

  /// <summary>
  /// Accepts the named keys, "Key" plus an uppercase letter such as "KeyW", "Digit" plus a digit
  /// such as "Digit5", and F1 to F24.
  /// </summary>
  public static bool IsPhysicalKey(string? key) => key is "Slash" or "Space" or "ControlLeft" or
    "ControlRight" or "ShiftLeft" or "ShiftRight" or "AltLeft" or "AltRight" ||
    key is { Length: 4 } letterKey && letterKey.StartsWith("Key", StringComparison.Ordinal) && letterKey[3] is >= 'A' and <= 'Z' ||
    key is { Length: 6 } digitKey && digitKey.StartsWith("Digit", StringComparison.Ordinal) && char.IsAsciiDigit(digitKey[5]) ||
    IsFunctionKey(key);

  /// <summary>
  /// A single ASCII letter or digit is accepted in either case, e.g. "a" or "7".
  /// </summary>
  public static bool IsShortcutKey(string? key) => key is not null &&
    (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]) || IsFunctionKey(key) || key is "Space" or
      "Enter" or "Slash" or "Tab" or "End" or "Escape" or "Insert" or "Delete" or
      "PageUp" or "Home" or "PageDown" or "ArrowUp" or "ArrowDown" or
      "ArrowLeft" or "ArrowRight");

  /// <summary>
  /// "F12" parses to 12 and passes; "F0", "F25" and "F" fail.
  /// </summary>
  private static bool IsFunctionKey(string? key) =>
    key is not null && key.StartsWith('F') && int.TryParse(key.AsSpan(1), out int function) &&
      function is >= 1 and <= 24;
}
