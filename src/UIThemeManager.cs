/*
 * Keeps one BepInEx string entry per theme element in the "Theme" section and turns it into Unity
 * colours. The constructor binds every element through Bind, which also rewrites values still
 * equal to an older default, and the other methods all work on the _entries map it fills. Reads
 * parse the stored hex and fall back to built-in defaults. Writes happen with autosave off, raise
 * Changed once, then save explicitly. Stored text may carry a leading '#' and any letter case, so
 * comparisons trim '#' and ignore case.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MivaRo.WorldSpawnManager
{
    internal sealed class UIThemeManager
    {
        /// <summary>
        /// Starts with an empty handler, so Changed() needs no null check when nobody subscribes;
        /// the constructor's migration never raises it.
        /// </summary>
        public event Action Changed = delegate { };

        private readonly ConfigFile _config;
        /// <summary>
        /// Filled only in the constructor; an element missing here makes GetColor return its
        /// default and makes the set and reset methods return without doing anything.
        /// </summary>
        private readonly Dictionary<UIThemeElement, ConfigEntry<string>> _entries = new Dictionary<UIThemeElement, ConfigEntry<string>>();

        public UIThemeManager(ConfigFile config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));

            // Each call passes the current default, then earlier defaults; the current one must
            // match GetDefaultHexValue and GetDefaultColor, since resets and parse fallbacks read
            // those switches, not these arguments.
            Bind(UIThemeElement.MenuBackground, nameof(UIThemeElement.MenuBackground), "2E2E2EFF", "Main menu background colour.",
                "2F2F2DFF",
                "547051FF");
            Bind(UIThemeElement.Borders, nameof(UIThemeElement.Borders), "5D5F5FFF", "General interface outlines and borders colour.",
                "606364FF",
                "BED3A6EB");
            Bind(UIThemeElement.SectionBorders, nameof(UIThemeElement.SectionBorders), "020202FF", "Loot source card borders colour.",
                "8BFF70FF",
                "BED3A6EB");
            Bind(UIThemeElement.Scrollbar, nameof(UIThemeElement.Scrollbar), "A3A5A5FF", "Scrollbar handle colour. The track is generated as a darker matching shade.",
                "BED3A6FF");
            Bind(UIThemeElement.SettingsRows, nameof(UIThemeElement.SettingsRows), "1B1B1BFF", "Settings page row and panel background colour.",
                "1E1E1EFF",
                "BED3A6E6");
            Bind(UIThemeElement.HeaderFooterBars, nameof(UIThemeElement.HeaderFooterBars), "4F5353FF", "Top and bottom decorative bars colour.",
                "505352FF",
                "77996CFF");
            Bind(UIThemeElement.Text, nameof(UIThemeElement.Text), "FFFFFFFF", "Main interface text colour.",
                "F7F4DEFF");
            Bind(UIThemeElement.Buttons, nameof(UIThemeElement.Buttons), "161616FF", "Standard buttons colour.",
                "131313FF",
                "749769FF");
            Bind(UIThemeElement.ActiveButtons, nameof(UIThemeElement.ActiveButtons), "55B04DFF", "Active and selected buttons colour.",
                "54B04EFF",
                "EBBE42FF");
            Bind(UIThemeElement.DeleteButtons, nameof(UIThemeElement.DeleteButtons), "FF0000FF", "Delete and destructive action buttons colour.",
                "131313FF");
            Bind(UIThemeElement.DefaultButtons, nameof(UIThemeElement.DefaultButtons), "FF8400FF", "Restore defaults and reset action buttons colour.",
                "54B04EFF");
        }

        /// <summary>
        /// Binding yields the value already in the file, or the given default if there is none. If
        /// that value, minus a leading '#', equals any earlier default ignoring case, it is treated
        /// as an untouched old default and replaced; for example, a stored '#547051ff' for
        /// MenuBackground becomes '2E2E2EFF'.
        /// </summary>
        private void Bind(UIThemeElement element, string key, string defaultValue, string description, params string[] previousDefaultValues)
        {
            ConfigEntry<string> entry = _config.Bind("Theme", key, defaultValue, description);
            _entries[element] = entry;
            string currentValue = (entry.Value ?? string.Empty).TrimStart('#');
            bool shouldMigrateLegacyDefault = false;

            if (previousDefaultValues != null)
            {
                for (int i = 0; i < previousDefaultValues.Length; i++)
                {
                    if (string.Equals(currentValue, previousDefaultValues[i], StringComparison.OrdinalIgnoreCase))
                    {
                        shouldMigrateLegacyDefault = true;
                        break;
                    }
                }
            }

            if (shouldMigrateLegacyDefault)
            {
                // Autosave stays off during the rewrite and is restored in finally even if the set
                // throws, so the migrated value reaches disk only at a later Save.
                bool wasSavingOnConfigSet = _config.SaveOnConfigSet;
                _config.SaveOnConfigSet = false;
                try
                {
                    entry.Value = defaultValue;
                }
                finally
                {
                    _config.SaveOnConfigSet = wasSavingOnConfigSet;
                }
            }
        }

        /// <summary>
        /// ColorUtility reads hex only after a '#', so stored '2E2E2EFF' becomes '#2E2E2EFF' and
        /// parses to channels 46,46,46,255; empty or unparsable text returns the built-in default
        /// instead of failing.
        /// </summary>
        public Color GetColor(UIThemeElement element)
        {
            if (!_entries.TryGetValue(element, out ConfigEntry<string> entry))
                return GetDefaultColor(element);

            string raw = entry.Value ?? string.Empty;
            if (!raw.StartsWith("#", StringComparison.Ordinal))
                raw = "#" + raw;

            return ColorUtility.TryParseHtmlString(raw, out Color color) ? color : GetDefaultColor(element);
        }

        /// <summary>
        /// Alpha is clamped first, and ToHtmlStringRGBA gives eight uppercase hex digits without
        /// '#'. When that equals the stored text, the method returns early with no event and no
        /// save. Passing false for saveImmediately lets callers make several edits and call Save
        /// once.
        /// </summary>
        public void SetColor(UIThemeElement element, Color color, bool saveImmediately)
        {
            if (!_entries.TryGetValue(element, out ConfigEntry<string> entry))
                return;

            color.a = Mathf.Clamp01(color.a);
            string hex = ColorUtility.ToHtmlStringRGBA(color);
            string currentHex = (entry.Value ?? string.Empty).TrimStart('#');
            if (string.Equals(currentHex, hex, StringComparison.OrdinalIgnoreCase))
                return;

            // With autosave off, the only write to disk is the explicit Save below, which runs
            // after listeners are notified.
            bool wasSavingOnConfigSet = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            try
            {
                entry.Value = hex;
            }
            finally
            {
                _config.SaveOnConfigSet = wasSavingOnConfigSet;
            }

            Changed();

            if (saveImmediately)
                Save();
        }

        /// <summary>
        /// Writes all entries of the shared config file, including values migrated in the
        /// constructor.
        /// </summary>
        public void Save()
        {
            _config.Save();
        }

        /// <summary>
        /// An element already at its default causes no event and no save; otherwise the default is
        /// written, Changed is raised and the file is saved at once.
        /// </summary>
        public void ResetColor(UIThemeElement element)
        {
            if (!_entries.TryGetValue(element, out ConfigEntry<string> entry))
                return;

            string defaultHex = GetDefaultHexValue(element);
            if (string.Equals((entry.Value ?? string.Empty).TrimStart('#'), defaultHex, StringComparison.OrdinalIgnoreCase))
                return;

            SetConfigEntryValue(entry, defaultHex);
            Changed();
            Save();
        }

        /// <summary>
        /// Entries are rewritten with autosave off, so resetting many elements costs one Changed
        /// and one Save, and none when every value is already at its default.
        /// </summary>
        public void ResetAllColors()
        {
            bool changed = false;
            bool wasSavingOnConfigSet = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<UIThemeElement, ConfigEntry<string>> item in _entries)
                {
                    string defaultHex = GetDefaultHexValue(item.Key);
                    if (!string.Equals((item.Value.Value ?? string.Empty).TrimStart('#'), defaultHex, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Value.Value = defaultHex;
                        changed = true;
                    }
                }
            }
            finally
            {
                _config.SaveOnConfigSet = wasSavingOnConfigSet;
            }

            if (changed)
            {
                Changed();
                Save();
            }
        }

        /// <summary>
        /// Writes one value without triggering autosave; the previous setting is restored even on
        /// failure.
        /// </summary>
        private void SetConfigEntryValue(ConfigEntry<string> entry, string value)
        {
            bool wasSavingOnConfigSet = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            try
            {
                entry.Value = value;
            }
            finally
            {
                _config.SaveOnConfigSet = wasSavingOnConfigSet;
            }
        }

        /// <summary>
        /// Text form of each default, compared after trimming '#' and ignoring case; unknown
        /// elements get opaque white, matching GetDefaultColor.
        /// </summary>
        private static string GetDefaultHexValue(UIThemeElement element)
        {
            switch (element)
            {
                case UIThemeElement.MenuBackground: return "2E2E2EFF";
                case UIThemeElement.Borders: return "5D5F5FFF";
                case UIThemeElement.SectionBorders: return "020202FF";
                case UIThemeElement.Scrollbar: return "A3A5A5FF";
                case UIThemeElement.SettingsRows: return "1B1B1BFF";
                case UIThemeElement.HeaderFooterBars: return "4F5353FF";
                case UIThemeElement.Text: return "FFFFFFFF";
                case UIThemeElement.Buttons: return "161616FF";
                case UIThemeElement.ActiveButtons: return "55B04DFF";
                case UIThemeElement.DeleteButtons: return "FF0000FF";
                case UIThemeElement.DefaultButtons: return "FF8400FF";
                default: return "FFFFFFFF";
            }
        }

        /// <summary>
        /// The same defaults as bytes, one hex pair per channel; for example, '55B04DFF' gives
        /// 85,176,77,255.
        /// </summary>
        private static Color GetDefaultColor(UIThemeElement element)
        {
            switch (element)
            {
                case UIThemeElement.MenuBackground: return new Color32(46, 46, 46, 255);
                case UIThemeElement.Borders: return new Color32(93, 95, 95, 255);
                case UIThemeElement.SectionBorders: return new Color32(2, 2, 2, 255);
                case UIThemeElement.Scrollbar: return new Color32(163, 165, 165, 255);
                case UIThemeElement.SettingsRows: return new Color32(27, 27, 27, 255);
                case UIThemeElement.HeaderFooterBars: return new Color32(79, 83, 83, 255);
                case UIThemeElement.Text: return new Color32(255, 255, 255, 255);
                case UIThemeElement.Buttons: return new Color32(22, 22, 22, 255);
                case UIThemeElement.ActiveButtons: return new Color32(85, 176, 77, 255);
                case UIThemeElement.DeleteButtons: return new Color32(255, 0, 0, 255);
                case UIThemeElement.DefaultButtons: return new Color32(255, 132, 0, 255);
                default: return Color.white;
            }
        }
    }
}
