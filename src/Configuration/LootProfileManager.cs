/*
 * The user's loot profiles and the active one, kept in one JSON file beside the plug-in's config.
 * The "default" profile is the game's own loot: it always exists and cannot be deleted. Every edit
 * saves at once and raises ItemSettingsChanged for one item, or ActiveProfileChanged when a whole
 * source or the active profile changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace MivaRo.WorldSpawnManager.Configuration
{
    /// <summary>
    /// One instance holds the whole store in memory; every editing method changes ActiveProfile in
    /// place and then writes the full file, so only the active profile's sources can be changed.
    /// </summary>
    internal sealed class LootProfileManager
    {
        public const string DefaultProfileId = "default";

        [Serializable]
        private sealed class ProfileStore
        {
            /// <summary>
            /// Read back by Load, where an id that matches no stored profile is replaced with the
            /// default.
            /// </summary>
            public string activeProfileId = DefaultProfileId;
            public List<LootProfileData> profiles = new List<LootProfileData>();
        }

        private readonly string _filePath;
        private readonly ManualLogSource _logger;
        /// <summary>
        /// Replaced as a whole by Load, which falls back to a new store when reading fails or
        /// FromJson returns null, so it is never null after the constructor.
        /// </summary>
        private ProfileStore _store = new ProfileStore();

        /// <summary>
        /// Both events start with an empty delegate, so the methods raise them without a null check
        /// even when nobody has subscribed.
        /// </summary>
        public event Action ActiveProfileChanged = delegate { };
        /// <summary>
        /// The arguments are the category, source id and item id of the single item that changed.
        /// </summary>
        public event Action<LootCategory, string, string> ItemSettingsChanged = delegate { };

        public LootProfileManager(string filePath, ManualLogSource logger)
        {
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Load runs in the constructor, so the default profile exists before any caller reads
            // ActiveProfile.
            Load();
        }

        /// <summary>
        /// The fallback covers an active id that no longer matches. Load always adds the default
        /// profile and DeleteProfile refuses to remove it, so this is not null after construction.
        /// </summary>
        public LootProfileData ActiveProfile => FindProfile(_store.activeProfileId) ?? FindProfile(DefaultProfileId);
        public string ActiveProfileId => ActiveProfile.profileId;

        public List<LootProfileInfo> GetProfiles()
        {
            // Each row is a new object, so editing it leaves the stored profiles unchanged. Rows
            // keep the store's order, which puts the default first when Load had to insert it.
            return _store.profiles.ConvertAll(profile => new LootProfileInfo
            {
                Id = profile.profileId,
                Name = profile.name,
                IsDefault = profile.profileId == DefaultProfileId,
            });
        }

        /// <summary>A blank name is refused with an ArgumentException; the new profile starts at the game's loot.</summary>
        public LootProfileData CreateProfile(string name, bool activate)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A profile needs a name.", nameof(name));

            // The id is a GUID in "N" form, 32 hex digits with no hyphens, so it never equals
            // "default". The name is trimmed, so " Forest " is saved as "Forest".
            var profile = new LootProfileData { profileId = Guid.NewGuid().ToString("N"), name = name.Trim() };
            _store.profiles.Add(profile);
            // The new profile is saved first. With activate true, ActivateProfile then saves again
            // with the new active id, so the file is written twice.
            Save();
            if (activate) ActivateProfile(profile.profileId);
            return profile;
        }

        public bool ActivateProfile(string profileId)
        {
            // An unknown id changes nothing and raises no event. Activating the profile that is
            // already active still saves and raises ActiveProfileChanged.
            if (FindProfile(profileId) == null) return false;
            _store.activeProfileId = profileId;
            Save();
            ActiveProfileChanged();
            return true;
        }

        /// <summary>The default profile and unknown ids are refused. Deleting the active profile activates the default.</summary>
        public bool DeleteProfile(string profileId)
        {
            LootProfileData profile = FindProfile(profileId);
            if (profile == null || profileId == DefaultProfileId) return false;
            _store.profiles.Remove(profile);
            // This is read after the removal but before activeProfileId is touched.
            // ActiveProfileChanged is raised only when the deleted profile was the active one.
            bool wasActive = _store.activeProfileId == profileId;
            if (wasActive) _store.activeProfileId = DefaultProfileId;
            Save();
            if (wasActive) ActiveProfileChanged();
            return true;
        }

        /// <summary>
        /// True with the active profile's setting for the item; otherwise false with the game's own
        /// (enabled when the vanilla weight is positive, at that weight).
        /// </summary>
        public bool TryGetItemSettings(LootCategory category, string sourceId, string itemId, int vanillaWeight, out bool enabled, out int weight)
        {
            // A missing source and a missing item both mean no override, and null list entries are
            // skipped. Example: vanillaWeight 0 with no stored item gives enabled false, weight 0
            // and a false return.
            LootProfileItem item = FindSource(ActiveProfile, category, sourceId, false)?.items.Find(candidate => candidate != null && candidate.itemId == itemId);
            enabled = item != null ? item.enabled : vanillaWeight > 0;
            weight = item != null ? item.weight : vanillaWeight;
            return item != null;
        }

        /// <summary>A setting equal to the game's own is stored as no setting.</summary>
        public void SetItemSettings(LootCategory category, string sourceId, string itemId, bool enabled, int weight, int vanillaWeight)
        {
            LootSourceProfile source = FindSource(ActiveProfile, category, sourceId, true);
            // Removes any earlier entries for the item, and null entries along the way, so the
            // item has at most one entry afterwards.
            source.items.RemoveAll(candidate => candidate == null || candidate.itemId == itemId);
            // An entry is kept only when it differs from the game's own. With vanillaWeight 20,
            // (true, 20) stores nothing, while (true, 30) or (false, 20) stores an entry. With
            // vanillaWeight 0, (false, 0) stores nothing.
            if (enabled != vanillaWeight > 0 || weight != vanillaWeight)
                source.items.Add(new LootProfileItem { itemId = itemId, enabled = enabled, weight = weight });
            // FindSource with create=true may have just added an empty source. This removes it
            // again when no entry was kept, so this path never saves an empty source.
            DropEmptySources(ActiveProfile);
            Save();
            // Raised even when nothing stored changed, for example when an item with no entry is
            // set to its vanilla values.
            ItemSettingsChanged(category, sourceId, itemId);
        }

        public void ResetItemSettings(LootCategory category, string sourceId, string itemId)
        {
            LootSourceProfile source = FindSource(ActiveProfile, category, sourceId, false);
            // Returns without saving or raising an event when either the source or the item's
            // entry is absent.
            if (source == null || source.items.RemoveAll(candidate => candidate == null || candidate.itemId == itemId) == 0) return;
            DropEmptySources(ActiveProfile);
            Save();
            ItemSettingsChanged(category, sourceId, itemId);
        }

        /// <summary>Replaces the source's settings as a whole, keeping only items that differ from their vanilla weight.</summary>
        public void ReplaceSourceSettings(LootCategory category, string sourceId, List<LootProfileItem> items, Dictionary<string, int> vanillaWeights)
        {
            LootSourceProfile source = FindSource(ActiveProfile, category, sourceId, true);
            source.items.Clear();
            foreach (LootProfileItem item in items)
            {
                if (item == null) continue;
                // An item missing from vanillaWeights counts as vanilla weight 0, so it is kept
                // only if it is enabled or its weight is not 0.
                vanillaWeights.TryGetValue(item.itemId, out int vanillaWeight);
                if (item.enabled != vanillaWeight > 0 || item.weight != vanillaWeight)
                    source.items.Add(new LootProfileItem { itemId = item.itemId, enabled = item.enabled, weight = item.weight });
            }
            DropEmptySources(ActiveProfile);
            Save();
            // A single event covers the whole source, rather than one ItemSettingsChanged per
            // item.
            ActiveProfileChanged();
        }

        public void ResetSource(LootCategory category, string sourceId)
        {
            LootSourceProfile source = FindSource(ActiveProfile, category, sourceId, false);
            if (source == null) return;
            // Removing the source returns every item in it to the game's own settings.
            ActiveProfile.sources.Remove(source);
            Save();
            ActiveProfileChanged();
        }

        private LootProfileData FindProfile(string profileId) =>
            _store.profiles.Find(profile => profile != null && profile.profileId == profileId);

        private static LootSourceProfile FindSource(LootProfileData profile, LootCategory category, string sourceId, bool create)
        {
            // Sources are keyed by the category's name as text together with the source id,
            // matched with ordinary string equality.
            string categoryName = category.ToString();
            LootSourceProfile source = profile.sources.Find(candidate => candidate != null && candidate.category == categoryName && candidate.sourceId == sourceId);
            if (source == null && create)
            {
                source = new LootSourceProfile { category = categoryName, sourceId = sourceId };
                profile.sources.Add(source);
            }
            return source;
        }

        /// <summary>
        /// Also drops null sources and sources with a null item list, such as may come from the
        /// loaded file.
        /// </summary>
        private static void DropEmptySources(LootProfileData profile) =>
            profile.sources.RemoveAll(source => source == null || source.items == null || source.items.Count == 0);

        private void Load()
        {
            try
            {
                // A missing file leaves the new, empty store in place; the default profile is then
                // added below.
                if (File.Exists(_filePath))
                    _store = JsonUtility.FromJson<ProfileStore>(File.ReadAllText(_filePath)) ?? new ProfileStore();
            }
            catch (Exception exception)
            {
                // Any read or parse error is logged and the store starts over. The file stays as
                // it is until the next Save overwrites it.
                _logger.LogError("Could not read loot profiles from " + _filePath + "; starting from the default profile: " + exception.Message);
                _store = new ProfileStore();
            }

            // Entries without an id could never be found or activated, so they are dropped before
            // the default check.
            _store.profiles.RemoveAll(profile => profile == null || string.IsNullOrWhiteSpace(profile.profileId));
            if (FindProfile(DefaultProfileId) == null)
                _store.profiles.Insert(0, new LootProfileData { profileId = DefaultProfileId, name = "Vanilla" });
            if (FindProfile(_store.activeProfileId) == null)
                _store.activeProfileId = DefaultProfileId;
        }

        private void Save()
        {
            try
            {
                // Path.GetFullPath yields a directory even for a bare file name, so the folder can
                // be created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
                File.WriteAllText(_filePath, JsonUtility.ToJson(_store));
            }
            catch (Exception exception)
            {
                // Failures are only logged. The in-memory store keeps the change, so the file can
                // lag behind until a later save succeeds.
                _logger.LogError("Could not save loot profiles to " + _filePath + ": " + exception.Message);
            }
        }
    }
}
