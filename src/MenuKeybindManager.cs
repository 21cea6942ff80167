/*
 * Tracks whether the mod's menu is open and lets the user rebind its open and close shortcuts,
 * which are kept in the BepInEx config file. Update is meant to run once per frame. While
 * rebinding, it captures the next non-modifier keyboard key together with any held Ctrl, Shift or
 * Alt and saves the result. Otherwise it checks the relevant shortcut and calls SetMenuOpen, which
 * raises MenuStateChanged. EscapeConsumedThisFrame lets other code see that Escape was spent
 * cancelling a rebind in the current frame.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MivaRo.WorldSpawnManager;

/// <summary>
/// Owns the configurable menu shortcuts and rebinding capture state so UI code
/// only needs to ask whether input should be blocked while the menu is open.
/// </summary>
internal sealed class MenuKeybindManager
{
    /// <summary>
    /// Every KeyCode value, scanned in enum order on each rebind frame.
    /// </summary>
    private static readonly KeyCode[] KeyboardKeyCodes =
        (KeyCode[])Enum.GetValues(typeof(KeyCode));

    private readonly ManualLogSource _logger;
    private readonly ConfigFile _config;
    private readonly ConfigEntry<KeyboardShortcut> _openShortcut;
    private readonly ConfigEntry<KeyboardShortcut> _closeShortcut;

    private bool _isRebinding;
    private bool _rebindingOpenShortcut;

    public bool IsMenuOpen { get; private set; }
    /// <summary>
    /// Reset at the start of each Update, and true only in a frame where Escape cancelled a rebind.
    /// </summary>
    public bool EscapeConsumedThisFrame { get; private set; }
    public bool IsRebinding => _isRebinding;
    public bool IsRebindingOpenShortcut => _isRebinding && _rebindingOpenShortcut;
    public bool IsRebindingCloseShortcut => _isRebinding && !_rebindingOpenShortcut;
    public string OpenShortcutText => _openShortcut.Value.ToString();
    public string CloseShortcutText => _closeShortcut.Value.ToString();
    public string RebindingStatusText
    {
        get
        {
            return _isRebinding
                ? WorldSpawnLocalization.Translate(
                    "Ожидание ввода: удерживайте " +
                    "Ctrl / Shift / Alt и нажмите основную клавишу. Esc — отмена.")
                : WorldSpawnLocalization.Translate(
                    "Нажмите на нужную строку, чтобы изменить сочетание. " +
                    "Сохранение выполняется автоматически.");
        }
    }

    /// <summary>
    /// Starts with an empty delegate so it can be invoked without a null check.
    /// </summary>
    public event Action<bool> MenuStateChanged = delegate { };

    public MenuKeybindManager(ConfigFile config, ManualLogSource logger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Both shortcuts default to Left Ctrl + M, so the same combination opens and closes the
        // menu.
        var defaultShortcut = new KeyboardShortcut(
            KeyCode.M,
            KeyCode.LeftControl);
        _openShortcut = config.Bind(
            "Menu",
            "OpenShortcut",
            defaultShortcut,
            "Shortcut used to open PEAK World Spawn Manager. Default: Left Ctrl + M.");
        _closeShortcut = config.Bind(
            "Menu",
            "CloseShortcut",
            defaultShortcut,
            "Shortcut used to close PEAK World Spawn Manager. Default: Left Ctrl + M.");
        // Saving right after binding leaves both entries in the file, with their defaults, on
        // first run.
        config.Save();
    }

    /// <summary>
    /// Replaces any rebind already in progress. The open-or-close choice is read again when a key
    /// is captured.
    /// </summary>
    public void BeginRebind(bool openShortcut)
    {
        _rebindingOpenShortcut = openShortcut;
        _isRebinding = true;
        _logger.LogInfo(
            "Waiting for a new " +
            (openShortcut ? "open" : "close") +
            " menu shortcut. Press Escape to cancel.");
    }

    public void CancelRebind()
    {
        if (!_isRebinding)
        {
            return;
        }

        _isRebinding = false;
        _logger.LogInfo("Shortcut rebinding cancelled.");
    }

    public void Update()
    {
        EscapeConsumedThisFrame = false;

        // While rebinding, the menu shortcuts are not checked, so pressing the current shortcut is
        // captured instead of toggling the menu.
        if (_isRebinding)
        {
            UpdateRebindCapture();
            return;
        }

        // Only one shortcut is checked per frame, which keeps a shared combination from opening
        // and closing the menu in the same frame.
        if (!IsMenuOpen)
        {
            if (_openShortcut.Value.IsDown())
            {
                SetMenuOpen(true);
            }

            return;
        }

        if (_closeShortcut.Value.IsDown())
        {
            SetMenuOpen(false);
        }
    }

    private void UpdateRebindCapture()
    {
        // Escape is checked before the key scan, so it cancels the rebind instead of becoming the
        // main key.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            EscapeConsumedThisFrame = true;
            CancelRebind();
            return;
        }

        for (var index = 0; index < KeyboardKeyCodes.Length; index++)
        {
            var key = KeyboardKeyCodes[index];
            var keyCode = (int)key;
            // Modifiers are skipped because they are read separately as held keys. Values from
            // Mouse0 upward (mouse and joystick buttons) are also skipped.
            if (key == KeyCode.None ||
                IsModifierKey(key) ||
                keyCode >= (int)KeyCode.Mouse0)
            {
                continue;
            }

            if (!Input.GetKeyDown(key))
            {
                continue;
            }

            // When several keys go down in the same frame, the first one in enum order wins.
            SaveCapturedShortcut(key);
            return;
        }
    }

    private void SaveCapturedShortcut(KeyCode mainKey)
    {
        // At most one key per modifier pair is recorded, and the left key wins when both are held.
        var modifiers = new List<KeyCode>(3);
        AddHeldModifier(
            modifiers,
            KeyCode.LeftControl,
            KeyCode.RightControl);
        AddHeldModifier(
            modifiers,
            KeyCode.LeftShift,
            KeyCode.RightShift);
        AddHeldModifier(
            modifiers,
            KeyCode.LeftAlt,
            KeyCode.RightAlt);

        var shortcut = new KeyboardShortcut(mainKey, modifiers.ToArray());
        if (_rebindingOpenShortcut)
        {
            _openShortcut.Value = shortcut;
        }
        else
        {
            _closeShortcut.Value = shortcut;
        }

        // Saved at once, so the new shortcut persists without a separate save step.
        _config.Save();
        _isRebinding = false;
        _logger.LogInfo(
            "Updated " +
            (_rebindingOpenShortcut ? "open" : "close") +
            " menu shortcut: " +
            shortcut);
    }

    private static void AddHeldModifier(
        System.Collections.Generic.List<KeyCode> modifiers,
        KeyCode left,
        KeyCode right)
    {
        if (Input.GetKey(left))
        {
            modifiers.Add(left);
        }
        else if (Input.GetKey(right))
        {
            modifiers.Add(right);
        }
    }

    private static bool IsModifierKey(KeyCode key)
    {
        return key == KeyCode.LeftControl ||
               key == KeyCode.RightControl ||
               key == KeyCode.LeftAlt ||
               key == KeyCode.RightAlt ||
               key == KeyCode.LeftShift ||
               key == KeyCode.RightShift;
    }

    public void SetMenuOpen(bool isOpen)
    {
        // The event fires only on a real change, so repeated calls with the same state do nothing.
        if (IsMenuOpen == isOpen)
        {
            return;
        }

        IsMenuOpen = isOpen;
        MenuStateChanged(IsMenuOpen);
        _logger.LogInfo(
            isOpen
                ? "Menu opened."
                : "Menu closed.");
    }
}
