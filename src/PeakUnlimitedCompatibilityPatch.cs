/*
 * Installs, on request, a Harmony prefix on another mod's item-spawning method so that its extra
 * Glizzy and Marshmallow spawns are redrawn from the Campfire weights. Refresh installs or removes
 * the patch, and Shutdown removes it. TryInstall finds the target method and the two food IDs by
 * reflection before patching. The prefix reads weights between Enter and Exit of a selection
 * context, then leaves the call alone, swaps its item argument, or skips the call. Static flags
 * track whether the patch is live and hold each warning to one per process.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace MivaRo.WorldSpawnManager
{
    // Optional compatibility for PEAK Unlimited. While its Utility.InstantiateItem
    // spawns a Glizzy or Marshmallow from its CampfireFoods enum, LootData is
    // temporarily presented as the WSM Campfire pool so WSM's weights apply.
    internal static class PeakUnlimitedCompatibilityPatch
    {
        /// <summary>
        /// Resolved by string at runtime, so no compile-time reference to the other mod is needed.
        /// </summary>
        private const string UtilityTypeName = "PEAKUnlimited.Utility";
        private const string CampfireFoodsTypeName = "PEAKUnlimited.CampfireFoods";

        /// <summary>
        /// Non-null only after a patch attempt has created an instance; Uninstall unpatches through
        /// it and clears it.
        /// </summary>
        private static Harmony? _compatibilityHarmony;
        private static ManualLogSource? _logger;
        /// <summary>
        /// Set only after Patch succeeds, so Refresh can skip repeated installs.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// These warning flags are never reset, so each warning is logged at most once per process,
        /// even across repeated Refresh calls.
        /// </summary>
        private static bool _warnedMissingMethod;
        private static bool _warnedMissingEnum;
        /// <summary>
        /// Cleared on each successful install, so a prefix failure can be logged again after a
        /// reinstall.
        /// </summary>
        private static bool _loggedRuntimeError;

        /// <summary>
        /// Cached once resolved; Uninstall leaves these IDs in place, so a later install reuses
        /// them without reflection.
        /// </summary>
        private static bool _foodIdsResolved;
        private static ushort _glizzyId;
        private static ushort _marshmallowId;

        /// <summary>
        /// Checks loaded plugins first. A name with its spaces removed, or a GUID, matching
        /// case-insensitively counts, so a display name written with spaces still matches.
        /// </summary>
        internal static bool IsInstalled()
        {
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info?.Metadata is null) continue;
                    string name = info.Metadata.Name ?? string.Empty;
                    string guid = info.Metadata.GUID ?? string.Empty;
                    if (string.Equals(name.Replace(" ", string.Empty), "PEAKUnlimited", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(guid, "PEAKUnlimited", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Fall through to direct type resolution below.
            }

            // Reached when no plugin matched or enumeration threw; finding the utility type alone
            // is enough to report the mod as present.
            return AccessTools.TypeByName(UtilityTypeName) is not null;
        }

        /// <summary>
        /// The logger is replaced on every call. A disabled call removes the patch, and an enabled
        /// call installs only when the patch is not already live.
        /// </summary>
        internal static void Refresh(bool enabled, ManualLogSource logger)
        {
            _logger = logger;

            if (!enabled)
            {
                Uninstall();
                return;
            }

            if (_installed) return;
            TryInstall();
        }

        internal static void Shutdown()
        {
            Uninstall();
            _logger = null;
        }

        /// <summary>
        /// Each missing prerequisite (type, method overload, enum IDs, prefix) returns before any
        /// Harmony instance exists, so nothing needs undoing on those paths.
        /// </summary>
        private static void TryInstall()
        {
            Type? utilityType = AccessTools.TypeByName(UtilityTypeName);
            if (utilityType is null) return;

            // The exact parameter list selects the (Item, Vector3, Quaternion) overload, whose
            // item argument and return value the prefix binds by ref.
            var target = AccessTools.Method(
                utilityType,
                "InstantiateItem",
                new[] { typeof(Item), typeof(Vector3), typeof(Quaternion) });

            if (target is null)
            {
                if (!_warnedMissingMethod)
                {
                    _warnedMissingMethod = true;
                    _logger?.LogWarning("PEAK Unlimited was detected, but Utility.InstantiateItem(Item, Vector3, Quaternion) was not found. Compatibility was not installed.");
                }

                return;
            }

            // Needed before patching because the prefix filters on these IDs.
            if (!TryResolveCampfireFoodIds()) return;

            var prefix = typeof(PeakUnlimitedCompatibilityPatch).GetMethod(
                nameof(Prefix),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

            if (prefix is null)
            {
                _logger?.LogError("Could not find the PEAK Unlimited compatibility prefix method.");
                return;
            }

            try
            {
                // A dedicated Harmony ID lets UnpatchSelf remove only this compatibility patch.
                _compatibilityHarmony = new Harmony(
                    "com.mivaro.peak.worldspawnmanager.PEAKUnlimitedCompatibility");
                _compatibilityHarmony.Patch(target, prefix: new HarmonyMethod(prefix));
                _installed = true;
                _loggedRuntimeError = false;
                _logger?.LogInfo("Optional PEAK Unlimited compatibility installed. Extra campfire items use the WSM Campfire weights; the original Glizzy/Marshmallow chance is retained.");
            }
            catch (Exception ex)
            {
                _logger?.LogError("Could not install PEAK Unlimited compatibility: " + ex);
                // Removes any partly applied patch and resets state so a later Refresh can retry.
                Uninstall();
            }
        }

        /// <summary>
        /// Tries the namespaced enum name first, then an unnamespaced one; a type that is not an
        /// enum counts as missing.
        /// </summary>
        private static bool TryResolveCampfireFoodIds()
        {
            if (_foodIdsResolved) return true;

            Type? enumType = AccessTools.TypeByName(CampfireFoodsTypeName);
            if (enumType is null)
            {
                // Fallback for an unnamespaced enum. The named type above is preferred.
                enumType = AccessTools.TypeByName("CampfireFoods");
            }

            if (enumType is null || !enumType.IsEnum)
            {
                if (!_warnedMissingEnum)
                {
                    _warnedMissingEnum = true;
                    _logger?.LogWarning("PEAK Unlimited was detected, but its CampfireFoods enum was not found. Compatibility was not installed.");
                }

                return false;
            }

            try
            {
                // Enum.Parse throws if either member is absent, and Convert.ToUInt16 throws if a
                // value lies outside 0 to 65535. Both cases land in the catch and leave the IDs
                // unresolved.
                object glizzy = Enum.Parse(enumType, "Glizzy");
                object marshmallow = Enum.Parse(enumType, "Marshmallow");
                _glizzyId = Convert.ToUInt16(glizzy);
                _marshmallowId = Convert.ToUInt16(marshmallow);
                _foodIdsResolved = true;
                return true;
            }
            catch (Exception ex)
            {
                if (!_warnedMissingEnum)
                {
                    _warnedMissingEnum = true;
                    _logger?.LogWarning("Could not read Glizzy/Marshmallow IDs from PEAK Unlimited: " + ex.Message);
                }

                return false;
            }
        }

        // True = PEAK Unlimited's original instantiation call runs, possibly with
        // an item selected from the WSM Campfire pool.
        // False = nothing is spawned because no Campfire weight is usable.
        private static bool Prefix(ref Item? item, ref GameObject? __result)
        {
            // Returning true lets the original run with the possibly replaced item. Returning
            // false skips it and makes __result, null here, the call's return value. Without loot
            // authority, with the runtime setting off, or with a null item, the call passes
            // through untouched.
            Plugin? plugin = Plugin.Instance;
            if (plugin == null || !plugin.IsLootAuthority ||
                plugin.RuntimePeakUnlimitedCompatibility != true || item == null)
            {
                return true;
            }

            ushort itemId = item.itemID;
            // Only the two campfire foods are redrawn; any other item spawned through the same
            // method is left as is.
            if (itemId != _glizzyId && itemId != _marshmallowId) return true;

            try
            {
                plugin.PrepareLootSourceForSelection(SpawnPool.Campfire);
                LootDataSpawnSelectionContext.State state =
                    LootDataSpawnSelectionContext.Enter(SpawnPool.Campfire);

                // The finally runs Exit on every path below, including the early returns, so the
                // context entered above never stays open.
                try
                {
                    var allWeights = LootData.AllSpawnWeightData;
                    if (allWeights is null) return true;

                    // A missing Campfire entry keeps the original item. An entry whose weights are
                    // all unusable can instead lead to nothing spawning.
                    if (!allWeights.TryGetValue(SpawnPool.Campfire, out Dictionary<ushort, int>? weights) ||
                        weights is null)
                    {
                        // No usable Campfire weights are present. Preserve the
                        // original PEAK Unlimited behavior entirely.
                        return true;
                    }

                    var db = SingletonAsset<ItemDatabase>.Instance;
                    Dictionary<ushort, Item>? itemLookup = null;
                    if (db != null) itemLookup = db.itemLookup;
                    if (itemLookup is null) return true;

                    // Each food counts only with a positive weight and a spawnable item; otherwise
                    // it contributes 0 and a null item.
                    int glizzyWeight = GetValidWeight(weights, itemLookup, _glizzyId, out Item? glizzy);
                    int marshmallowWeight = GetValidWeight(
                        weights,
                        itemLookup,
                        _marshmallowId,
                        out Item? marshmallow);

                    // Summed as long so two large int weights cannot overflow.
                    long weightedTotal = (long)glizzyWeight + marshmallowWeight;
                    long extraTotal = 0;
                    var extras = new List<WeightedItem>();

                    // Extras keep dictionary enumeration order, which decides where each item's
                    // slice of the roll range lies but not its size.
                    foreach (KeyValuePair<ushort, int> entry in weights)
                    {
                        if (entry.Value <= 0 || entry.Key == _glizzyId || entry.Key == _marshmallowId)
                        {
                            continue;
                        }

                        if (!itemLookup.TryGetValue(entry.Key, out Item? extra) ||
                            extra == null ||
                            extra.gameObject == null ||
                            !extra.IsValidToSpawn())
                        {
                            continue;
                        }

                        extras.Add(new WeightedItem(extra, entry.Value));
                        extraTotal += entry.Value;
                    }

                    long effectiveTotal = weightedTotal + extraTotal;
                    // A zero total means no Campfire weight is usable, so the spawn is cancelled
                    // rather than falling back.
                    if (effectiveTotal <= 0)
                    {
                        __result = null;
                        return false;
                    }

                    // Example: Glizzy 30, Marshmallow 10, extras A 20 and B 40 give weightedTotal
                    // 40 and a total of 100; a value of 0.55 gives roll 55.
                    long roll = (long)(UnityEngine.Random.value * effectiveTotal);
                    // Random.value can return exactly 1, which would make roll equal the total;
                    // the clamp keeps roll within 0 to total minus 1.
                    if (roll >= effectiveTotal) roll = effectiveTotal - 1;

                    // A roll in the food slice keeps the original item whenever its own weight is
                    // positive, so both foods share one slice. With roll 25 and an original
                    // Marshmallow weighted 10, Marshmallow stays.
                    if (roll < weightedTotal)
                    {
                        if (itemId == _glizzyId && glizzyWeight > 0) return true;
                        if (itemId == _marshmallowId && marshmallowWeight > 0) return true;
                        // Reaching this line means the original's weight is 0. The other food's
                        // weight must then be positive for the roll to land in this slice, so that
                        // food replaces it.
                        if (glizzyWeight > 0) item = glizzy;
                        else if (marshmallowWeight > 0) item = marshmallow;
                        return true;
                    }

                    // Continuing the example, roll 55 gives extraRoll 15, below A's 20, so A is
                    // chosen. Roll 70 gives 30, then 10 after subtracting A, which lands in B.
                    long extraRoll = roll - weightedTotal;
                    for (int i = 0; i < extras.Count; i++)
                    {
                        WeightedItem candidate = extras[i];
                        if (extraRoll < candidate.Weight)
                        {
                            item = candidate.Item;
                            break;
                        }

                        extraRoll -= candidate.Weight;
                    }

                    // Because extraRoll is below extraTotal, the walk always selects an extra
                    // before the list ends.
                    return true;
                }
                finally
                {
                    LootDataSpawnSelectionContext.Exit(state);
                }
            }
            catch (Exception ex)
            {
                // Logged once; returning true lets the original call run.
                if (!_loggedRuntimeError)
                {
                    _loggedRuntimeError = true;
                    _logger?.LogError("PEAK Unlimited compatibility failed while selecting a Campfire item; the original item will be used. " + ex);
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the weight together with the resolved item so the caller can total weights and
        /// swap in the item; any failed check yields 0 and null.
        /// </summary>
        private static int GetValidWeight(
            Dictionary<ushort, int> weights,
            Dictionary<ushort, Item> itemLookup,
            ushort itemId,
            out Item? item)
        {
            item = null;
            if (!weights.TryGetValue(itemId, out int weight) || weight <= 0) return 0;
            if (!itemLookup.TryGetValue(itemId, out Item? resolved) ||
                resolved == null ||
                resolved.gameObject == null ||
                !resolved.IsValidToSpawn())
            {
                return 0;
            }

            item = resolved;
            return weight;
        }

        /// <summary>
        /// Clears the instance and the installed flag even if unpatching throws, so a later Refresh
        /// attempts a fresh install.
        /// </summary>
        private static void Uninstall()
        {
            if (_compatibilityHarmony is not null)
            {
                try
                {
                    _compatibilityHarmony.UnpatchAll(_compatibilityHarmony.Id);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Could not remove PEAK Unlimited compatibility patches: " + ex.Message);
                }
            }

            _compatibilityHarmony = null;
            _installed = false;
        }

        /// <summary>
        /// Holds one extra item with its positive weight for the cumulative walk over the extras'
        /// slice.
        /// </summary>
        private sealed class WeightedItem
        {
            public Item Item { get; }
            public int Weight { get; }

            public WeightedItem(Item item, int weight)
            {
                Item = item;
                Weight = weight;
            }
        }
    }
}
