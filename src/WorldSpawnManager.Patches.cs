/*
 * Patches the game's loot selection and world spawners so that the active loot profile decides
 * what bushes, nests, mushroom clusters and vines produce. Each spawn entry point is wrapped by a
 * prefix and a finalizer: the prefix asks the plugin to apply the profile for the resolved spawn
 * pool, or swaps in a profile-weighted prefab or entry list. The finalizer then puts back whatever
 * the prefix replaced, even when the original method throws. The prefixes only change anything
 * when the plugin is the loot authority, and the mushroom and vine patch also requires the Photon
 * master client. During a `LootData.GetRandomItems` call, a selection context records the pool and
 * lets explicitly selected items pass the item validity check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using MivaRo.WorldSpawnManager.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace MivaRo.WorldSpawnManager
{
    [HarmonyPatch]
    internal static class WorldSpawnManagerLootDataGetRandomItemsPatch
    {
        /// <summary>
        /// Matches every `LootData` method named `GetRandomItems` whose return type is
        /// `List&lt;GameObject&gt;` (or a type derived from it) and whose first three parameters
        /// are `SpawnPool`, `int` and `bool`, so each such overload is patched regardless of its
        /// extra parameters.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] methods = typeof(LootData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (!string.Equals(method.Name, "GetRandomItems", StringComparison.Ordinal) || !typeof(List<GameObject>).IsAssignableFrom(method.ReturnType))
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length >= 3
                    && parameters[0].ParameterType == typeof(SpawnPool)
                    && parameters[1].ParameterType == typeof(int)
                    && parameters[2].ParameterType == typeof(bool))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// `Priority.Last` orders this prefix after other prefixes on the same method. The pool is
        /// read as `__0`, by position, because the targets are found by signature and their
        /// parameter names are not fixed.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(SpawnPool __0, ref List<GameObject> __result, out LootDataSpawnSelectionContext.State __state)
        {
            SpawnPool sourcePool = __0;
            // The profile for this pool is prepared before the selection context is entered, so
            // the selection runs against the prepared data.
            Plugin.Instance?.PrepareLootSourceForSelection(sourcePool);

            __state = LootDataSpawnSelectionContext.Enter(sourcePool);
            // For a managed environment table, the selection is short-circuited with an empty list
            // when there is no weight table, the pool has no entry in it, or none of its weights
            // is positive. Returning false skips the original method and hands back that empty
            // `__result`.
            if (WorldSpawnManagerLootDataSelectionDiagnostics.IsManagedEnvironmentTable(sourcePool))
            {
                Dictionary<SpawnPool, Dictionary<ushort, int>> allWeights = LootData.AllSpawnWeightData;
                Dictionary<ushort, int> environmentWeights = null;
                if (allWeights == null || !allWeights.TryGetValue(sourcePool, out environmentWeights) || !WorldSpawnManagerLootDataSelectionDiagnostics.HasPositiveWeight(environmentWeights))
                {
                    __result = new List<GameObject>();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Harmony runs finalizers whether or not the original throws, so `Exit` always pairs with
        /// the `Enter` from the prefix. Returning `__exception` unchanged lets any exception
        /// propagate.
        /// </summary>
        [HarmonyFinalizer]
        static Exception Finalizer(
            LootDataSpawnSelectionContext.State __state,
            Exception __exception)
        {
            LootDataSpawnSelectionContext.Exit(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Targets the parameterless `IsValidToSpawn` overload.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.IsValidToSpawn), new Type[] { })]
    internal static class WorldSpawnManagerSelectedLootValidityPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Item __instance, ref bool __result)
        {
            // Falls through to the game's own check unless the item was explicitly selected by the
            // current selection context and a pool is active.
            if (__instance == null
                || !LootDataSpawnSelectionContext.IsExplicitlySelected(__instance.itemID)
                || !LootDataSpawnSelectionContext.TryGetCurrentPool(out SpawnPool pool))
            {
                return true;
            }

            Plugin plugin = Plugin.Instance;
            LootPoolCatalog catalogPool = plugin != null && plugin.LootCatalog != null
                ? plugin.LootCatalog.GetPool(pool)
                : null;
            // The forced result applies only to catalog pools backed by the loot data table whose
            // category is `Environment` or `NaturalResource`.
            if (catalogPool == null
                || !catalogPool.UsesLootDataTable
                || (catalogPool.Category != LootCategory.Environment
                    && catalogPool.Category != LootCategory.NaturalResource))
            {
                return true;
            }

            // Returning false with `__result` set to true makes the explicitly selected item valid
            // without running the original check.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Spawner), nameof(Spawner.SpawnItems), new Type[] { typeof(List<Transform>) })]
    internal static class WorldSpawnManagerSpawnerPoolPatch
    {
        // Resolved once by name through `AccessTools`; it may be null, which `ResolveSpawnPool`
        // checks before invoking.
        private static readonly MethodInfo GetSpawnPoolMethod =
            AccessTools.Method(typeof(Spawner), "GetSpawnPool");

        // Runs before a generic spawner spawns, so the profile for its pool is applied right
        // before the items are chosen. This prefix never skips the original.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void Prefix(Spawner __instance)
        {
            if (__instance == null)
            {
                return;
            }

            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.IsLootAuthority)
            {
                return;
            }
            SpawnPool pool = ResolveSpawnPool(__instance);
            if (pool == SpawnPool.Unset || plugin.LootApplier == null)
            {
                return;
            }

            GameObject spawnedObjectPrefab = __instance.spawnedObjectPrefab;
            // Spawners whose prefab carries an `Action_SpawnGuidebookPage` component anywhere in
            // its hierarchy, including inactive children, are left untouched.
            if (spawnedObjectPrefab != null && spawnedObjectPrefab.GetComponentInChildren<Action_SpawnGuidebookPage>(true) != null)
            {
                return;
            }

            // A failure to apply the profile is logged and swallowed, so the spawner still runs
            // with whatever data is current.
            try
            {
                plugin.LootApplier.ApplySourceImmediately(pool);
            }
            catch (Exception exception)
            {
                Debug.LogError("[PEAK World Spawn Manager] Could not reapply profile before Spawner '" + __instance.gameObject.name + "' (" + pool + "): " + exception);
            }
        }

        // Fixed-pool spawners use their `spawnPool` field, and height-based spawners call the
        // private `GetSpawnPool` through reflection. Every other mode, a missing method, a
        // non-`SpawnPool` result or a thrown exception yields `Unset`, which makes the prefix do
        // nothing.
        private static SpawnPool ResolveSpawnPool(Spawner spawner)
        {
            if (spawner.spawnMode == Spawner.SpawnMode.FixedPool)
            {
                return spawner.spawnPool;
            }
            if (spawner.spawnMode != Spawner.SpawnMode.HeightBased)
            {
                return SpawnPool.Unset;
            }

            try
            {
                if (GetSpawnPoolMethod == null)
                {
                    return SpawnPool.Unset;
                }
                object result = GetSpawnPoolMethod.Invoke(spawner, null);
                if (result is SpawnPool pool)
                {
                    return pool;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[PEAK World Spawn Manager] Could not resolve height-based pool for '" + spawner.gameObject.name + "': " + exception.Message);
            }
            return SpawnPool.Unset;
        }
    }

    [HarmonyPatch(typeof(BerryBush), nameof(BerryBush.SpawnItems), new Type[] { typeof(List<Transform>) })]
    internal static class WorldSpawnManagerBerryBushPoolPatch
    {
        // Applies the profile for the bush's pool before it spawns. For single-item nests with a
        // custom nest profile, it also pre-selects the item and swaps it in as the spawned prefab
        // for this one call.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(BerryBush __instance, ref List<PhotonView> __result, out NestReplacementState __state)
        {
            // `__state` stays null unless the prefab is actually swapped, which is how the
            // finalizer knows whether to restore anything.
            __state = null;
            if (__instance == null)
            {
                return true;
            }

            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.IsLootAuthority || plugin.LootApplier == null)
            {
                return true;
            }

            try
            {
                SpawnPool pool = __instance.spawnPool;
                plugin.LootApplier.ApplySourceImmediately(pool);

                if (pool == SpawnPool.Nest
                    && __instance.spawnMode == Spawner.SpawnMode.SingleItem
                    && HasNestProfileOverrides(plugin))
                {
                    // Selection happens after `ApplySourceImmediately`, so it draws from the nest
                    // weights the profile just applied.
                    GameObject selectedPrefab = LootData.GetRandomItem(SpawnPool.Nest, false);
                    // A null pick means nothing is enabled for the nest, so spawning is skipped
                    // with an empty result instead of falling back to the original prefab.
                    if (selectedPrefab == null)
                    {
                        __result = new List<PhotonView>();
                        return false;
                    }

                    GameObject originalPrefab = __instance.spawnedObjectPrefab;
                    __state = new NestReplacementState
                    {
                        BerryBush = __instance,
                        OriginalPrefab = originalPrefab
                    };

                    // The swap happens only after `__state` holds the original prefab, so the
                    // finalizer can always undo it.
                    __instance.spawnedObjectPrefab = selectedPrefab;
                }
            }
            catch (Exception exception)
            {
                Debug.LogError("[PEAK World Spawn Manager] BerryBush source preparation failed for " + __instance.spawnPool + ": " + exception);
            }
            return true;
        }

        // Holds the bush and its original prefab between the prefix and the finalizer.
        private sealed class NestReplacementState
        {
            public BerryBush BerryBush = null;
            public GameObject OriginalPrefab = null;
        }

        // A profile with id `default`, no sources list, or no `Environment` source with id `Nest`
        // and at least one item counts as having no nest overrides. With no overrides, the bush
        // keeps its own prefab.
        private static bool HasNestProfileOverrides(Plugin plugin)
        {
            LootProfileData runtimeProfile = plugin.RuntimeLootProfile;
            if (runtimeProfile == null
                || string.Equals(runtimeProfile.profileId, "default", StringComparison.Ordinal)
                || runtimeProfile.sources == null)
            {
                return false;
            }

            LootSourceProfile sourceProfile = runtimeProfile.sources.Find(delegate(LootSourceProfile source)
            {
                return source != null
                    && string.Equals(source.category, LootCategory.Environment.ToString(), StringComparison.Ordinal)
                    && string.Equals(source.sourceId, "Nest", StringComparison.Ordinal);
            });

            return sourceProfile != null && sourceProfile.items != null && sourceProfile.items.Count > 0;
        }

        // Restores the original prefab even when spawning threw, so the swapped item never
        // outlives the call.
        [HarmonyFinalizer]
        static Exception Finalizer(
            NestReplacementState __state,
            Exception __exception)
        {
            if (__state != null && __state.BerryBush != null)
            {
                __state.BerryBush.spawnedObjectPrefab = __state.OriginalPrefab;
            }
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class WorldSpawnManagerSpecialSpawnListPatch
    {
        /// <summary>
        /// Carries the swap from prefix to finalizer. `Applied` is false in the default value, so a
        /// prefix that returns early leaves nothing to restore.
        /// </summary>
        private struct SpawnListPatchState
        {
            public bool Applied;
            public SpawnList SpawnList;
            public List<SpawnEntry> OriginalItems;
            public List<SpawnEntry> WorkingItems;
        }

        /// <summary>
        /// Per-item totals over the original entries. `TotalWeight` sums only non-negative weights.
        /// `LastIndex` and `LastPositiveIndex` mark the entry that receives the rounding remainder.
        /// </summary>
        private struct SpawnEntryGroupData
        {
            public int TotalWeight;
            public int Count;
            public int LastIndex;
            public int LastPositiveIndex;
        }

        /// <summary>
        /// Patches the `SpawnItems(List&lt;Transform&gt;)` method as resolved on
        /// `GroundPlaceSpawner` and on `BerryVine`, yielding each only when `AccessTools` finds it.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo mushroomMethod = AccessTools.Method(
                typeof(GroundPlaceSpawner),
                nameof(Spawner.SpawnItems),
                new Type[] { typeof(List<Transform>) });
            if (mushroomMethod != null)
            {
                yield return mushroomMethod;
            }

            MethodInfo vineMethod = AccessTools.Method(
                typeof(BerryVine),
                nameof(Spawner.SpawnItems),
                new Type[] { typeof(List<Transform>) });
            if (vineMethod != null)
            {
                yield return vineMethod;
            }
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Spawner __instance, ref List<PhotonView> __result, out SpawnListPatchState __state)
        {
            __state = default(SpawnListPatchState);
            // Only the master client rewrites these lists. Other clients always run the original
            // method unchanged.
            if (!PhotonNetwork.IsMasterClient || __instance == null)
            {
                return true;
            }

            string sourceId;
            SpawnPool expectedPool;
            if (__instance is GroundPlaceSpawner)
            {
                sourceId = "MushroomCluster";
                expectedPool = SpawnPool.MushroomCluster;
            }
            else if (__instance is BerryVine)
            {
                sourceId = "JungleVine";
                expectedPool = SpawnPool.JungleVine;
            }
            else
            {
                return true;
            }

            // The pool must match the source id chosen from the spawner's type, and the spawner
            // must have a spawn list with items, or the list is left alone.
            if (__instance.spawnPool != expectedPool
                || __instance.spawns == null
                || __instance.spawns.items == null)
            {
                return true;
            }

            Plugin plugin = Plugin.Instance;
            if (plugin == null
                || !plugin.IsLootAuthority
                || plugin.LootCatalog == null
                || !plugin.LootCatalog.IsReady)
            {
                return true;
            }

            try
            {
                // The baseline is captured before any profile check, so it is recorded even when
                // the profile turns out to be `default` or has no entry for this source.
                plugin.LootCatalog.CaptureSpecialSpawnListBaseline(sourceId, __instance.spawns);

                LootPoolCatalog catalogPool = plugin.LootCatalog.GetPoolBySourceId(sourceId);
                LootProfileData runtimeProfile = plugin.RuntimeLootProfile;
                if (catalogPool == null
                    || runtimeProfile == null
                    || string.Equals(runtimeProfile.profileId, "default", StringComparison.Ordinal)
                    || runtimeProfile.sources == null)
                {
                    return true;
                }

                LootSourceProfile sourceProfile = runtimeProfile.sources.Find(
                    delegate(LootSourceProfile source)
                    {
                        return source != null
                            && string.Equals(source.category, LootCategory.Environment.ToString(), StringComparison.Ordinal)
                            && string.Equals(source.sourceId, sourceId, StringComparison.Ordinal);
                    });
                if (sourceProfile == null || sourceProfile.items == null || sourceProfile.items.Count == 0)
                {
                    return true;
                }

                // Profile items whose id does not parse as a `ushort` are dropped. When an id
                // appears more than once, the later item wins.
                Dictionary<ushort, LootProfileItem> overrides = new Dictionary<ushort, LootProfileItem>();
                for (int index = 0; index < sourceProfile.items.Count; index++)
                {
                    LootProfileItem item = sourceProfile.items[index];
                    if (item != null && ushort.TryParse(item.itemId, out ushort itemId))
                    {
                        overrides[itemId] = item;
                    }
                }
                if (overrides.Count == 0)
                {
                    return true;
                }

                List<SpawnEntry> originalItems = __instance.spawns.items;
                List<SpawnEntry> workingItems = BuildWeightedSpawnEntries(originalItems, catalogPool, overrides);
                // Live statistics are updated from the rebuilt list, before the empty-list check
                // below.
                plugin.LootCatalog.UpdateSpecialSpawnListLiveStatistics(sourceId, workingItems);

                int enabledWeight = 0;
                for (int index = 0; index < workingItems.Count; index++)
                {
                    if (workingItems[index] != null && workingItems[index].weight > 0)
                    {
                        enabledWeight += workingItems[index].weight;
                    }
                }
                // When every rebuilt weight is zero, for example when all overridden items are
                // disabled and no other entry has weight, spawning is skipped with an empty
                // result.
                if (enabledWeight <= 0)
                {
                    __result = new List<PhotonView>();
                    return false;
                }

                // The original list is kept in state, and the field is pointed at the rebuilt list
                // only for this call.
                __state = new SpawnListPatchState
                {
                    Applied = true,
                    SpawnList = __instance.spawns,
                    OriginalItems = originalItems,
                    WorkingItems = workingItems
                };
                __instance.spawns.items = workingItems;
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError("[PEAK World Spawn Manager] Could not apply SpawnList profile for " + sourceId + ": " + exception);
                return true;
            }
        }

        /// <summary>
        /// Splits each overridden item's target weight across that item's original entries in
        /// proportion to their weights, rounding down, with at least 1 per entry while the target
        /// is not yet reached, and gives the remainder to the group's last positive entry. For
        /// example, with target 10 and weights 3 and 1: the first entry gets 30/4 = 7, and the last
        /// positive entry gets 10 - 7 = 3. With target 2 and four entries of weight 1: the first
        /// two are raised from 0 to 1 each, and the rest get 0 and are dropped. Entries that are
        /// not overridden keep their weight (floored at 0). Entries with no `Item` component also
        /// keep their weight, and zero-weight entries are omitted.
        /// </summary>
        private static List<SpawnEntry> BuildWeightedSpawnEntries(
            List<SpawnEntry> originalItems,
            LootPoolCatalog catalogPool,
            Dictionary<ushort, LootProfileItem> overrides)
        {
            List<SpawnEntry> result = new List<SpawnEntry>(originalItems.Count + overrides.Count);
            List<ushort?> itemIds = new List<ushort?>(originalItems.Count);
            Dictionary<ushort, SpawnEntryGroupData> groups = new Dictionary<ushort, SpawnEntryGroupData>();

            // First pass: records the item id for each index (null when no `Item` is found) and
            // builds the per-item groups used for proportional shares.
            for (int index = 0; index < originalItems.Count; index++)
            {
                SpawnEntry entry = originalItems[index];
                Item item = GetItemFromEntry(entry);
                if (item == null)
                {
                    itemIds.Add(null);
                    continue;
                }

                ushort itemId = item.itemID;
                itemIds.Add(itemId);
                groups.TryGetValue(itemId, out SpawnEntryGroupData group);
                group.TotalWeight += Math.Max(0, entry.weight);
                group.Count++;
                group.LastIndex = index;
                if (entry.weight > 0)
                {
                    group.LastPositiveIndex = index;
                }
                groups[itemId] = group;
            }

            Dictionary<ushort, int> emittedWeights = new Dictionary<ushort, int>();
            for (int index = 0; index < originalItems.Count; index++)
            {
                SpawnEntry original = originalItems[index];
                if (original == null || original.prefab == null)
                {
                    continue;
                }

                int weight = Math.Max(0, original.weight);
                if (itemIds[index].HasValue)
                {
                    ushort itemId = itemIds[index].Value;
                    if (overrides.TryGetValue(itemId, out LootProfileItem profileItem))
                    {
                        // A disabled override targets 0. Enabled targets are clamped to 0 to
                        // 10000.
                        int target = profileItem.enabled ? Mathf.Clamp(profileItem.weight, 0, LootProfileApplier.MaximumWeight) : 0;
                        groups.TryGetValue(itemId, out SpawnEntryGroupData group);
                        emittedWeights.TryGetValue(itemId, out int emittedForItem);

                        if (target <= 0)
                        {
                            weight = 0;
                        }
                        else if (group.TotalWeight > 0)
                        {
                            // Among items with positive total weight, entries of zero weight stay
                            // at zero, so the target goes only to entries that could already
                            // spawn.
                            if (original.weight <= 0)
                            {
                                weight = 0;
                            }
                            else
                            {
                                // The `long` cast keeps `target * weight` from overflowing before
                                // the division.
                                int share = (int)((long)target * original.weight / group.TotalWeight);
                                if (share == 0 && emittedForItem < target)
                                {
                                    share = 1;
                                }
                                // The last positive entry absorbs whatever is left of the target,
                                // and no entry may push the emitted sum past it, so the group's
                                // weights add up to exactly the target.
                                if (group.LastPositiveIndex == index || share + emittedForItem > target)
                                {
                                    share = Math.Max(0, target - emittedForItem);
                                }
                                weight = share;
                                emittedWeights[itemId] = emittedForItem + share;
                            }
                        }
                        else
                        {
                            int share = group.Count > 0 ? target / group.Count : target;
                            if (share == 0 && emittedForItem < target)
                            {
                                share = 1;
                            }
                            if (group.LastIndex == index || share + emittedForItem > target)
                            {
                                share = Math.Max(0, target - emittedForItem);
                            }
                            weight = share;
                            emittedWeights[itemId] = emittedForItem + share;
                        }
                    }
                }

                if (weight <= 0)
                {
                    continue;
                }

                // Fresh entries are created so the original `SpawnEntry` objects are never
                // modified. `percentageOdds` is copied from the original.
                result.Add(new SpawnEntry
                {
                    prefab = original.prefab,
                    weight = weight,
                    percentageOdds = original.percentageOdds
                });
            }

            // Overrides that are enabled, have positive weight and whose item is absent from the
            // original list are appended from the catalog pool, provided the catalog has a runtime
            // item with a game object. They get `percentageOdds` of 0.
            foreach (KeyValuePair<ushort, LootProfileItem> overrideEntry in overrides)
            {
                LootProfileItem profileItem = overrideEntry.Value;
                if (!profileItem.enabled
                    || profileItem.weight <= 0
                    || groups.ContainsKey(overrideEntry.Key))
                {
                    continue;
                }

                LootCatalogItem catalogItem = catalogPool.Items.Find(delegate(LootCatalogItem item)
                {
                    return item.ItemId == overrideEntry.Key;
                });
                if (catalogItem == null
                    || catalogItem.RuntimeItem == null
                    || catalogItem.RuntimeItem.gameObject == null)
                {
                    continue;
                }

                result.Add(new SpawnEntry
                {
                    prefab = catalogItem.RuntimeItem.gameObject,
                    weight = Mathf.Clamp(profileItem.weight, 0, LootProfileApplier.MaximumWeight),
                    percentageOdds = 0f
                });
            }

            return result;
        }

        /// <summary>
        /// Looks for the `Item` component on the prefab itself first, then anywhere in its
        /// children, including inactive ones.
        /// </summary>
        private static Item GetItemFromEntry(SpawnEntry entry)
        {
            if (entry == null || entry.prefab == null)
            {
                return null;
            }
            Item item = entry.prefab.GetComponent<Item>();
            if (item == null)
            {
                item = entry.prefab.GetComponentInChildren<Item>(true);
            }
            return item;
        }

        /// <summary>
        /// Restores the original list only if the spawn list still holds the rebuilt one, so a list
        /// replaced by someone else during the call is left in place.
        /// </summary>
        [HarmonyFinalizer]
        static Exception Finalizer(
            SpawnListPatchState __state,
            Exception __exception)
        {
            if (__state.Applied
                && __state.SpawnList != null
                && __state.OriginalItems != null
                && __state.WorkingItems != null
                && ReferenceEquals(__state.SpawnList.items, __state.WorkingItems))
            {
                __state.SpawnList.items = __state.OriginalItems;
            }
            return __exception;
        }
    }
}
