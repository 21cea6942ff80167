/*
 * Drives MenuKeybindManager with key presses fed through StubEngine, and the localization helpers
 * through the static LocalizedText language. Update must be called in the same frame as a press to
 * see it, and StubEngine.RunFrame ends that frame. Rebinds are checked by reloading the config
 * file.
 */
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using MivaRo.WorldSpawnManager;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldSpawnManager.Tests;

public class MenuKeybindTests
{
    private static string NewConfigPath() => Path.Combine(Path.GetTempPath(), "wsm-tests", Path.GetRandomFileName(), "test.cfg");

    [Fact]
    public void OpenShortcutOpensAndCloseShortcutCloses()
    {
        var keybinds = new MenuKeybindManager(new ConfigFile(NewConfigPath(), false), new ManualLogSource("test"));
        bool? reported = null;
        keybinds.MenuStateChanged += open => reported = open;

        // M alone is not the shortcut; LeftControl must be held as well.
        StubEngine.PressKey(KeyCode.M);
        keybinds.Update();
        Assert.False(keybinds.IsMenuOpen);

        StubEngine.HoldKey(KeyCode.LeftControl);
        StubEngine.PressKey(KeyCode.M);
        keybinds.Update();
        // Update sees the press and RunFrame ends the frame. After that the menu is open and
        // MenuStateChanged has reported true.
        StubEngine.RunFrame();
        Assert.True(keybinds.IsMenuOpen);
        Assert.True(reported);

        // Control is still held, so pressing M again matches the close shortcut, which by default
        // is also LeftControl + M.
        StubEngine.PressKey(KeyCode.M);
        keybinds.Update();
        StubEngine.ReleaseKey(KeyCode.LeftControl);
        StubEngine.ReleaseKey(KeyCode.M);
        StubEngine.RunFrame();
        Assert.False(keybinds.IsMenuOpen);
    }

    [Fact]
    public void RebindCapturesModifiersAndIsSavedToTheConfigFile()
    {
        string path = NewConfigPath();
        var keybinds = new MenuKeybindManager(new ConfigFile(path, false), new ManualLogSource("test"));

        // While rebinding, the next key pressed together with its held modifiers becomes the open
        // shortcut, and rebinding ends.
        keybinds.BeginRebind(openShortcut: true);
        StubEngine.HoldKey(KeyCode.LeftShift);
        StubEngine.PressKey(KeyCode.K);
        keybinds.Update();
        StubEngine.ReleaseKey(KeyCode.LeftShift);
        StubEngine.ReleaseKey(KeyCode.K);
        StubEngine.RunFrame();

        Assert.False(keybinds.IsRebinding);
        // Reloading from the same config path shows the new open shortcut was stored and the close
        // shortcut kept its default.
        var reloaded = new MenuKeybindManager(new ConfigFile(path, false), new ManualLogSource("test"));
        Assert.Equal("LeftShift + K", reloaded.OpenShortcutText);
        Assert.Equal("LeftControl + M", reloaded.CloseShortcutText);
    }

    [Fact]
    public void EscapeCancelsARebindAndIsConsumed()
    {
        var keybinds = new MenuKeybindManager(new ConfigFile(NewConfigPath(), false), new ManualLogSource("test"));
        // Escape during a rebind cancels it rather than being bound, is flagged as consumed for
        // this frame, and leaves the close shortcut unchanged.
        keybinds.BeginRebind(openShortcut: false);
        StubEngine.PressKey(KeyCode.Escape);
        keybinds.Update();
        StubEngine.ReleaseKey(KeyCode.Escape);
        StubEngine.RunFrame();

        Assert.False(keybinds.IsRebinding);
        Assert.True(keybinds.EscapeConsumedThisFrame);
        Assert.Equal("LeftControl + M", keybinds.CloseShortcutText);
    }
}

public class LocalizationTests
{
    [Fact]
    public void TranslateFollowsTheGameLanguageAndFallsBackToTheKey()
    {
        // Translate looks a phrase up by its source-language key and returns the text for the
        // current game language.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        Assert.Equal("Host", WorldSpawnLocalization.Translate("Хост"));
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.German;
        Assert.Equal("Notizen suchen...", WorldSpawnLocalization.Translate("Поиск записок..."));
        // A key with no row comes back unchanged.
        Assert.Equal("no row here", WorldSpawnLocalization.Translate("no row here"));
        // The language is set back to English because it is static and shared. Format translates
        // the pattern and then fills in its arguments.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        Assert.Equal("Notes replaced: 2", WorldSpawnLocalization.Format("Заменённых записок: {0}", 2));
    }
}
