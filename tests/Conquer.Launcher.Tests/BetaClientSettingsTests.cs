/*
 * Tests for BetaClientSettings, each run against its own TestFolder so that no file carries over
 * between tests. Read supplies the default keys when no file exists. Save checks a whole settings
 * object before it writes anything. SaveDisplay merges fields into the stored display rather than
 * replacing it. ValidSettings gives a baseline that Save accepts, and the rejection theory changes
 * one value of that baseline at a time.
 */
using System.Text.Json.Nodes;

namespace Conquer.Launcher.Tests;

public class BetaClientSettingsTests
{
    /// <summary>
    /// Read's defaults have no "rendering" key (see the first test), so a full audio block is added
    /// here. The rejection theory depends on this baseline passing, so that the one changed value
    /// is the only cause of the throw.
    /// </summary>
    private static JsonObject ValidSettings(BetaClientSettings settings)
    {
        var read = settings.Read();
        read["rendering"] = JsonNode.Parse("""
            {"audio":{"soundVolume":40,"musicVolume":100,"musicEnabled":true,"loginMusicEnabled":false}}
            """);
        return read;
    }

    [Fact]
    public void Read_gives_the_default_keys_when_no_file_exists()
    {
        using var folder = new TestFolder();
        var read = new BetaClientSettings(folder.Path).Read();
        Assert.Null(read["rendering"]);
        Assert.Equal("""{"run_toggle":"Slash","jump":"ControlLeft"}""", read["hotkeys"]!.ToJsonString());
        var slots = read["shortcuts"]!["slots"]!.AsArray();
        // Slot 0 holds F1 and slot 9 holds F10, so the default slots number at least ten.
        Assert.Equal(["F1", "F10"], new[] { slots[0]!["key"]!.GetValue<string>(), slots[9]!["key"]!.GetValue<string>() });
    }

    [Fact]
    public void Save_then_Read_keeps_the_display_and_SaveDisplay_merges_into_it()
    {
        using var folder = new TestFolder();
        var settings = new BetaClientSettings(folder.Path);
        // The display is saved before Save so the test can show that Save keeps it. The later
        // SaveDisplay sends only "state", yet the final assertion still finds vsync true, which
        // shows the two were merged.
        settings.SaveDisplay(new JsonObject { ["state"] = "windowed", ["vsync"] = true });
        var saved = ValidSettings(settings);
        saved["hotkeys"]!["jump"] = "KeyJ";
        settings.Save(saved);
        settings.SaveDisplay(new JsonObject { ["state"] = "borderlessFullscreen" });

        var read = settings.Read();
        Assert.Equal("KeyJ", read["hotkeys"]!["jump"]!.GetValue<string>());
        Assert.Equal(40, read["rendering"]!["audio"]!["soundVolume"]!.GetValue<int>());
        Assert.Equal("""{"state":"borderlessFullscreen","vsync":true}""", settings.ReadDisplay()!.ToJsonString());
    }

    [Theory]
    [InlineData("hotkeys.jump", "\"Enter\"")]
    [InlineData("hotkeys.jump", "\"Slash\"")]
    [InlineData("shortcuts.slots", "[]")]
    [InlineData("shortcuts.slots.1.key", "\"F1\"")]
    [InlineData("shortcuts.slots.1.key", "\"F25\"")]
    [InlineData("shortcuts.slots.1.ctrl", "null")]
    [InlineData("rendering.audio.musicVolume", "101")]
    [InlineData("rendering.audio.musicEnabled", "\"yes\"")]
    [InlineData("rendering", "{}")]
    public void Save_rejections_leave_all_three_files_untouched(string path, string value)
    {
        using var folder = new TestFolder();
        var settings = new BetaClientSettings(folder.Path);
        settings.Save(ValidSettings(settings));
        // A valid Save leaves exactly three files in the folder. Their text is recorded here so it
        // can be compared after the rejected Save.
        var before = Directory.GetFiles(folder.Path).ToDictionary(file => file, File.ReadAllText);
        Assert.Equal(3, before.Count);

        var rejected = ValidSettings(settings);
        // The path is split on '.', and numeric segments index arrays. For example,
        // "shortcuts.slots.1.key" walks shortcuts, then slots, then element 1, and sets that
        // slot's key to "F1", which is the key the default slot 0 already holds.
        var keys = path.Split('.');
        JsonNode parent = rejected;
        foreach (var key in keys[..^1])
            parent = int.TryParse(key, out var index) ? parent[index]! : parent[key]!;
        if (parent is JsonArray array) array[int.Parse(keys[^1])] = JsonNode.Parse(value);
        else parent[keys[^1]] = JsonNode.Parse(value);

        // The throw must come while all three files still hold their earlier text, so validation
        // has to finish before any file is written.
        Assert.Throws<ArgumentException>(() => settings.Save(rejected));
        Assert.All(before, file => Assert.Equal(file.Value, File.ReadAllText(file.Key)));
    }
}
