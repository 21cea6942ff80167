/*
 * The plug-in's entry point, loaded by BepInEx. Awake binds the settings, creates the profile
 * manager, catalog, applier, network sync, keybinds, theme and menu, installs the Harmony patches
 * and starts building the catalog; once it is ready the applier, sync and menu are told. Update
 * feeds the keybinds, whose state opens and closes the menu. The loot authority is this player
 * offline or as the room's master client; a client plays with the host's session profile.
 */
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MivaRo.WorldSpawnManager.Configuration;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.WorldSpawnManager
{
    [BepInPlugin(PluginGuid, "PEAK World Spawn Manager", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance and the profiles file, so changing it moves saved
        /// profiles to a new file and leaves the old one unread.
        /// </summary>
        public const string PluginGuid = "peak.worldspawnmanager";

        private Harmony _harmony;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// Static helpers such as the selection context read it and handle null.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public ConfigEntry<int> WeightStep { get; private set; }
        public ConfigEntry<bool> ShowLegacyAncientPool { get; private set; }
        public ConfigEntry<bool> PeakUnlimitedCompatibility { get; private set; }
        public ConfigEntry<bool> PeakUnlimitedCompatibilityUserOverride { get; private set; }
        public LootProfileManager Profiles { get; private set; }
        public LootDataCatalog LootCatalog { get; private set; }
        public LootProfileApplier LootApplier { get; private set; }
        public LootNetworkSync NetworkSync { get; private set; }
        public MenuKeybindManager Keybinds { get; private set; }
        public UIThemeManager Theme { get; private set; }
        public WorldSpawnMenu Menu { get; private set; }

        /// <summary>
        /// True when not in a room or when this player is the room's master client; any other room
        /// member follows the host.
        /// </summary>
        public bool IsLootAuthority => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        /// <summary>On a client, the host's session profile (null until it arrives); otherwise the active profile.</summary>
        public LootProfileData RuntimeLootProfile =>
            IsLootAuthority ? Profiles?.ActiveProfile : NetworkSync != null ? NetworkSync.CurrentHostProfile : null;

        /// <summary>
        /// Null on the authority, telling callers to use the local setting; on a client, the value
        /// the sync last holds from the host.
        /// </summary>
        public bool? RuntimeShowLegacyAncientPool => IsLootAuthority || NetworkSync == null ? null : NetworkSync.HostShowLegacyAncientPool;
        public int? RuntimeWeightStep => IsLootAuthority || NetworkSync == null ? null : NetworkSync.HostWeightStep;
        /// <summary>
        /// Unlike the two above, the authority gets its own config value rather than null. A client
        /// gets null when the sync component is missing.
        /// </summary>
        public bool? RuntimePeakUnlimitedCompatibility =>
            IsLootAuthority ? PeakUnlimitedCompatibility.Value : NetworkSync != null ? NetworkSync.HostPeakUnlimitedCompatibility : null;

        private void Awake()
        {
            // Set first, so the components created below can reach the plug-in through Instance
            // during their own setup.
            Instance = this;
            WeightStep = Config.Bind("Menu", "WeightStep", 10, "Weight added or removed by the menu's minus and plus buttons (1-100).");
            ShowLegacyAncientPool = Config.Bind("Menu", "ShowLegacyAncientPool", false, "Show the legacy LuggageAncient table (read-only).");
            PeakUnlimitedCompatibility = Config.Bind("Compatibility", "PeakUnlimitedCompatibility", true, "Roll PEAK Unlimited's extra campfire food through the Campfire weights.");
            PeakUnlimitedCompatibilityUserOverride = Config.Bind("Compatibility", "PeakUnlimitedCompatibilityUserOverride", false, "Set once the compatibility switch has been changed in the menu.");

            // Profiles live in their own JSON file in BepInEx's config folder, named after the
            // GUID.
            Profiles = new LootProfileManager(Path.Combine(Paths.ConfigPath, PluginGuid + ".profiles.json"), Logger);
            LootCatalog = new LootDataCatalog(Logger);
            // The applier depends on the manager and the catalog, so they are created first.
            LootApplier = new LootProfileApplier(Profiles, LootCatalog, Logger);
            Keybinds = new MenuKeybindManager(Config, Logger);
            Theme = new UIThemeManager(Config);

            // The sync and the menu are components on the plug-in's GameObject, so they are
            // destroyed with it.
            NetworkSync = gameObject.AddComponent<LootNetworkSync>();
            NetworkSync.Initialize(this, Profiles, LootCatalog, Logger);
            Menu = gameObject.AddComponent<WorldSpawnMenu>();
            Menu.Initialize(Profiles, LootCatalog, Keybinds, Theme, Logger);
            // The keybind manager decides visibility; the menu only follows its MenuStateChanged
            // event.
            Keybinds.MenuStateChanged += Menu.SetVisible;

            _harmony = new Harmony(PluginGuid);
            // Patches are installed before the catalog is built, so patched game code can run
            // while LootCatalog.IsReady is still false.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            // Runs only when PEAK Unlimited is present. The switch value is applied once here and
            // again on each SaveSettings.
            if (PeakUnlimitedCompatibilityPatch.IsInstalled())
                PeakUnlimitedCompatibilityPatch.Refresh(PeakUnlimitedCompatibility.Value, Logger);

            // The catalog is built as a coroutine across frames, which is why
            // ExampleWorld.LoadPlugin runs frames until IsReady.
            StartCoroutine(InitializeCatalog());
        }

        private IEnumerator InitializeCatalog()
        {
            yield return LootCatalog.Initialize();
            // If building fails, the applier, sync and menu are never initialised for loot.
            if (!LootCatalog.IsReady) yield break;
            // The authority state at this moment decides how the applier starts; later changes
            // arrive through HandleLootAuthorityChanged.
            LootApplier.Initialize(IsLootAuthority);
            NetworkSync.SetCatalogReady();
            Menu.RefreshAfterCatalogReady();
        }

        private void Update()
        {
            Keybinds.Update();
        }

        public void SaveSettings()
        {
            Config.Save();
            if (PeakUnlimitedCompatibilityPatch.IsInstalled())
                PeakUnlimitedCompatibilityPatch.Refresh(RuntimePeakUnlimitedCompatibility == true, Logger);
        }

        public void HandleLootAuthorityChanged(bool isAuthority)
        {
            LootApplier.SetLocalAuthority(isAuthority);
            // Cached selections depend on RuntimeLootProfile, which switches between the local and
            // host profile with authority, so they are dropped.
            LootDataSpawnSelectionContext.ClearCache();
            if (Menu != null) Menu.RefreshNetworkAuthorityState();
        }

        public void ApplyHostSessionProfile(LootProfileData profile) => LootApplier.ApplySessionProfile(profile);

        public void ApplyHostSessionItemDelta(LootNetworkSync.LootSessionItemDelta delta)
        {
            // A category name that does not parse is ignored, and the session table stays as it
            // was.
            if (!System.Enum.TryParse(delta.category, out LootCategory category)) return;
            LootApplier.ApplySessionItemSetting(category, delta.sourceId, delta.itemId, delta.hasOverride, delta.enabled, delta.weight);
        }

        public void ClearHostSessionProfile() => LootApplier.ClearSessionProfile();

        /// <summary>Brings the pool's live table in line with the profile before the game rolls from it.</summary>
        public void PrepareLootSourceForSelection(SpawnPool pool)
        {
            // Clients do nothing here; their tables follow the host's session profile.
            if (IsLootAuthority && LootApplier != null) LootApplier.ApplySourceImmediately(pool);
        }

        private void OnDestroy()
        {
            LootApplier?.Dispose();
            if (NetworkSync != null) NetworkSync.DisposeSync();
            // Removes only the patches made under this plug-in's id.
            _harmony?.UnpatchAll(_harmony.Id);
            PeakUnlimitedCompatibilityPatch.Shutdown();
            // The check stops a second, destroyed instance from clearing the live one.
            if (Instance == this) Instance = null;
        }
    }
}
