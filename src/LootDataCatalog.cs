/*
 * Builds a per-source catalog of item spawn weights from the game's LootData.AllSpawnWeightData
 * tables and the ItemDatabase. Initialize is a coroutine that waits for the database, waits until
 * its item-id signature stops changing, then calls RebuildTablesAndCatalog. That method snapshots
 * the supported tables, reruns LootData.PopulateLootData and restores earlier entries for
 * registered items without a LootData component, then rebuilds the pools.
 * CaptureExternalTablesBeforePopulate and RebuildFromCurrentTables do the same restore around a
 * populate run this class does not start, sharing _pendingExternalTableSnapshot. MushroomCluster
 * and JungleVine get empty table keys and take their weights from captured SpawnList baselines,
 * which are applied to their pools after each build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using MivaRo.WorldSpawnManager.Configuration;
using UnityEngine;
using Zorro.Core;

namespace MivaRo.WorldSpawnManager
{
    /// <summary>
    /// The pool list is replaced wholesale by each catalog build, while special-spawn-list
    /// baselines, captured signatures and logged unmapped names persist across builds.
    /// </summary>
    internal sealed class LootDataCatalog
    {
        /// <summary>
        /// All waits use unscaled real seconds: up to 60 for the database, a fixed 4 to settle,
        /// then polling every 0.5 until the signature has held for 2 seconds or 20 seconds of
        /// polling have passed.
        /// </summary>
        private const float DatabaseWaitTimeout = 60f;
        private const float RegistrationSettleDelay = 4f;
        private const float StableRegistrationWindow = 2f;
        private const float StableRegistrationTimeout = 20f;

        private readonly ManualLogSource _logger;
        private readonly List<LootPoolCatalog> _pools = new();
        /// <summary>
        /// Unmapped pool names already warned about, so each name is logged once for the life of
        /// this object, not once per rebuild.
        /// </summary>
        private readonly HashSet<string> _loggedUnmappedSpawnPools = new(StringComparer.Ordinal);
        /// <summary>
        /// For each special source, the highest weight seen for each item id across all distinct
        /// SpawnLists captured so far; this becomes VanillaWeight in that source's pool.
        /// </summary>
        private readonly Dictionary<string, Dictionary<ushort, int>> _specialSpawnListNativeWeights =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Signatures of weight sets already merged for each source, so an identical SpawnList met
        /// again is skipped without re-merging.
        /// </summary>
        private readonly Dictionary<string, HashSet<SpecialSpawnListSignature>> _capturedSpecialSpawnListSignatures =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Reused by every baseline capture and cleared at its start, so its contents are valid
        /// only until the next capture.
        /// </summary>
        private readonly Dictionary<ushort, int> _specialSpawnListWeightsScratch = new();
        /// <summary>
        /// Filled by CaptureExternalTablesBeforePopulate and taken, then set back to null, by
        /// RebuildFromCurrentTables.
        /// </summary>
        private Dictionary<SpawnPool, Dictionary<ushort, int>> _pendingExternalTableSnapshot;

        public IReadOnlyList<LootPoolCatalog> Pools => _pools;
        public bool IsReady { get; private set; }
        /// <summary>
        /// True only while RebuildTablesAndCatalog is inside LootData.PopulateLootData;
        /// CaptureExternalTablesBeforePopulate checks it so that call is not snapshotted as
        /// external.
        /// </summary>
        public bool IsPopulating { get; private set; }
        /// <summary>
        /// Catalog rows summed over all pools; each pool gets one row per registered item, so this
        /// equals RegisteredItemCount times the pool count.
        /// </summary>
        public int TotalItems { get; private set; }
        /// <summary>
        /// Table keys that are not registered items, counted once in every pool where they appear,
        /// whatever their weight.
        /// </summary>
        public int MissingDatabaseEntries { get; private set; }
        public int RegisteredItemCount { get; private set; }

        public LootDataCatalog(ManualLogSource logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A timeout in the stability poll does not stop the build. Only a database still missing
        /// after 60 seconds or a failed rebuild ends the coroutine without setting IsReady.
        /// </summary>
        public IEnumerator Initialize()
        {
            float elapsed = 0f;
            // Unscaled frame time keeps the timeout in real seconds even when the game's time
            // scale is changed or zero.
            while (SingletonAsset<ItemDatabase>.Instance == null && elapsed < DatabaseWaitTimeout)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (SingletonAsset<ItemDatabase>.Instance == null)
            {
                _logger.LogError("Loot catalog initialization aborted: ItemDatabase was not available.");
                yield break;
            }

            yield return new WaitForSecondsRealtime(RegistrationSettleDelay);

            int previousSignature = GetDatabaseSignature();
            float stableFor = 0f;
            float stableElapsed = 0f;

            // Any change in the signature resets stableFor, so the loop exits after four unchanged
            // polls in a row (4 × 0.5 = 2 seconds) or after 40 polls in total.
            while (stableFor < StableRegistrationWindow && stableElapsed < StableRegistrationTimeout)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                stableElapsed += 0.5f;

                int currentSignature = GetDatabaseSignature();
                if (currentSignature == previousSignature)
                {
                    stableFor += 0.5f;
                }
                else
                {
                    previousSignature = currentSignature;
                    stableFor = 0f;
                }
            }

            if (!RebuildTablesAndCatalog())
            {
                _logger.LogError("Loot catalog could not be built. LootData.AllSpawnWeightData or ItemDatabase is unavailable.");
                yield break;
            }

            IsReady = true;
            LogSummary();
        }

        /// <summary>
        /// Returns false if the database is missing, PopulateLootData throws, the tables are null
        /// afterwards or no items are registered; otherwise it returns the result of the catalog
        /// build.
        /// </summary>
        public bool RebuildTablesAndCatalog()
        {
            ItemDatabase itemDatabase = SingletonAsset<ItemDatabase>.Instance;
            if (itemDatabase == null)
                return false;

            // A deep copy taken before the populate call, limited to classifiable pools. It is the
            // only record of entries that the populate run may drop.
            Dictionary<SpawnPool, Dictionary<ushort, int>> knownTables =
                CloneSupportedTables(LootData.AllSpawnWeightData);

            try
            {
                IsPopulating = true;
                // IsPopulating is reset in the finally block, so an exception here cannot leave
                // CaptureExternalTablesBeforePopulate permanently disabled.
                LootData.PopulateLootData();
            }
            catch (Exception e)
            {
                _logger.LogError("PEAK LootData.PopulateLootData failed: " + e);
                return false;
            }
            finally
            {
                IsPopulating = false;
            }

            Dictionary<SpawnPool, Dictionary<ushort, int>> liveTables = LootData.AllSpawnWeightData;
            if (liveTables == null)
                return false;

            // Runs before the merge and the build so that JungleVine and MushroomCluster keys
            // exist and get catalog pools even when the game's tables lack them.
            EnsureManagedSpawnPoolTables();
            Dictionary<ushort, Item> databaseItems = GetRegisteredItems(itemDatabase);
            if (databaseItems.Count == 0)
            {
                _logger.LogWarning("ItemDatabase did not contain any registered Item components.");
                return false;
            }

            // Rebuilt values win. Only keys missing after the populate run are copied back from
            // the snapshot.
            int preservedRegisteredEntries =
                MergeRegisteredExistingEntries(knownTables, liveTables, databaseItems);

            bool built = BuildCatalogFromCurrentTables(itemDatabase, databaseItems);
            if (built)
            {
                _logger.LogInfo(
                    "Rebuilt PEAK loot tables after item registration. "
                    + "Registered items=" + databaseItems.Count
                    + ", preserved mod/manual table entries="
                    + preservedRegisteredEntries + ".");
            }

            return built;
        }

        /// <summary>
        /// The first call stores a fresh snapshot. Later calls before the next
        /// RebuildFromCurrentTables overlay onto it, so newer weights replace older ones per item
        /// while pools and items seen only in earlier snapshots are kept.
        /// </summary>
        public void CaptureExternalTablesBeforePopulate()
        {
            if (IsPopulating)
                return;

            Dictionary<SpawnPool, Dictionary<ushort, int>> current =
                CloneSupportedTables(LootData.AllSpawnWeightData);
            if (_pendingExternalTableSnapshot == null)
            {
                _pendingExternalTableSnapshot = current;
                return;
            }

            foreach (KeyValuePair<SpawnPool, Dictionary<ushort, int>> pool in current)
            {
                if (!_pendingExternalTableSnapshot.TryGetValue(pool.Key, out Dictionary<ushort, int> target))
                {
                    target = new Dictionary<ushort, int>();
                    _pendingExternalTableSnapshot.Add(pool.Key, target);
                }

                foreach (KeyValuePair<ushort, int> item in pool.Value)
                    target[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Unlike RebuildTablesAndCatalog, this does not call PopulateLootData. It merges any
        /// pending external snapshot into the live tables and rebuilds the catalog from them.
        /// </summary>
        public bool RebuildFromCurrentTables()
        {
            ItemDatabase itemDatabase = SingletonAsset<ItemDatabase>.Instance;
            Dictionary<SpawnPool, Dictionary<ushort, int>> tables = LootData.AllSpawnWeightData;
            if (itemDatabase == null || tables == null)
                return false;

            EnsureManagedSpawnPoolTables();
            Dictionary<ushort, Item> registeredItems = GetRegisteredItems(itemDatabase);
            Dictionary<SpawnPool, Dictionary<ushort, int>> externalSnapshot =
                _pendingExternalTableSnapshot;
            // Cleared before merging so a later rebuild cannot apply the same snapshot again.
            _pendingExternalTableSnapshot = null;

            if (externalSnapshot != null)
            {
                int preserved =
                    MergeRegisteredExistingEntries(externalSnapshot, tables, registeredItems);
                if (preserved > 0)
                {
                    _logger.LogInfo(
                        "Preserved "
                        + preserved
                        + " registered table-only item entries after external PopulateLootData.");
                }
            }

            return BuildCatalogFromCurrentTables(itemDatabase, registeredItems);
        }

        /// <summary>
        /// Returns an order-independent hash of the distinct non-null item ids, or 0 without a
        /// database. For example, ids {1, 2} give sum 3 and xor 397 ^ 794 = 663, and the result is
        /// 2 × 486187739 ^ 3 ^ 663 = 972375842.
        /// </summary>
        public int GetDatabaseSignature()
        {
            ItemDatabase itemDatabase = SingletonAsset<ItemDatabase>.Instance;
            if (itemDatabase == null)
                return 0;

            var ids = new HashSet<ushort>();

            Dictionary<ushort, Item> itemLookup = itemDatabase.itemLookup;
            if (itemLookup != null)
            {
                foreach (KeyValuePair<ushort, Item> pair in itemLookup)
                {
                    if (pair.Value != null)
                        ids.Add(pair.Key);
                }
            }

            // Ids from DatabaseAsset.Objects are added to those from itemLookup. Any exception
            // while reading Objects is logged at debug level, and the signature then uses the
            // lookup ids alone.
            try
            {
                DatabaseAsset<ItemDatabase, Item> asset =
                    itemDatabase as DatabaseAsset<ItemDatabase, Item>;
                if (asset.Objects != null)
                {
                    foreach (Item item in asset.Objects)
                    {
                        if (item != null)
                            ids.Add(item.itemID);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogDebug(
                    "Could not read DatabaseAsset.Objects for signature: " + e.Message);
            }

            // Sums and products may overflow; unchecked makes them wrap instead of throwing.
            unchecked
            {
                int sum = 0;
                int xor = 0;
                foreach (ushort id in ids)
                {
                    sum += id;
                    xor ^= id * 397;
                }

                return ids.Count * 486187739 ^ sum ^ xor;
            }
        }

        /// <summary>
        /// Linear search returning the first pool with that SpawnPool, or null.
        /// </summary>
        public LootPoolCatalog GetPool(SpawnPool spawnPool)
        {
            return _pools.Find(pool => pool.Pool == spawnPool);
        }

        public LootPoolCatalog GetPoolBySourceId(string sourceId)
        {
            return _pools.Find(pool => string.Equals(
                pool.SourceId,
                sourceId,
                StringComparison.Ordinal));
        }

        /// <summary>
        /// Re-reads every loaded spawner of the source's kind. Resources.FindObjectsOfTypeAll also
        /// returns inactive objects and assets. Returns true if a managed table key was created or
        /// any baseline or pool value changed.
        /// </summary>
        public bool RefreshSpecialSpawnListSource(string sourceId)
        {
            if (!IsSpecialSpawnListSource(sourceId))
                return false;

            bool changed = EnsureManagedSpawnPoolTables();
            // Only the two ids accepted by IsSpecialSpawnListSource reach here, so any source
            // other than MushroomCluster is JungleVine.
            if (string.Equals(sourceId, "MushroomCluster", StringComparison.Ordinal))
            {
                GroundPlaceSpawner[] spawners =
                    Resources.FindObjectsOfTypeAll<GroundPlaceSpawner>();
                for (int i = 0; i < spawners.Length; i++)
                {
                    GroundPlaceSpawner spawner = spawners[i];
                    if (spawner == null
                        || spawner.spawnPool != SpawnPool.MushroomCluster
                        || spawner.spawns == null)
                    {
                        continue;
                    }

                    changed |= CaptureSpecialSpawnListBaseline(sourceId, spawner.spawns);
                }
            }
            else
            {
                BerryVine[] vines = Resources.FindObjectsOfTypeAll<BerryVine>();
                for (int i = 0; i < vines.Length; i++)
                {
                    BerryVine vine = vines[i];
                    if (vine == null
                        || vine.spawnPool != SpawnPool.JungleVine
                        || vine.spawns == null)
                    {
                        continue;
                    }

                    changed |= CaptureSpecialSpawnListBaseline(sourceId, vine.spawns);
                }
            }

            return changed;
        }

        /// <summary>
        /// Reduces the SpawnList to total weight per item id, skips it if that exact set was
        /// already captured for the source, otherwise raises stored weights to at least these
        /// values and reapplies them to the pool.
        /// </summary>
        public bool CaptureSpecialSpawnListBaseline(
            string sourceId,
            SpawnList spawnList)
        {
            if (!IsSpecialSpawnListSource(sourceId)
                || spawnList == null
                || spawnList.items == null)
            {
                return false;
            }

            Dictionary<ushort, int> weights = _specialSpawnListWeightsScratch;
            weights.Clear();

            for (int i = 0; i < spawnList.items.Count; i++)
            {
                SpawnEntry entry = spawnList.items[i];
                if (entry == null || entry.prefab == null || entry.weight <= 0)
                    continue;

                Item item = entry.prefab.GetComponent<Item>();
                // The fallback search includes inactive children, so an Item on a disabled child
                // object still counts.
                if (item == null)
                    item = entry.prefab.GetComponentInChildren<Item>(true);
                if (item == null)
                    continue;

                // Several entries for the same item add up. For example, weights 3 and 2 for item
                // 7 store 5.
                weights.TryGetValue(item.itemID, out int current);
                weights[item.itemID] = current + entry.weight;
            }

            SpecialSpawnListSignature signature =
                BuildSpecialSpawnListSignature(weights);
            if (!_capturedSpecialSpawnListSignatures.TryGetValue(
                sourceId,
                out HashSet<SpecialSpawnListSignature> signatures))
            {
                signatures = new HashSet<SpecialSpawnListSignature>();
                _capturedSpecialSpawnListSignatures.Add(sourceId, signatures);
            }

            // A repeated weight set returns false at once and does not reapply the baseline to the
            // catalog.
            if (!signatures.Add(signature))
                return false;

            if (!_specialSpawnListNativeWeights.TryGetValue(
                sourceId,
                out Dictionary<ushort, int> target))
            {
                target = new Dictionary<ushort, int>();
                _specialSpawnListNativeWeights.Add(sourceId, target);
            }

            bool changed = false;
            // Per item the larger weight is kept. For example, stored {5: 10} and new {5: 7, 6: 3}
            // become {5: 10, 6: 3}, and changed is true because of item 6.
            foreach (KeyValuePair<ushort, int> pair in weights)
            {
                if (target.TryGetValue(pair.Key, out int current)
                    && pair.Value <= current)
                {
                    continue;
                }

                target[pair.Key] = pair.Value;
                changed = true;
            }

            // The catalog update runs first, so it happens even when no stored weight grew.
            return ApplySpecialSpawnListBaselineToCatalog(sourceId) || changed;
        }

        /// <summary>
        /// Combines a 64-bit value per (item id, weight) pair into two independent hashes plus the
        /// item count. Matching all three is taken as the same weight set.
        /// </summary>
        private static SpecialSpawnListSignature BuildSpecialSpawnListSignature(
            Dictionary<ushort, int> weights)
        {
            ulong combinedA = 0UL;
            ulong combinedB = 0UL;

            foreach (KeyValuePair<ushort, int> pair in weights)
            {
                // Item id in the upper 32 bits, weight reinterpreted as unsigned in the lower 32,
                // so each distinct pair packs to a distinct value.
                ulong packed = ((ulong)pair.Key << 32)
                    | unchecked((uint)pair.Value);

                ulong hashA = packed + 0x9E3779B97F4A7C15UL;
                hashA = (hashA ^ (hashA >> 30))
                    * 0xBF58476D1CE4E5B9UL;
                hashA = (hashA ^ (hashA >> 27))
                    * 0x94D049BB133111EBUL;
                hashA ^= hashA >> 31;

                ulong hashB = packed + 0xD6E8FEB86659FD93UL;
                hashB = (hashB ^ (hashB >> 32)) * 0xD6E8FEB86659FD93UL;
                hashB = (hashB ^ (hashB >> 32)) * 0xD6E8FEB86659FD93UL;
                hashB ^= hashB >> 32;

                // XOR for one hash and addition for the other make the result independent of
                // dictionary iteration order.
                combinedA ^= hashA;
                combinedB += hashB;
            }

            return new SpecialSpawnListSignature
            {
                HashA = combinedA,
                HashB = combinedB,
                ItemCount = weights.Count,
            };
        }

        /// <summary>
        /// Counts entries with a prefab and a positive weight, entry by entry rather than per item,
        /// and stores them as the pool's live figures. Returns whether either figure changed.
        /// </summary>
        public bool UpdateSpecialSpawnListLiveStatistics(
            string sourceId,
            List<SpawnEntry> entries)
        {
            if (!IsSpecialSpawnListSource(sourceId) || entries == null)
                return false;

            LootPoolCatalog pool = GetPoolBySourceId(sourceId);
            if (pool == null)
                return false;

            int liveItemCount = 0;
            int liveWeight = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                SpawnEntry entry = entries[i];
                if (entry == null || entry.prefab == null || entry.weight <= 0)
                    continue;

                liveItemCount++;
                liveWeight += entry.weight;
            }

            bool changed =
                pool.LiveSpawnItemCount != liveItemCount
                || pool.LiveTotalWeight != liveWeight;
            pool.LiveSpawnItemCount = liveItemCount;
            pool.LiveTotalWeight = liveWeight;
            return changed;
        }

        private static bool IsSpecialSpawnListSource(string sourceId)
        {
            return string.Equals(sourceId, "MushroomCluster", StringComparison.Ordinal)
                || string.Equals(sourceId, "JungleVine", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false when the pool is not built yet or nothing was captured. Captured weights
        /// are kept and applied by the next build through
        /// ApplyKnownSpecialSpawnListBaselinesToCatalog.
        /// </summary>
        private bool ApplySpecialSpawnListBaselineToCatalog(string sourceId)
        {
            LootPoolCatalog catalog = GetPoolBySourceId(sourceId);
            if (catalog == null
                || !_specialSpawnListNativeWeights.TryGetValue(
                    sourceId,
                    out Dictionary<ushort, int> weights))
            {
                return false;
            }

            int totalWeight = 0;
            int itemCount = 0;
            bool changed = false;

            for (int i = 0; i < catalog.Items.Count; i++)
            {
                LootCatalogItem item = catalog.Items[i];
                // Rows with no captured weight, or a negative one, get weight 0 and are left out
                // of the totals.
                if (!weights.TryGetValue(item.ItemId, out int weight)
                    || weight < 0)
                {
                    weight = 0;
                }

                if (item.VanillaWeight != weight)
                    changed = true;

                item.VanillaWeight = weight;
                if (weight > 0)
                {
                    totalWeight += weight;
                    itemCount++;
                }
            }

            for (int i = 0; i < catalog.Items.Count; i++)
            {
                LootCatalogItem item = catalog.Items[i];
                // Odds are truncated to one decimal. For example, weight 3 of total 7 gives
                // 428.57, floored to 428, giving 42.8, so a pool's odds can sum to less than 100.
                item.PercentageOdds = totalWeight > 0 && item.VanillaWeight > 0
                    ? Mathf.FloorToInt((float)item.VanillaWeight / totalWeight * 1000f) / 10f
                    : 0f;
            }

            // Native and live figures are both set to the baseline, which replaces any live
            // statistics written earlier by UpdateSpecialSpawnListLiveStatistics.
            if (catalog.NativeSpawnItemCount != itemCount
                || catalog.NativeTotalWeight != totalWeight
                || catalog.LiveSpawnItemCount != itemCount
                || catalog.LiveTotalWeight != totalWeight)
            {
                changed = true;
            }

            catalog.NativeSpawnItemCount = itemCount;
            catalog.LiveSpawnItemCount = itemCount;
            catalog.NativeTotalWeight = totalWeight;
            catalog.LiveTotalWeight = totalWeight;
            return changed;
        }

        private void ApplyKnownSpecialSpawnListBaselinesToCatalog()
        {
            ApplySpecialSpawnListBaselineToCatalog("MushroomCluster");
            ApplySpecialSpawnListBaselineToCatalog("JungleVine");
        }

        /// <summary>
        /// Adds an empty table for JungleVine and MushroomCluster when absent, so those sources
        /// appear in the catalog. Returns true if either key was added.
        /// </summary>
        public bool EnsureManagedSpawnPoolTables()
        {
            Dictionary<SpawnPool, Dictionary<ushort, int>> tables = LootData.AllSpawnWeightData;
            if (tables == null)
                return false;

            bool changed = false;
            EnsureManagedSpawnPoolTable(tables, SpawnPool.JungleVine, ref changed);
            EnsureManagedSpawnPoolTable(tables, SpawnPool.MushroomCluster, ref changed);
            return changed;
        }

        private void EnsureManagedSpawnPoolTable(
            Dictionary<SpawnPool, Dictionary<ushort, int>> tables,
            SpawnPool spawnPool,
            ref bool changed)
        {
            if (tables.ContainsKey(spawnPool))
                return;

            tables.Add(spawnPool, new Dictionary<ushort, int>());
            changed = true;
            _logger.LogInfo(
                "[Loot Catalog] Created a catalog-only LootData key for "
                + spawnPool
                + ". The live source uses SpawnList; its gameplay weights are managed by the dedicated SpawnList bridge.");
        }

        public List<LootPoolCatalog> GetPools(LootCategory category)
        {
            return _pools.FindAll(pool => pool.Category == category);
        }

        /// <summary>
        /// Copies each inner dictionary so later edits to the live tables do not reach the copy.
        /// Null tables and unclassifiable pools are skipped, and a null source gives an empty
        /// result.
        /// </summary>
        private static Dictionary<SpawnPool, Dictionary<ushort, int>> CloneSupportedTables(
            Dictionary<SpawnPool, Dictionary<ushort, int>> source)
        {
            var result = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
            if (source == null)
                return result;

            foreach (KeyValuePair<SpawnPool, Dictionary<ushort, int>> pair in source)
            {
                if (pair.Value == null
                    || !TryClassifyPool(pair.Key, out LootCategory ignored))
                {
                    continue;
                }

                result[pair.Key] = new Dictionary<ushort, int>(pair.Value);
            }

            return result;
        }

        /// <summary>
        /// Merges itemLookup and DatabaseAsset.Objects; an Objects entry overwrites a lookup entry
        /// with the same id. Exceptions from the Objects read are ignored, leaving the lookup
        /// entries only.
        /// </summary>
        private static Dictionary<ushort, Item> GetRegisteredItems(ItemDatabase itemDatabase)
        {
            var result = new Dictionary<ushort, Item>();

            Dictionary<ushort, Item> itemLookup = itemDatabase.itemLookup;
            if (itemLookup != null)
            {
                foreach (KeyValuePair<ushort, Item> pair in itemLookup)
                {
                    if (pair.Value != null)
                        result[pair.Key] = pair.Value;
                }
            }

            try
            {
                DatabaseAsset<ItemDatabase, Item> asset =
                    itemDatabase as DatabaseAsset<ItemDatabase, Item>;
                if (asset.Objects != null)
                {
                    foreach (Item item in asset.Objects)
                    {
                        if (item != null)
                            result[item.itemID] = item;
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Copies previous entries into the rebuilt tables for registered items without a LootData
        /// component, only where the key is absent. For example, previous Luggage {10: 5, 11: 3}
        /// and rebuilt {10: 8} give {10: 8, 11: 3} and return 1.
        /// </summary>
        private static int MergeRegisteredExistingEntries(
            Dictionary<SpawnPool, Dictionary<ushort, int>> previousTables,
            Dictionary<SpawnPool, Dictionary<ushort, int>> rebuiltTables,
            Dictionary<ushort, Item> registeredItems)
        {
            int merged = 0;

            foreach (KeyValuePair<SpawnPool, Dictionary<ushort, int>> previous
                in previousTables)
            {
                // A pool missing or null in the rebuilt tables gets a new table, so its preserved
                // entries still have somewhere to go.
                if (!rebuiltTables.TryGetValue(previous.Key, out Dictionary<ushort, int> target)
                    || target == null)
                {
                    target = new Dictionary<ushort, int>();
                    rebuiltTables[previous.Key] = target;
                }

                foreach (KeyValuePair<ushort, int> previousEntry in previous.Value)
                {
                    if (!registeredItems.TryGetValue(previousEntry.Key, out Item item)
                        || item == null)
                    {
                        continue;
                    }

                    // Items carrying a LootData component are left to whatever the rebuilt tables
                    // hold for them and are never restored from the snapshot.
                    if (item.GetComponent<LootData>() != null)
                        continue;

                    if (!target.ContainsKey(previousEntry.Key))
                    {
                        target[previousEntry.Key] = previousEntry.Value;
                        merged++;
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// Discards previous pools and counters, then creates one pool per classifiable table with
        /// a row for every registered item. Rows have weight 0 where the table lacks the item, and
        /// special sources stay 0 until their baselines are applied at the end.
        /// </summary>
        private bool BuildCatalogFromCurrentTables(
            ItemDatabase itemDatabase,
            Dictionary<ushort, Item> databaseItems)
        {
            Dictionary<SpawnPool, Dictionary<ushort, int>> tables =
                LootData.AllSpawnWeightData;
            if (tables == null || databaseItems.Count == 0)
                return false;

            _pools.Clear();
            TotalItems = 0;
            MissingDatabaseEntries = 0;
            RegisteredItemCount = databaseItems.Count;

            foreach (KeyValuePair<SpawnPool, Dictionary<ushort, int>> tablePair in tables)
            {
                Dictionary<ushort, int> table = tablePair.Value;
                if (table == null)
                    continue;

                // Placeholder names are skipped silently. Any other unclassified pool is warned
                // about once and left out of the catalog.
                if (!TryClassifyPool(tablePair.Key, out LootCategory category))
                {
                    string name = tablePair.Key.ToString();
                    if (!string.IsNullOrWhiteSpace(name)
                        && !string.Equals(name, "None", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, "All", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, "Unused1", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, "Unused2", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_loggedUnmappedSpawnPools.Add(name))
                        {
                            _logger.LogWarning(
                                "[Loot Catalog] Unmapped SpawnPool (not added to Luggage/Environment): "
                                + name);
                        }
                    }
                    continue;
                }

                string sourceId = tablePair.Key.ToString();
                bool ancientLuggage = string.Equals(
                    sourceId,
                    "LuggageAncient",
                    StringComparison.Ordinal);
                bool specialSpawnListSource = IsSpecialSpawnListSource(sourceId);
                // LuggageAncient is view-only. Special sources remain editable but their weights
                // come from SpawnLists rather than this table.
                var pool = new LootPoolCatalog
                {
                    Pool = tablePair.Key,
                    SourceId = sourceId,
                    Category = category,
                    UsesLootDataTable = !ancientLuggage && !specialSpawnListSource,
                    SupportsProfileWeightEditing = !ancientLuggage,
                    ReadOnlyReason = ancientLuggage
                        ? "Устаревшая таблица; оставлена только для просмотра."
                        : string.Empty,
                };

                int nativeTotalWeight = 0;
                int nativeSpawnItemCount = 0;
                foreach (KeyValuePair<ushort, int> entry in table)
                {
                    // Table weights of special sources are ignored here; their totals are replaced
                    // later by the baseline.
                    if (!specialSpawnListSource && entry.Value > 0)
                    {
                        nativeTotalWeight += entry.Value;
                        nativeSpawnItemCount++;
                    }

                    if (!databaseItems.ContainsKey(entry.Key))
                        MissingDatabaseEntries++;
                }

                pool.NativeSpawnItemCount = nativeSpawnItemCount;
                pool.LiveSpawnItemCount = nativeSpawnItemCount;
                pool.NativeTotalWeight = nativeTotalWeight;
                pool.LiveTotalWeight = nativeTotalWeight;

                foreach (KeyValuePair<ushort, Item> itemPair in databaseItems)
                {
                    ushort itemId = itemPair.Key;
                    Item item = itemPair.Value;

                    int weight;
                    if (specialSpawnListSource || !table.TryGetValue(itemId, out weight))
                        weight = 0;

                    string prefabName = item.gameObject != null
                        ? item.gameObject.name
                        : "Item_" + itemId.ToString();

                    string displayName = GetLocalizedDisplayName(item, prefabName);
                    string rawKey = string.Empty;
                    Texture2D icon = null;
                    LootData lootData = item.GetComponent<LootData>();
                    string spawnLocations = lootData != null
                        ? lootData.spawnLocations.ToString()
                        : string.Empty;

                    if (item.UIData != null)
                    {
                        rawKey = item.UIData.itemName ?? string.Empty;
                        icon = GetItemIcon(item);
                    }

                    float percentage = 0f;
                    // For example, weight 25 of total 80 gives 312.5, floored to 312, giving 31.2
                    // percent; items with zero weight get 0.
                    if (nativeTotalWeight > 0 && weight > 0)
                    {
                        percentage =
                            Mathf.FloorToInt((float)weight / nativeTotalWeight * 1000f)
                            / 10f;
                    }

                    pool.Items.Add(new LootCatalogItem
                    {
                        ItemId = itemId,
                        DisplayName = displayName,
                        PrefabName = prefabName,
                        LocalizationKey = rawKey,
                        Icon = icon,
                        VanillaWeight = weight,
                        PercentageOdds = percentage,
                        RuntimeItem = item,
                        HasLootData = lootData != null,
                        LootDataSpawnLocations = spawnLocations,
                    });
                }

                // Heaviest items first; equal weights fall back to display name, ignoring case.
                pool.Items.Sort((a, b) =>
                {
                    int weightCompare = b.VanillaWeight.CompareTo(a.VanillaWeight);
                    if (weightCompare != 0)
                        return weightCompare;

                    return string.Compare(
                        a.DisplayName,
                        b.DisplayName,
                        StringComparison.OrdinalIgnoreCase);
                });

                if (pool.Items.Count > 0)
                {
                    _pools.Add(pool);
                    TotalItems += pool.Items.Count;
                }
            }

            // Pools are ordered by category enum value, then source id ignoring case.
            _pools.Sort((a, b) =>
            {
                int categoryCompare = a.Category.CompareTo(b.Category);
                if (categoryCompare != 0)
                    return categoryCompare;
                return string.Compare(
                    a.SourceId,
                    b.SourceId,
                    StringComparison.OrdinalIgnoreCase);
            });

            // Runs after the pool list is complete, because ApplySpecialSpawnListBaselineToCatalog
            // looks pools up in _pools.
            ApplyKnownSpecialSpawnListBaselinesToCatalog();

            IsReady = true;
            return _pools.Count > 0;
        }

        /// <summary>
        /// Prefers Item.GetName, ignoring any exception it throws, then the raw UIData item name,
        /// then the prefab-based fallback.
        /// </summary>
        private static string GetLocalizedDisplayName(Item item, string fallback)
        {
            try
            {
                string name = item.GetName();
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
            catch { }

            if (item.UIData != null && !string.IsNullOrWhiteSpace(item.UIData.itemName))
                return item.UIData.itemName;

            return fallback;
        }

        /// <summary>
        /// Prefers the icon returned by UIData.GetIcon, ignoring any exception, and otherwise falls
        /// back to the stored UIData.icon.
        /// </summary>
        private static Texture2D GetItemIcon(Item item)
        {
            if (item.UIData == null)
                return null;

            try
            {
                Texture2D dynamicIcon = item.UIData.GetIcon();
                if (dynamicIcon != null)
                    return dynamicIcon;
            }
            catch { }

            return item.UIData.icon;
        }

        private void LogSummary()
        {
            _logger.LogInfo(
                "Loot catalog ready. "
                + "Supported pools=" + _pools.Count
                + ", registered items=" + RegisteredItemCount
                + ", catalog rows=" + TotalItems
                + ", missing database entries=" + MissingDatabaseEntries);

            foreach (LootPoolCatalog pool in _pools)
            {
                // The branches are checked in order, so a fixed-spawn pool is logged as such even
                // if later conditions would also match.
                if (pool.IsFixedSpawnSource)
                {
                    _logger.LogInfo(
                        "[Loot Catalog] " + pool.SourceId
                        + " | Category=" + pool.Category
                        + " | Fixed Item prefabs=" + pool.Items.Count
                        + " | read-only");
                }
                else if (!pool.UsesLootDataTable && pool.SupportsProfileWeightEditing)
                {
                    _logger.LogInfo(
                        "[Loot Catalog] " + pool.SourceId
                        + " | Category=" + pool.Category
                        + " | Native SpawnList entries=" + pool.NativeSpawnItemCount
                        + " | Total registered=" + pool.Items.Count
                        + " | Native weight sum=" + pool.NativeTotalWeight);
                }
                else if (!pool.SupportsProfileWeightEditing)
                {
                    _logger.LogInfo(
                        "[Loot Catalog] " + pool.SourceId
                        + " | Category=" + pool.Category
                        + " | Progression/read-only entries=" + pool.Items.Count
                        + " | Reason=" + pool.ReadOnlyReason);
                }
                else
                {
                    _logger.LogInfo(
                        "[Loot Catalog] " + pool.SourceId
                        + " | Category=" + pool.Category
                        + " | Native LootData entries=" + pool.NativeSpawnItemCount
                        + " | Total registered=" + pool.Items.Count
                        + " | Native weight sum=" + pool.NativeTotalWeight);
                }
            }
        }

        /// <summary>
        /// Returns true only for Luggage-prefixed names, RespawnCoffin and the listed environment
        /// sources. Every false result still sets Environment, which callers ignore.
        /// </summary>
        private static bool TryClassifyPool(SpawnPool pool, out LootCategory category)
        {
            string name = pool.ToString();
            // A comma appears when Enum.ToString formats a value that combines several flags, so
            // such combined values are never classified.
            if (string.IsNullOrWhiteSpace(name)
                || name.IndexOf(',') >= 0
                || string.Equals(name, "None", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Unused1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Unused2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "All", StringComparison.OrdinalIgnoreCase))
            {
                category = LootCategory.Environment;
                return false;
            }

            // The prefix test ignores case, so LuggageAncient and any other Luggage variant land
            // in the Luggage category.
            if (name.StartsWith("Luggage", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "RespawnCoffin", StringComparison.OrdinalIgnoreCase))
            {
                category = LootCategory.Luggage;
                return true;
            }

            switch (name)
            {
                case "MushroomCluster":
                case "BerryBushBeach":
                case "BerryBushJungle":
                case "SpikyVine":
                case "CoconutTree":
                case "WillowTreeJungle":
                case "JungleVine":
                case "WinterberryTree":
                case "Nest":
                case "NestEgg":
                case "Cactus":
                case "Redwood":
                case "Campfire":
                    category = LootCategory.Environment;
                    return true;

                default:
                    category = LootCategory.Environment;
                    return false;
            }
        }

        /// <summary>
        /// Equality needs both hashes and the item count to match. Its hash code folds all three
        /// into an int for HashSet lookups.
        /// </summary>
        private struct SpecialSpawnListSignature : IEquatable<SpecialSpawnListSignature>
        {
            public ulong HashA;
            public ulong HashB;
            public int ItemCount;

            public bool Equals(SpecialSpawnListSignature other)
            {
                return HashA == other.HashA
                    && HashB == other.HashB
                    && ItemCount == other.ItemCount;
            }

            public override bool Equals(object obj)
            {
                return obj is SpecialSpawnListSignature other && Equals(other);
            }

            public override int GetHashCode()
            {
                return unchecked((int)(
                    HashA.GetHashCode() * 397 ^ HashB.GetHashCode() ^ ItemCount));
            }
        }
    }
}
