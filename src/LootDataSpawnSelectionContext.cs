/*
 * The loot pool that LootData.GetRandomItems is rolling for, and the items that the profile in
 * force explicitly enabled for that pool. Enter/Exit nest: each Exit restores the pool that was
 * current before its Enter. The explicit selections are cached per pool until ClearCache.
 */
using System;
using System.Collections.Generic;
using MivaRo.WorldSpawnManager.Configuration;

namespace MivaRo.WorldSpawnManager
{
    /// <summary>
    /// All state is static, so every caller shares one current pool and one selection cache.
    /// </summary>
    internal static class LootDataSpawnSelectionContext
    {
        internal struct State
        {
            public bool HadPool;
            public SpawnPool PreviousPool;
        }

        private static bool _hasPool;
        private static SpawnPool _currentPool;
        private static readonly Dictionary<SpawnPool, HashSet<ushort>> _selectedByPool = new Dictionary<SpawnPool, HashSet<ushort>>();

        public static State Enter(SpawnPool pool)
        {
            // The snapshot records whether a pool was set, not only which one. Exiting the
            // outermost Enter therefore returns to having no pool rather than to the enum's
            // default value.
            var state = new State { HadPool = _hasPool, PreviousPool = _currentPool };
            _hasPool = true;
            _currentPool = pool;
            return state;
        }

        /// <summary>
        /// Callers must pass the State from their own Enter and exit in reverse order; exiting out
        /// of order restores the wrong pool.
        /// </summary>
        public static void Exit(State state)
        {
            _hasPool = state.HadPool;
            _currentPool = state.PreviousPool;
        }

        public static bool TryGetCurrentPool(out SpawnPool pool)
        {
            // pool is always written, but it has no meaning when the method returns false.
            pool = _currentPool;
            return _hasPool;
        }

        /// <summary>Items of the current pool that the profile in force enables with a positive weight.</summary>
        public static bool IsExplicitlySelected(ushort itemId)
        {
            if (!_hasPool) return false;
            // The selection is built on first use for each pool. The cache is not tied to a
            // profile, so ClearCache must run after the profile in force changes, or old
            // selections are returned.
            if (!_selectedByPool.TryGetValue(_currentPool, out HashSet<ushort> selected))
            {
                selected = BuildSelection(_currentPool);
                _selectedByPool[_currentPool] = selected;
            }
            return selected.Contains(itemId);
        }

        public static void ClearCache()
        {
            _selectedByPool.Clear();
        }

        private static HashSet<ushort> BuildSelection(SpawnPool pool)
        {
            var selected = new HashSet<ushort>();
            Plugin plugin = Plugin.Instance;
            // Before the plug-in exists, or when the catalog has no entry for the pool, the
            // selection is empty and no item counts as explicitly selected.
            LootPoolCatalog catalogPool = plugin != null && plugin.LootCatalog != null ? plugin.LootCatalog.GetPool(pool) : null;
            // On a client this is the host's session profile, which is null until it arrives.
            LootProfileData profile = plugin != null ? plugin.RuntimeLootProfile : null;
            if (catalogPool == null || profile == null || profile.sources == null) return selected;

            // The source is found by the catalog pool's category name and source id, the same kind
            // of key the profile manager writes.
            LootSourceProfile source = profile.sources.Find(candidate => candidate != null
                && string.Equals(candidate.category, catalogPool.Category.ToString(), StringComparison.Ordinal)
                && string.Equals(candidate.sourceId, catalogPool.SourceId, StringComparison.Ordinal));
            if (source == null || source.items == null) return selected;

            foreach (LootProfileItem item in source.items)
            {
                // Item ids are stored as text. Entries whose id does not parse as a ushort, or
                // that are disabled or have a weight of 0 or less, are left out. Example: "7"
                // enabled at 15 is selected, but "7" enabled at 0 is not.
                if (item != null && item.enabled && item.weight > 0 && ushort.TryParse(item.itemId, out ushort id))
                    selected.Add(id);
            }
            return selected;
        }
    }

    internal static class WorldSpawnManagerLootDataSelectionDiagnostics
    {
        /// <summary>An environment pool whose table the catalog manages while a non-default profile is in force.</summary>
        public static bool IsManagedEnvironmentTable(SpawnPool pool)
        {
            Plugin plugin = Plugin.Instance;
            // False until the catalog is ready.
            if (plugin == null || plugin.LootCatalog == null || !plugin.LootCatalog.IsReady) return false;
            LootPoolCatalog catalogPool = plugin.LootCatalog.GetPool(pool);
            LootProfileData profile = plugin.RuntimeLootProfile;
            // Under the default profile, or on a client before the host's profile arrives, the
            // answer is false.
            return catalogPool != null
                && catalogPool.UsesLootDataTable
                && catalogPool.Category == LootCategory.Environment
                && profile != null
                && profile.profileId != LootProfileManager.DefaultProfileId;
        }

        /// <summary>
        /// A null dictionary, an empty one, or one whose weights are all zero or negative gives
        /// false.
        /// </summary>
        public static bool HasPositiveWeight(Dictionary<ushort, int> weights)
        {
            if (weights == null) return false;
            foreach (int weight in weights.Values)
            {
                if (weight > 0) return true;
            }
            return false;
        }
    }
}
