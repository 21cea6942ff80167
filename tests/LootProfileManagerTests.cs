/*
 * Checks LootProfileManager and UIThemeManager against files in a fresh random temporary folder,
 * so each test starts with no saved state. A second manager built on the same path shows what was
 * persisted. The profile tests cover creation, deletion and the default profile, per-item
 * overrides and their reset rules, whole-source replacement and reloading. The theme tests cover
 * saving, resetting, migration and parsing of colours.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using MivaRo.WorldSpawnManager;
using MivaRo.WorldSpawnManager.Configuration;
using UnityEngine;

namespace WorldSpawnManager.Tests;

public class LootProfileManagerTests
{
    /// <summary>
    /// Each test instance gets its own random folder, so a manager in one test never sees another
    /// test's profiles file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "wsm-tests", Path.GetRandomFileName(), "profiles.json");
    private LootProfileManager NewManager() => new LootProfileManager(_path, new ManualLogSource("test"));

    [Fact]
    public void CreateActivatesAndABlankNameIsRefused()
    {
        var manager = NewManager();
        int changes = 0;
        manager.ActiveProfileChanged += () => changes++;

        // Spaces around the name are trimmed, and the new profile becomes active and raises
        // ActiveProfileChanged once.
        LootProfileData created = manager.CreateProfile("  Hard mode ", true);

        Assert.Equal(created.profileId, manager.ActiveProfileId);
        Assert.Equal("Hard mode", manager.ActiveProfile.name);
        Assert.Equal(1, changes);
        // A name that trims to empty throws and adds nothing, so the count stays at 2: the default
        // plus Hard mode.
        Assert.Throws<System.ArgumentException>(() => manager.CreateProfile(" ", true));
        Assert.Equal(2, manager.GetProfiles().Count);
    }

    [Fact]
    public void TheDefaultProfileCannotBeDeletedAndDeletingTheActiveOneFallsBackToIt()
    {
        var manager = NewManager();
        string id = manager.CreateProfile("Mine", true).profileId;

        // Both the default id and an unknown id return false rather than throwing.
        Assert.False(manager.DeleteProfile("default"));
        Assert.False(manager.DeleteProfile("missing"));
        // Deleting the active profile moves the active choice back to the default, which stays the
        // only default.
        Assert.True(manager.DeleteProfile(id));
        Assert.Equal("default", manager.ActiveProfileId);
        Assert.Single(manager.GetProfiles(), p => p.IsDefault);
    }

    [Fact]
    public void ItemSettingsAreReadBackAndResetToTheGamesOwn()
    {
        var manager = NewManager();
        manager.CreateProfile("Mine", true);
        var changed = new List<string>();
        manager.ItemSettingsChanged += (category, source, item) => changed.Add(category + "/" + source + "/" + item);

        // The setting is written under NaturalResource but read under Environment for the same
        // source, and the lookup still finds it.
        manager.SetItemSettings(LootCategory.NaturalResource, "Nest", "7", true, 80, 20);
        // TryGetItemSettings returns true only when the profile holds an override. The fourth
        // argument is the base weight it compares against.
        Assert.True(manager.TryGetItemSettings(LootCategory.Environment, "Nest", "7", 20, out bool enabled, out int weight));
        Assert.True(enabled);
        Assert.Equal(80, weight);

        // Enabled with a weight equal to the base of 20 matches the game's own setting, so the
        // override is dropped and the lookup returns false.
        manager.SetItemSettings(LootCategory.Environment, "Nest", "7", true, 20, 20);
        Assert.False(manager.TryGetItemSettings(LootCategory.Environment, "Nest", "7", 20, out _, out _));

        manager.SetItemSettings(LootCategory.Environment, "Nest", "8", false, 0, 30);
        manager.ResetItemSettings(LootCategory.Environment, "Nest", "8");
        // After a reset the lookup returns false but still reports enabled true and the base
        // weight 30 through its out parameters.
        Assert.False(manager.TryGetItemSettings(LootCategory.Environment, "Nest", "8", 30, out enabled, out weight));
        Assert.True(enabled);
        Assert.Equal(30, weight);
        // Once no item overrides remain, the source entry itself is removed from the profile.
        Assert.Empty(manager.ActiveProfile.sources);
        // Each of the three SetItemSettings calls and the one reset raises ItemSettingsChanged,
        // including the set that removed an override.
        Assert.Equal(3 + 1, changed.Count);
    }

    [Fact]
    public void ASourceIsReplacedAsAWholeAndReset()
    {
        var manager = NewManager();
        manager.CreateProfile("Mine", true);
        manager.SetItemSettings(LootCategory.Luggage, "Luggage", "1", false, 0, 10);
        var items = new List<LootProfileItem>
        {
            new LootProfileItem { itemId = "2", enabled = true, weight = 40 },
            new LootProfileItem { itemId = "3", enabled = true, weight = 40 },
        };

        // The dictionary supplies each item's base weight. Item 2 at 40 over a base of 10 is
        // stored; item 3 at 40 equals its base of 40 and is not.
        manager.ReplaceSourceSettings(LootCategory.Luggage, "Luggage", items, new Dictionary<string, int> { ["2"] = 10, ["3"] = 40 });

        // Item 1's earlier override is gone because the replace discards everything the source
        // held before.
        Assert.False(manager.TryGetItemSettings(LootCategory.Luggage, "Luggage", "1", 10, out _, out _));
        Assert.True(manager.TryGetItemSettings(LootCategory.Luggage, "Luggage", "2", 10, out _, out int weight));
        Assert.Equal(40, weight);
        Assert.False(manager.TryGetItemSettings(LootCategory.Luggage, "Luggage", "3", 40, out _, out _));

        // ResetSource removes the whole source, leaving the profile with no sources.
        manager.ResetSource(LootCategory.Luggage, "Luggage");
        Assert.Empty(manager.ActiveProfile.sources);
    }

    [Fact]
    public void ProfilesAndTheActiveChoiceAreThereAfterARestart()
    {
        var manager = NewManager();
        manager.CreateProfile("Saved", true);
        manager.SetItemSettings(LootCategory.Environment, "Campfire", "12", true, 5, 0);

        // A second manager on the same path stands for a restart: it reads the saved file and
        // shares no memory with the first manager.
        var reloaded = NewManager();

        Assert.Equal("Saved", reloaded.ActiveProfile.name);
        // Weight 5 over a base of 0 differs from the game's setting, so it was stored and comes
        // back after the reload.
        Assert.True(reloaded.TryGetItemSettings(LootCategory.Environment, "Campfire", "12", 0, out bool enabled, out int weight));
        Assert.True(enabled);
        Assert.Equal(5, weight);
    }
}

public class UIThemeManagerTests
{
    [Fact]
    public void AColourIsSavedReloadedAndReset()
    {
        string path = Path.Combine(Path.GetTempPath(), "wsm-tests", Path.GetRandomFileName(), "theme.cfg");
        var theme = new UIThemeManager(new ConfigFile(path, false));
        int changes = 0;
        theme.Changed += () => changes++;

        // The colour is written to the file, as the fresh manager built on the same path reads it
        // back.
        theme.SetColor(UIThemeElement.Buttons, new Color32(10, 20, 30, 255), true);
        Color32 reloaded = new UIThemeManager(new ConfigFile(path, false)).GetColor(UIThemeElement.Buttons);
        Assert.Equal((10, 20, 30), (reloaded.r, reloaded.g, reloaded.b));

        // Reset-all writes the Buttons default of 22, 22, 22. Changed fired once for the set and
        // once for the reset-all, hence 2.
        theme.ResetAllColors();
        Color32 reset = new UIThemeManager(new ConfigFile(path, false)).GetColor(UIThemeElement.Buttons);
        Assert.Equal((22, 22, 22), (reset.r, reset.g, reset.b));
        Assert.Equal(2, changes);
    }

    [Fact]
    public void AnOldDefaultIsMigratedAndBadTextFallsBackToTheDefault()
    {
        string path = Path.Combine(Path.GetTempPath(), "wsm-tests", Path.GetRandomFileName(), "theme.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Writes a config by hand: the menu background holds an older default and the text colour
        // cannot be parsed.
        File.WriteAllText(path, "[Theme]\nMenuBackground = #547051ff\nText = not-a-colour\n");

        var theme = new UIThemeManager(new ConfigFile(path, false));

        Color32 background = theme.GetColor(UIThemeElement.MenuBackground);
        // The older default is replaced with the current menu background default of 46, 46, 46,
        // and the unparseable text colour falls back to white.
        Assert.Equal((46, 46, 46), (background.r, background.g, background.b));
        Color32 text = theme.GetColor(UIThemeElement.Text);
        Assert.Equal((255, 255, 255), (text.r, text.g, text.b));
    }
}
