/*
 * Operates the menu that Plugin builds by finding controls by game-object name and invoking their
 * click, edit and pointer handlers. It then checks the results in Plugin.Profiles, Plugin.Theme
 * and the config files under Paths.ConfigPath. Most tests open the menu with LeftControl + M
 * first, and OpenSource then picks a tab and a source to reach its item rows. The checks cover
 * opening and closing, navigation and search, per-item and whole-source edits, the profiles popup,
 * the settings and theme pages, localization and button sounds.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MivaRo.WorldSpawnManager;
using MivaRo.WorldSpawnManager.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WorldSpawnManager.Tests;

/// <summary>Drives the menu that Plugin created through its named controls, as a player's clicks would.</summary>
public class MenuTests : PluginWorldTest
{
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so the activeInHierarchy filter keeps
    /// only what is on screen, and a hidden page's controls are invisible to every helper here.
    /// </summary>
    internal static T[] Controls<T>(string name) where T : Component =>
        Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.activeInHierarchy && c.gameObject.name == name).ToArray();
    /// <summary>
    /// Picks one of several same-named shown buttons by index and throws if fewer are shown.
    /// </summary>
    internal static void Click(string name, int index = 0) => Controls<Button>(name)[index].onClick.Invoke();
    internal static bool Shown(string name) => Controls<Transform>(name).Length > 0;
    /// <summary>
    /// Reads the first TMP text under the first shown match, searching inactive children too.
    /// </summary>
    internal static string Text(string name) => Controls<Transform>(name)[0].GetComponentInChildren<TMP_Text>(true).text;

    /// <summary>
    /// Invokes onEndEdit after setting the text, as a player finishing an edit would, so handlers
    /// bound to the end of editing run.
    /// </summary>
    internal static void Type(TMP_InputField field, string text)
    {
        field.text = text;
        field.onEndEdit.Invoke(field.text);
    }

    /// <summary>
    /// The keys are held across one frame, then released before another frame runs, so the keybind
    /// manager sees a complete press and release.
    /// </summary>
    internal static void PressShortcut(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) StubEngine.PressKey(key);
        StubEngine.RunFrame();
        foreach (KeyCode key in keys) StubEngine.ReleaseKey(key);
        StubEngine.RunFrame();
    }

    /// <summary>The controls of the item row that shows this item's name.</summary>
    private static Transform Row(string itemName) =>
        Controls<Transform>("ItemRow").Single(row => row.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == itemName));
    /// <summary>
    /// Searches every descendant, including inactive ones, and takes the first with the name; First
    /// throws if there is none.
    /// </summary>
    private static T In<T>(Transform row, string name) where T : Component =>
        row.GetComponentsInChildren<T>(true).First(c => c.gameObject.name == name);

    /// <summary>
    /// Every menu edit in these tests goes to the Luggage category. The base weight tells
    /// TryGetItemSettings whether a stored value counts as an override.
    /// </summary>
    private bool ProfileSetting(string source, string item, int baseWeight, out bool enabled, out int weight) =>
        Plugin.Profiles.TryGetItemSettings(LootCategory.Luggage, source, item, baseWeight, out enabled, out weight);

    private void OpenSource(string tab, string source)
    {
        // Opens the menu, picks the category tab, then the source button named Source_ followed by
        // the source id.
        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        Click(tab);
        Click("Source_" + source);
    }

    [Fact]
    public void TheShortcutTheCloseButtonAndEscapeOpenAndCloseTheMenu()
    {
        // The same shortcut toggles the menu, so a second press closes it, as do the close button
        // and Escape.
        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        Assert.True(Plugin.Menu.isOpen);
        Assert.True(Shown("ProfilesButton"));
        Click("CloseButton");
        Assert.False(Plugin.Menu.isOpen);
        Assert.False(Shown("ProfilesButton"));

        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        PressShortcut(KeyCode.Escape);
        Assert.False(Plugin.Menu.isOpen);

        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        Assert.False(Plugin.Menu.isOpen);
    }

    [Fact]
    public void TabsListSourcesASourceListsItsItemsAndTheSearchFiltersThem()
    {
        OpenSource("EnvironmentTab", "BerryBushBeach");
        Assert.False(Shown("Source_LuggageBeach"));
        // BerryBushBeach lists more than one item, and Row throws unless exactly one row shows Red
        // Berry.
        Assert.True(Controls<Transform>("ItemRow").Length > 1);
        Row("Red Berry");

        // The search filters as soon as the text changes, without onEndEdit.
        Controls<TMP_InputField>("ItemSearch")[0].text = "red";
        Assert.Single(Controls<Transform>("ItemRow"));
        Row("Red Berry");

        // Back returns to the current tab's source list, and switching tabs changes which sources
        // are shown.
        Click("BackButton");
        Assert.True(Shown("Source_CoconutTree"));
        Click("LuggageTab");
        Assert.True(Shown("Source_LuggageBeach"));
        Assert.False(Shown("Source_CoconutTree"));
    }

    [Fact]
    public void EachItemRowControlReachesTheActiveProfileAndIsSaved()
    {
        Plugin.Profiles.CreateProfile("Mine", true);
        OpenSource("LuggageTab", "LuggageBeach");
        Click("WeightPlus", 0);  // rows are sorted by weight: Granola Bar (40) first
        // The plus button adds the weight step of 10, taking Granola Bar from 40 to 50.
        Assert.True(Plugin.Profiles.TryGetItemSettings(LootCategory.Luggage, "LuggageBeach", "3", 40, out _, out int weight));
        Assert.Equal(50, weight);

        // The minus button takes Bandages from 30 to 20.
        In<Button>(Row("Bandages"), "WeightMinus").onClick.Invoke();
        Assert.True(ProfileSetting("LuggageBeach", "1", 30, out _, out weight));
        Assert.Equal(20, weight);

        Type(In<TMP_InputField>(Row("Rope Spool"), "WeightInput"), "55");
        // Toggling stores Bandages as disabled, and the reset button then drops its override
        // completely.
        In<Button>(Row("Bandages"), "EnabledToggle").onClick.Invoke();
        Assert.True(ProfileSetting("LuggageBeach", "1", 30, out bool enabled, out _));
        Assert.False(enabled);
        In<Button>(Row("Bandages"), "ResetWeightButton").onClick.Invoke();
        Assert.False(ProfileSetting("LuggageBeach", "1", 30, out _, out _));

        // A fresh manager on the plugin's profiles file shows that the typed 55 for Rope Spool was
        // saved, and the input still shows 55 after the other rows were edited.
        var reloaded = new LootProfileManager(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".profiles.json"), new ManualLogSource("test"));
        Assert.True(reloaded.TryGetItemSettings(LootCategory.Luggage, "LuggageBeach", "2", 20, out _, out weight));
        Assert.Equal(55, weight);
        Assert.Equal("55", In<TMP_InputField>(Row("Rope Spool"), "WeightInput").text);
    }

    [Fact]
    public void EqualizeCopyPasteAndResetWorkOnAWholeSource()
    {
        Plugin.Profiles.CreateProfile("Mine", true);
        OpenSource("LuggageTab", "LuggageBeach");
        // Equalize opens a weight input. With the active-only choice every enabled item gets 25,
        // while item 4 with base 0 is left without an override.
        Click("EqualizeWeightsButton");
        Controls<TMP_InputField>("EqualizeWeightInput")[0].text = "25";
        Click("EqualizeActiveOnly");
        Assert.True(ProfileSetting("LuggageBeach", "1", 30, out _, out int weight));
        Assert.Equal(25, weight);
        Assert.False(ProfileSetting("LuggageBeach", "4", 0, out _, out _));

        // The copied settings are pasted onto LuggageJungle, but nothing changes until the paste
        // is confirmed.
        Click("CopySourceSettingsButton");
        Click("BackButton");
        Click("Source_LuggageJungle");
        Click("PasteSourceSettingsButton");
        Assert.False(ProfileSetting("LuggageJungle", "1", 30, out _, out _));
        Click("ConfirmPaste");
        // After confirming, LuggageJungle's item 3, whose base weight there is 0, holds the copied
        // enabled state and weight 25.
        Assert.True(ProfileSetting("LuggageJungle", "3", 0, out bool enabled, out weight));
        Assert.True(enabled);
        Assert.Equal(25, weight);

        // Resetting the source also needs confirmation and clears only LuggageJungle; LuggageBeach
        // keeps its overrides.
        Click("ResetSourceButton");
        Click("ConfirmReset");
        Assert.False(ProfileSetting("LuggageJungle", "3", 0, out _, out _));
        Assert.True(ProfileSetting("LuggageBeach", "3", 40, out _, out _));
    }

    [Fact]
    public void ProfilesAreCreatedChosenAndDeletedFromThePopup()
    {
        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        Click("ProfilesButton");
        Assert.True(Shown("ProfilesPopup"));
        // Clicking outside the popup closes it.
        Click("ProfilesPopupOutsideClick");
        Assert.False(Shown("ProfilesPopup"));

        Click("AddProfileButton");
        // A blank name creates nothing, and the create dialog stays open for another try.
        Controls<TMP_InputField>("ProfileNameInput")[0].text = "  ";
        Click("ConfirmCreateProfile");
        Assert.Single(Plugin.Profiles.GetProfiles());
        Assert.True(Shown("ConfirmCreateProfile"));
        Controls<TMP_InputField>("ProfileNameInput")[0].text = "Hard";
        Click("ConfirmCreateProfile");
        Assert.Equal("Hard", Plugin.Profiles.ActiveProfile.name);
        // The header shows the active profile name, possibly followed by more text, hence
        // StartsWith.
        Assert.StartsWith("Hard", Text("ActiveProfileName"));

        Click("ProfilesButton");
        // Profile_0 is the default profile in the list.
        Click("Profile_0");
        Assert.Equal(LootProfileManager.DefaultProfileId, Plugin.Profiles.ActiveProfileId);
        Click("ProfilesButton");
        // Exactly one delete button exists and it is not at index 0, so the default row has none.
        Assert.Single(Controls<Button>("DeleteProfile_0").Concat(Controls<Button>("DeleteProfile_1")));
        Assert.Empty(Controls<Button>("DeleteProfile_0"));

        Click("DeleteProfile_1");
        // The first confirm click only arms the deletion.
        Click("ConfirmDeleteProfile");
        Assert.Equal(2, Plugin.Profiles.GetProfiles().Count);
        StubEngine.RunFrames(31);  // the 3 second confirmation window runs out
        // Once the window has run out, a click arms the deletion again rather than deleting. Only
        // a second click within the window deletes.
        Click("ConfirmDeleteProfile");
        Assert.Equal(2, Plugin.Profiles.GetProfiles().Count);
        Click("ConfirmDeleteProfile");
        Assert.Single(Plugin.Profiles.GetProfiles());
    }

    [Fact]
    public void SettingsAreChangedOnTheSettingsPageAndSavedInTheConfig()
    {
        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        Click("SettingsTab");
        // Index 0 starts rebinding the open shortcut, and the next PressShortcut is captured as
        // the new binding.
        Click("RebindShortcutButton", 0);
        PressShortcut(KeyCode.LeftShift, KeyCode.K);
        // Together these clicks leave the saved values checked below, including the weight step
        // going from 10 to 11.
        Click("RebindShortcutButton", 2);
        Click("WeightStepPlus");
        Click("RebindShortcutButton", 3);

        Assert.Equal("LeftShift + K", Text("RebindShortcutButton"));
        // Reads the plugin's config file directly. The defaults passed to Bind apply only when a
        // key is missing, so the asserted values come from the file.
        var saved = new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), false);
        Assert.True(saved.Bind("Menu", "ShowLegacyAncientPool", false, "").Value);
        Assert.Equal(11, saved.Bind("Menu", "WeightStep", 10, "").Value);
        Assert.False(saved.Bind("Compatibility", "PeakUnlimitedCompatibility", true, "").Value);
        Assert.Equal("LeftShift + K", new MenuKeybindManager(saved, new ManualLogSource("test")).OpenShortcutText);

        Click("CloseButton");
        // After the menu is closed, pressing the new shortcut opens it again.
        PressShortcut(KeyCode.LeftShift, KeyCode.K);
        Assert.True(Plugin.Menu.isOpen);
    }

    [Fact]
    public void TheThemePagePicksAColourFromTheWheelAndResetsIt()
    {
        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        Click("SettingsTab");
        Click("ThemeElement_Text");
        // Selecting an element loads its colour and hex label into the picker.
        Color original = Plugin.Theme.GetColor(UIThemeElement.Text);
        string hex = Text("ThemeColorHexValue");

        var wheel = Controls<EventTrigger>("ThemeColorWheel")[0];
        // A point offset from the wheel's position picks a colour that differs from the current
        // one; pointer down followed by pointer up acts as a click.
        var pointer = new PointerEventData(null) { position = (Vector2)wheel.transform.position + new Vector2(120f, -40f) };
        wheel.OnPointerDown(pointer);
        wheel.OnPointerUp(pointer);
        Color picked = Plugin.Theme.GetColor(UIThemeElement.Text);
        Assert.NotEqual(original, picked);
        Assert.NotEqual(hex, Text("ThemeColorHexValue"));
        // A fresh theme manager on the plugin's config reads the picked colour, so picking saves
        // at once.
        var saved = new UIThemeManager(new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), false));
        Assert.Equal(picked, saved.GetColor(UIThemeElement.Text));

        // Resetting the selected element brings back its original colour.
        Click("ResetSelectedThemeColor");
        Assert.Equal(original, Plugin.Theme.GetColor(UIThemeElement.Text));
        Click("ThemeElement_Borders");
        wheel = Controls<EventTrigger>("ThemeColorWheel")[0];
        wheel.OnPointerDown(pointer);
        // Borders is changed through the wheel and the brightness slider before Reset All. Reset
        // All must then return it to the default that a manager reads from an empty config.
        Controls<EventTrigger>("ThemeBrightnessSlider")[0].OnPointerDown(pointer);
        Click("ResetAllThemeColors");
        Assert.Equal(new UIThemeManager(new ConfigFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), false)).GetColor(UIThemeElement.Borders),
            Plugin.Theme.GetColor(UIThemeElement.Borders));
    }

    [Fact]
    public void TextFollowsTheGameLanguageAndButtonsPlayTheGamesSounds()
    {
        PressShortcut(KeyCode.LeftControl, KeyCode.M);
        Assert.Equal("Luggage Loot", Text("LuggageTab"));
        // Changing the static game language updates the shown text without reopening the menu. The
        // finally block restores English for later tests that share this static.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.German;
        try
        {
            Assert.NotEqual("Luggage Loot", Text("LuggageTab"));
            Assert.Equal("Gepäck-Beute", Text("LuggageTab"));
        }
        finally
        {
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        }

        // A hover plays the hover sound and a click plays the click sound, once each.
        var sounds = Resources.FindObjectsOfTypeAll<SFX_PlayOneShot>();
        Controls<WorldSpawnMenuButtonSfx>("SettingsTab")[0].OnPointerEnter(new PointerEventData(null));
        Click("SettingsTab");
        Assert.Equal(1, sounds.Single(s => s.name == "SFX_Hover").PlayCount);
        Assert.Equal(1, sounds.Single(s => s.name == "SFX").PlayCount);
    }
}
