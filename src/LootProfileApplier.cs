/*
 * Keeps a copy of the game's loot weight tables (LootData.AllSpawnWeightData) and writes profile
 * settings onto the live tables. It records every item it touches, so each item can later be put
 * back to its saved weight. Initialize captures that copy and, in local mode, subscribes to the
 * profile manager's events. SetLocalAuthority switches between this machine's profile and a host
 * session profile. ApplyActiveProfile and ApplySessionProfile first restore the tracked items,
 * then write the overrides and recompute each pool's live entry count and weight sum. The
 * _applying flag blocks nested writes, so a profile event raised during an apply is ignored.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MivaRo.WorldSpawnManager.Configuration;

namespace MivaRo.WorldSpawnManager;

/// <summary>
/// Saves PEAK's native item weights once and then overlays the saved profile on spawn-capable items.
/// This lets disabled items receive their original weights when a profile is re-enabled.
/// </summary>
internal sealed class LootProfileApplier : IDisposable
{
    /// <summary>
    /// Upper bound of an item weight, used by ClampWeight and wherever else a weight is clamped.
    /// Profile weights above it are cut to 10000, and negative weights become 0.
    /// </summary>
    internal const int MaximumWeight = 10000;

    private readonly LootProfileManager _profiles;
    private readonly LootDataCatalog _catalog;
    private readonly ManualLogSource _logger;
    /// <summary>
    /// Set only after a baseline capture succeeds. Every apply and restore path checks it first.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Re-entry guard that is held for the length of each write to the live tables. Most entry
    /// points return early while it is set.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Once set by Dispose, every public method returns early or returns false.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The host profile last received in remote mode. RefreshBaselineFromCurrentTables reapplies it
    /// after a recapture, and ClearSessionProfile and SetLocalAuthority drop it.
    /// </summary>
    private LootProfileData _sessionProfile;

    /// <summary>
    /// Per-pool copies of the weights as read by CaptureBaselineFromCurrentTables. When tracked
    /// items are restored, they get these values back, and an item missing from its pool's copy is
    /// removed from the live table.
    /// </summary>
    private readonly Dictionary<SpawnPool, Dictionary<ushort, int>> _baselineWeights = new();

    // Items changed by the currently active profile. This is separate from the vanilla baseline,
    // so auto-saved UI changes are applied immediately without losing unaffected native table entries.
    private readonly Dictionary<SpawnPool, HashSet<ushort>> _profileTouchedItems = new();
    /// <summary>
    /// Pools already logged by ApplySourceImmediately. The set is never cleared, so its
    /// verification line appears once per pool for the life of the applier.
    /// </summary>
    private readonly HashSet<SpawnPool> _loggedImmediateSpawnPools = new();
    /// <summary>
    /// True while this machine's profile drives the tables and false while a host session profile
    /// does. Before Initialize it only holds the requested mode.
    /// </summary>
    private bool _usesLocalProfile = true;

    public LootProfileApplier(
        LootProfileManager profiles,
        LootDataCatalog catalog,
        ManualLogSource logger)
    {
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Captures PEAK defaults once and applies the active profile. Safe to call more than once.
    /// </summary>
    public bool Initialize(bool useLocalProfile = true)
    {
        if (_disposed)
        {
            return false;
        }

        // Repeated calls return true without recapturing. Recapturing happens only in
        // RefreshBaselineFromCurrentTables.
        if (_initialized)
        {
            return true;
        }

        if (!_catalog.IsReady)
        {
            _logger.LogWarning(
                "Loot profile was not applied because the loot catalog is not ready.");
            return false;
        }

        // A failed capture leaves _initialized false, so a later call can retry once the tables
        // exist.
        if (!CaptureBaselineFromCurrentTables())
        {
            return false;
        }

        // The argument overrides any mode that SetLocalAuthority stored before initialization.
        _usesLocalProfile = useLocalProfile;
        _initialized = true;

        // In remote mode no events are subscribed and nothing is written until ApplySessionProfile
        // is called.
        if (_usesLocalProfile)
        {
            _profiles.ActiveProfileChanged += ApplyActiveProfile;
            _profiles.ItemSettingsChanged += ApplySingleItemSetting;
            ApplyActiveProfile();
        }

        _logger.LogInfo(
            "Loot profile applier initialized. Baseline pools=" +
            _baselineWeights.Count +
            ", localProfileAuthority=" + _usesLocalProfile +
            ", localProfile='" + _profiles.ActiveProfile.name + "'.");

        return true;
    }

    /// <summary>
    /// Lets a host session replace the local loot profile, then restores local authority when a lobby ends.
    /// </summary>
    public void SetLocalAuthority(bool isAuthority)
    {
        if (_disposed)
        {
            return;
        }

        // Before initialization only the flag is stored, and Initialize then replaces it with its
        // own argument.
        if (!_initialized)
        {
            _usesLocalProfile = isAuthority;
            return;
        }

        if (_usesLocalProfile == isAuthority)
        {
            return;
        }

        // Tracked overrides from the outgoing mode go back to baseline first, so one profile's
        // values do not carry into the other mode.
        RestoreAppliedOverridesBeforeTableRebuild();

        // Unsubscribing before resubscribing leaves exactly one handler of each kind registered
        // after switching back to local mode.
        _profiles.ActiveProfileChanged -= ApplyActiveProfile;
        _profiles.ItemSettingsChanged -= ApplySingleItemSetting;
        // The old host profile is dropped. In remote mode the tables then stay at baseline until
        // ApplySessionProfile delivers a new one.
        _sessionProfile = null;
        _usesLocalProfile = isAuthority;

        if (_usesLocalProfile)
        {
            _profiles.ActiveProfileChanged += ApplyActiveProfile;
            _profiles.ItemSettingsChanged += ApplySingleItemSetting;
            ApplyActiveProfile();
        }

        _logger.LogInfo(
            "Loot runtime authority changed. Applying " +
            (_usesLocalProfile
                ? "this machine's active profile."
                : "host session profile when received."));
    }

    /// <summary>
    /// Replaces the host profile: it reverts everything the previous one touched, then writes the
    /// new one. Nothing happens in local mode, before initialization, after disposal or for null.
    /// </summary>
    public void ApplySessionProfile(LootProfileData profile)
    {
        if (!_initialized || _disposed || _usesLocalProfile || profile == null)
        {
            return;
        }

        _sessionProfile = profile;
        RestoreTrackedRuntimeItems();
        ApplySessionProfileInternal(profile);
    }

    /// <summary>
    /// Puts every item the host profile touched back to its baseline weight and forgets the
    /// profile. Nothing happens if no host profile is held.
    /// </summary>
    public void ClearSessionProfile()
    {
        if (!_initialized || _disposed || _usesLocalProfile || _sessionProfile == null)
        {
            return;
        }

        RestoreTrackedRuntimeItems();
        _sessionProfile = null;
    }

    /// <summary>
    /// Applies one host change to a single item without a full reapply, adjusting the pool's
    /// counters by the difference. With hasOverride false the item returns to its baseline weight.
    /// Otherwise it gets the clamped weight when enabled and is removed when disabled. Item IDs
    /// that do not parse as ushort, unknown pools and pools without a loot table are ignored.
    /// </summary>
    public void ApplySessionItemSetting(
        LootCategory category,
        string sourceId,
        string itemId,
        bool hasOverride,
        bool enabled,
        int weight)
    {
        if (!_initialized || _disposed || _usesLocalProfile || _sessionProfile == null)
        {
            return;
        }

        if (!ushort.TryParse(itemId, out var parsedItemId))
        {
            return;
        }

        // Linear search in which the first catalog pool matching both category and source ID
        // (ordinal comparison) wins.
        LootPoolCatalog pool = null;
        for (var index = 0; index < _catalog.Pools.Count; index++)
        {
            var candidate = _catalog.Pools[index];
            if (candidate.Category == category &&
                string.Equals(candidate.SourceId, sourceId, StringComparison.Ordinal))
            {
                pool = candidate;
                break;
            }
        }

        if (pool == null || !pool.UsesLootDataTable)
        {
            return;
        }

        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null ||
            !allWeights.TryGetValue(pool.Pool, out var livePool) ||
            livePool == null ||
            !_baselineWeights.TryGetValue(pool.Pool, out var basePool))
        {
            return;
        }

        _applying = true;
        try
        {
            try
            {
                // TryGetValue leaves previousWeight at 0 when the item is absent, so a missing
                // entry counts as having had no weight.
                var hadPositiveWeight =
                    livePool.TryGetValue(parsedItemId, out var previousWeight) &&
                    previousWeight > 0;
                // A stored negative weight is treated as 0 when the sum is adjusted below.
                if (previousWeight < 0)
                {
                    previousWeight = 0;
                }

                if (!basePool.TryGetValue(parsedItemId, out var nativeWeight) || nativeWeight < 0)
                {
                    nativeWeight = 0;
                }

                // A missing or negative baseline weight gives 0, so clearing the override of an
                // item absent from the baseline removes it from the table.
                var effectiveWeight = nativeWeight;
                if (hasOverride)
                {
                    effectiveWeight = enabled
                        ? ClampWeight(weight)
                        : 0;
                }

                // The item is tracked even when it is removed, so a later restore puts back its
                // baseline value.
                TrackProfileTouchedItem(pool.Pool, parsedItemId);
                if (effectiveWeight > 0)
                {
                    livePool[parsedItemId] = effectiveWeight;
                }
                else
                {
                    livePool.Remove(parsedItemId);
                }

                var hasPositiveWeight = effectiveWeight > 0;
                // Example: live sum 30 with the item at 10. Disabling it removes the entry, lowers
                // the count by one and makes the sum 30 - 10 + 0 = 20.
                if (hadPositiveWeight != hasPositiveWeight)
                {
                    pool.LiveSpawnItemCount += hasPositiveWeight ? 1 : -1;
                }

                // Both counters are kept at zero or above, even if they started out of step with
                // the table.
                pool.LiveSpawnItemCount = Math.Max(0, pool.LiveSpawnItemCount);
                pool.LiveTotalWeight = Math.Max(
                    0,
                    pool.LiveTotalWeight - (hadPositiveWeight ? previousWeight : 0) + effectiveWeight);
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    "Could not apply host item delta. Source=" +
                    sourceId + ", ItemID=" + itemId + ": " + exception);
            }
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Writes every listed item of each matching source onto the live tables. An enabled item gets
    /// its clamped profile weight and a disabled one is removed, with no baseline lookup. Items not
    /// listed in the profile keep their current values.
    /// </summary>
    private void ApplySessionProfileInternal(LootProfileData profile)
    {
        // Returns without writing if another write holds _applying or if the profile has no
        // sources.
        if (_usesLocalProfile || _applying || profile.sources == null)
        {
            return;
        }

        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null)
        {
            return;
        }

        _applying = true;
        try
        {
            // The host overrides the known item IDs carried by this session profile. Other native
            // entries in the same pool are intentionally left untouched.
            var overrideCount = 0;

            foreach (var pool in _catalog.Pools)
            {
                if (!pool.UsesLootDataTable)
                {
                    continue;
                }

                // A source matches on the category enum's name and the source ID, both compared
                // ordinally, and the first match in the list wins.
                var sessionSource = profile.sources.Find(candidate =>
                    candidate != null &&
                    string.Equals(candidate.category, pool.Category.ToString(), StringComparison.Ordinal) &&
                    string.Equals(candidate.sourceId, pool.SourceId, StringComparison.Ordinal));
                if (sessionSource?.items == null || sessionSource.items.Count == 0)
                {
                    continue;
                }

                if (!allWeights.TryGetValue(pool.Pool, out var livePool) || livePool == null)
                {
                    continue;
                }

                for (var index = 0; index < sessionSource.items.Count; index++)
                {
                    var itemProfile = sessionSource.items[index];
                    if (itemProfile == null || !ushort.TryParse(itemProfile.itemId, out var itemId))
                    {
                        continue;
                    }

                    // Tracking happens before the write, so ClearSessionProfile or the next host
                    // profile can revert the item.
                    TrackProfileTouchedItem(pool.Pool, itemId);

                    var overrideWeight = itemProfile.enabled
                        ? ClampWeight(itemProfile.weight)
                        : 0;
                    if (overrideWeight > 0)
                    {
                        livePool[itemId] = overrideWeight;
                    }
                    else
                    {
                        livePool.Remove(itemId);
                    }

                    overrideCount++;
                }

                // The statistics are recomputed from the whole table rather than adjusted per
                // item.
                UpdatePoolStatistics(pool, livePool);
            }

            _logger.LogInfo(
                "Applied host session profile '" +
                profile.name + "' to local runtime tables. Overrides=" + overrideCount +
                ". Local profile files were not changed.");
        }
        catch (Exception exception)
        {
            _logger.LogError(
                "Could not apply host session profile: " + exception);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Performs the same restore as RestoreAppliedOverridesBeforeTableRebuild, but without its
    /// initialization and _applying checks. The session-profile methods use it after making their
    /// own checks.
    /// </summary>
    private void RestoreTrackedRuntimeItems()
    {
        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null)
        {
            return;
        }

        _applying = true;
        try
        {
            RestoreTrackedItems(allWeights);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Restores native item values only for entries that PEAK is about to rebuild from LootData.
    /// </summary>
    public void RestoreAppliedOverridesBeforeTableRebuild()
    {
        // Returns without restoring when uninitialized, disposed, or while another write holds
        // _applying.
        if (!(_initialized && !_disposed) || _applying)
        {
            return;
        }

        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null)
        {
            return;
        }

        _applying = true;
        try
        {
            RestoreTrackedItems(allWeights);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Recaptures the baseline from the current tables and then reapplies whichever profile the
    /// current mode uses. When not yet initialized, it falls back to Initialize in local mode.
    /// </summary>
    public bool RefreshBaselineFromCurrentTables()
    {
        if (_disposed)
        {
            return false;
        }

        if (!_initialized)
        {
            return Initialize(true);
        }

        // New daily data may change the vanilla weights. Recapture it first, then overlay the profile.
        if (!CaptureBaselineFromCurrentTables())
        {
            return false;
        }

        // The new baseline was read from the current tables, so the touched set is cleared rather
        // than restored. The apply that follows starts tracking again.
        _profileTouchedItems.Clear();
        if (_usesLocalProfile)
        {
            ApplyActiveProfile();
        }
        else if (_sessionProfile != null)
        {
            ApplySessionProfileInternal(_sessionProfile);
        }

        return true;
    }

    /// <summary>
    /// Full local reapply. It first reverts every tracked item to baseline. Then, for each catalog
    /// item, it asks the profile manager for a setting, passing the baseline weight, and writes or
    /// removes the live entry. It also counts the positive entries whose runtime item fails
    /// IsValidToSpawn and logs that count.
    /// </summary>
    public void ApplyActiveProfile()
    {
        if (!_initialized || _disposed || _applying || !_usesLocalProfile)
        {
            return;
        }

        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null)
        {
            _logger.LogWarning(
                "Could not apply loot profile: LootData.AllSpawnWeightData is null.");
            return;
        }

        _applying = true;

        var overrideCount = 0;
        var poolCount = 0;
        var invalidPositiveCount = 0;

        try
        {
            // Restoring first means items dropped from the newly selected profile go back to
            // baseline instead of keeping the previous profile's weights.
            RestoreTrackedItems(allWeights);

            foreach (var pool in _catalog.Pools)
            {
                if (!pool.UsesLootDataTable)
                {
                    continue;
                }

                if (!_baselineWeights.TryGetValue(pool.Pool, out var basePool))
                {
                    continue;
                }

                if (!allWeights.TryGetValue(pool.Pool, out var livePool) || livePool == null)
                {
                    continue;
                }

                // A pool can exist in the catalog while PEAK's active data source has not populated it yet.
                poolCount++;

                var poolOverrideCount = 0;
                foreach (var itemValue in pool.Items)
                {
                    // An item missing from the baseline gives originalWeight 0.
                    basePool.TryGetValue(itemValue.ItemId, out var originalWeight);

                    // A false return means the item has no override, so its live entry keeps the
                    // baseline value just restored and it is not tracked.
                    if (!_profiles.TryGetItemSettings(
                        pool.Category,
                        pool.SourceId,
                        itemValue.ItemId.ToString(),
                        originalWeight,
                        out var customEnabled,
                        out var customWeight))
                    {
                        continue;
                    }

                    customWeight = ClampWeight(customWeight);
                    TrackProfileTouchedItem(pool.Pool, itemValue.ItemId);
                    // An enabled item whose clamped weight is 0 is removed, the same as a disabled
                    // one.
                    if (customEnabled && customWeight > 0)
                    {
                        livePool[itemValue.ItemId] = customWeight;
                    }
                    else
                    {
                        livePool.Remove(itemValue.ItemId);
                    }

                    overrideCount++;
                    poolOverrideCount++;
                }

                UpdatePoolStatistics(pool, livePool);
                // Extra per-pool diagnostics are written only for the two berry-bush sources named
                // here.
                if (string.Equals(pool.SourceId, "BerryBushBeach", StringComparison.Ordinal) ||
                    string.Equals(pool.SourceId, "BerryBushJungle", StringComparison.Ordinal))
                {
                    _logger.LogInfo(
                        "[BerryBush Loot Check] " + pool.SourceId +
                        " | profile=" + _profiles.ActiveProfile.name +
                        " | live entries=" + pool.LiveSpawnItemCount +
                        " | live weight sum=" + pool.LiveTotalWeight +
                        " | profile overrides=" + poolOverrideCount +
                        ".");
                }

                // PEAK also applies Game.Item.IsValidToSpawn(), so this diagnostic counts entries that would
                // still fail that game-side check after the disabled/custom-weight re-pool applies.
                foreach (var itemValue in pool.Items)
                {
                    // Only entries left with a positive weight are checked for spawn validity.
                    if (!livePool.TryGetValue(itemValue.ItemId, out var finalWeight) || finalWeight <= 0)
                    {
                        continue;
                    }

                    // A null runtime item also counts as invalid. An exception from the check is
                    // logged at debug level and does not stop the loop.
                    try
                    {
                        if (itemValue.RuntimeItem == null || !itemValue.RuntimeItem.IsValidToSpawn())
                        {
                            invalidPositiveCount++;
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.LogDebug(
                            "Could not check PEAK spawn validity for item " +
                            itemValue.ItemId + ": " + exception.Message);
                    }
                }
            }

            _logger.LogInfo(
                "Applied loot profile '" +
                _profiles.ActiveProfile.name +
                "': pools=" + poolCount +
                ", item overrides=" + overrideCount +
                ", positive table entries rejected by Item.IsValidToSpawn=" + invalidPositiveCount + ".");
        }
        catch (Exception exception)
        {
            _logger.LogError(
                "Failed to apply active loot profile: " + exception);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Synchronizes one source immediately before PEAK spawns it. Some game paths sample a
    /// mirrored pool while building a time-of-day schedule, so applying only at world start can
    /// leave that sampled list at the default weights.
    /// </summary>
    public bool ApplySourceImmediately(SpawnPool spawnPool)
    {
        // Returns false outside local mode, before initialization, after disposal, or while
        // another write is running.
        if (!_initialized || _disposed || _applying || !_usesLocalProfile)
        {
            return false;
        }

        var profile = _profiles.ActiveProfile;
        // A profile whose ID is "default" is skipped, and the live table is left as it is.
        if (profile == null || string.Equals(profile.profileId, "default", StringComparison.Ordinal))
        {
            return false;
        }

        var pool = _catalog.GetPool(spawnPool);
        if (pool == null || !pool.UsesLootDataTable)
        {
            return false;
        }

        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null || !allWeights.TryGetValue(spawnPool, out var liveTable) || liveTable == null)
        {
            return false;
        }

        // Returning true here means the pool exists but the profile holds nothing for it.
        if (profile.sources == null)
        {
            return true;
        }

        var source = profile.sources.Find(candidate =>
            candidate != null &&
            string.Equals(candidate.category, pool.Category.ToString(), StringComparison.Ordinal) &&
            string.Equals(candidate.sourceId, pool.SourceId, StringComparison.Ordinal));
        if (source?.items == null || source.items.Count == 0)
        {
            return true;
        }

        // Unlike ApplyActiveProfile, nothing is restored first. Items are only overwritten and
        // tracked, so a later restore can revert them.
        _applying = true;
        var appliedItems = 0;
        try
        {
            for (var index = 0; index < source.items.Count; index++)
            {
                var item = source.items[index];
                if (item == null || string.IsNullOrWhiteSpace(item.itemId) ||
                    !ushort.TryParse(item.itemId, out var itemId))
                {
                    continue;
                }

                // Disabled items are removed from the live table; enabled ones get their clamped profile weight.
                var adjustedWeight = item.enabled ? ClampWeight(item.weight) : 0;
                TrackProfileTouchedItem(spawnPool, itemId);
                if (adjustedWeight > 0)
                {
                    liveTable[itemId] = adjustedWeight;
                }
                else
                {
                    liveTable.Remove(itemId);
                }

                appliedItems++;
            }

            // Statistics are recomputed only when at least one item was written.
            if (appliedItems > 0)
            {
                UpdatePoolStatistics(pool, liveTable);
                // HashSet.Add returns false for a pool already present, which limits the log line
                // to one per pool.
                if (_loggedImmediateSpawnPools.Add(spawnPool))
                {
                    _logger.LogInfo(
                        "[BerryBush Loot Verified] " + pool.SourceId +
                        " | profile=" + profile.name +
                        " | applied source overrides=" + appliedItems +
                        " | live entries=" + pool.LiveSpawnItemCount +
                        " | live weight sum=" + pool.LiveTotalWeight +
                        ".");
                }
            }

            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                "Could not reapply source before spawn. Pool=" +
                pool.SourceId + ": " + exception);
            return false;
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Handler for ItemSettingsChanged. It recomputes one item's live weight from the profile and
    /// adjusts the pool's counters by the difference, without touching other items.
    /// </summary>
    private void ApplySingleItemSetting(
        LootCategory category,
        string sourceId,
        string itemId)
    {
        if (!_initialized || _disposed || _applying || !_usesLocalProfile || !ushort.TryParse(itemId, out var parsedItemId))
        {
            return;
        }

        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null)
        {
            return;
        }

        LootPoolCatalog pool = null;
        for (var index = 0; index < _catalog.Pools.Count; index++)
        {
            var candidate = _catalog.Pools[index];
            if (candidate.Category == category &&
                string.Equals(candidate.SourceId, sourceId, StringComparison.Ordinal))
            {
                pool = candidate;
                break;
            }
        }

        if (pool == null || !pool.UsesLootDataTable)
        {
            return;
        }

        if (!allWeights.TryGetValue(pool.Pool, out var livePool) || livePool == null)
        {
            return;
        }

        if (!_baselineWeights.TryGetValue(pool.Pool, out var basePool))
        {
            return;
        }

        if (!basePool.TryGetValue(parsedItemId, out var originalWeight))
        {
            originalWeight = 0;
        }

        // The baseline weight is passed so the profile manager can report settings relative to it.
        var effectiveEnabled = _profiles.TryGetItemSettings(
            category,
            sourceId,
            itemId,
            originalWeight,
            out var customEnabled,
            out var customWeight);

        // With no setting from the profile, the item falls back to baseline: it is enabled when
        // its baseline weight is positive, at that weight.
        if (!effectiveEnabled)
        {
            customEnabled = originalWeight > 0;
            customWeight = originalWeight;
        }

        _applying = true;
        try
        {
            var hadPositiveWeight = livePool.TryGetValue(parsedItemId, out var previousWeight) && previousWeight > 0;
            if (previousWeight < 0)
            {
                previousWeight = 0;
            }

            TrackProfileTouchedItem(pool.Pool, parsedItemId);
            // The clamp also applies to the baseline fallback, so a baseline above 10000 is
            // written back as 10000.
            customWeight = ClampWeight(customWeight);
            var desiredWeight = customEnabled
                ? customWeight
                : 0;

            if (desiredWeight > 0)
            {
                livePool[parsedItemId] = desiredWeight;
            }
            else
            {
                livePool.Remove(parsedItemId);
            }

            var hasPositiveWeight = desiredWeight > 0;
            if (hadPositiveWeight != hasPositiveWeight)
            {
                pool.LiveSpawnItemCount += hasPositiveWeight ? 1 : -1;
            }

            // Example: sum 50 with the item at 20 and a new weight of 35 gives 50 - 20 + 35 = 65.
            // The entry count is unchanged because the item was positive and stays positive.
            pool.LiveTotalWeight = Math.Max(
                0,
                pool.LiveTotalWeight -
                (hadPositiveWeight ? previousWeight : 0) +
                desiredWeight);

            if (string.Equals(pool.SourceId, "BerryBushBeach", StringComparison.Ordinal) ||
                string.Equals(pool.SourceId, "BerryBushJungle", StringComparison.Ordinal))
            {
                _logger.LogInfo(
                    "[BerryBush Loot Edit] " + pool.SourceId +
                    " | ItemID=" + parsedItemId +
                    " | enabled=" + customEnabled +
                    " | weight=" + desiredWeight +
                    " | live entries=" + pool.LiveSpawnItemCount +
                    " | live weight sum=" + pool.LiveTotalWeight + ".");
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(
                "Could not apply item override. Pool=" +
                sourceId +
                ", ItemID=" +
                itemId +
                ": " +
                exception);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Counts the entries whose weight is above zero and sums those weights. Zero or negative
    /// entries are left out of both.
    /// </summary>
    private static void UpdatePoolStatistics(
        LootPoolCatalog pool,
        IDictionary<ushort, int> livePool)
    {
        var liveEntryCount = 0;
        var liveTotalWeight = 0;
        foreach (var entry in livePool)
        {
            if (entry.Value <= 0)
            {
                continue;
            }

            liveEntryCount++;
            liveTotalWeight += entry.Value;
        }

        pool.LiveSpawnItemCount = liveEntryCount;
        pool.LiveTotalWeight = liveTotalWeight;
    }

    /// <summary>
    /// Copies every readable table-backed pool into a new dictionary. The stored baseline is
    /// replaced only if at least one pool was read. After replacement, pools that could not be read
    /// this time have no baseline, and ApplyActiveProfile skips them.
    /// </summary>
    private bool CaptureBaselineFromCurrentTables()
    {
        var allWeights = LootData.AllSpawnWeightData;
        if (allWeights == null)
        {
            _logger.LogError(
                "Could not capture loot baseline: LootData.AllSpawnWeightData is null.");
            return false;
        }

        // Capture into a temporary dictionary first.
        // If no catalog pool can be read, preserve the previous baseline instead
        // of leaving the applier in a partially initialized state.
        var capturedBaseWeights = new Dictionary<SpawnPool, Dictionary<ushort, int>>();

        foreach (var pool in _catalog.Pools)
        {
            if (!pool.UsesLootDataTable)
            {
                continue;
            }

            if (!allWeights.TryGetValue(
                pool.Pool,
                out var sourcePool) ||
                sourcePool == null)
            {
                // Some packaged items can be present in the catalog before
                // PEAK has populated the matching loot table.
                continue;
            }

            // The copy is a separate dictionary, so later writes to the live table do not change
            // the baseline.
            capturedBaseWeights[pool.Pool] =
                new Dictionary<ushort, int>(sourcePool);
        }

        if (capturedBaseWeights.Count == 0)
        {
            _logger.LogError(
                "Could not capture loot baseline: " +
                "no supported catalog pools were found.");
            return false;
        }

        _baselineWeights.Clear();
        foreach (var pair in capturedBaseWeights)
        {
            _baselineWeights[pair.Key] = pair.Value;
        }

        return true;
    }

    /// <summary>
    /// For each tracked pool found in the live tables, sets each tracked item back to its baseline
    /// weight or removes it when the baseline lacks it, then recomputes the pool's statistics.
    /// Pools missing from the live tables are skipped, yet the whole tracked set is cleared at the
    /// end.
    /// </summary>
    private void RestoreTrackedItems(Dictionary<SpawnPool, Dictionary<ushort, int>> liveTables)
    {
        // Restore every item changed since the last restore before applying the selected profile.
        foreach (var trackedPool in _profileTouchedItems)
        {
            if (!liveTables.TryGetValue(trackedPool.Key, out var livePool) || livePool == null)
            {
                continue;
            }

            var hasBaseline = _baselineWeights.TryGetValue(trackedPool.Key, out var basePool);
            foreach (var itemId in trackedPool.Value)
            {
                if (hasBaseline && basePool.TryGetValue(itemId, out var baseWeight))
                {
                    livePool[itemId] = baseWeight;
                }
                else
                {
                    livePool.Remove(itemId);
                }
            }

            var pool = _catalog.GetPool(trackedPool.Key);
            if (pool != null)
            {
                UpdatePoolStatistics(pool, livePool);
            }
        }

        _profileTouchedItems.Clear();
    }

    /// <summary>
    /// Records one item ID per pool, creating the pool's set on first use. The set ignores
    /// duplicate IDs.
    /// </summary>
    private void TrackProfileTouchedItem(SpawnPool pool, ushort itemId)
    {
        if (!_profileTouchedItems.TryGetValue(pool, out var itemIds))
        {
            itemIds = new HashSet<ushort>();
            _profileTouchedItems.Add(pool, itemIds);
        }

        itemIds.Add(itemId);
    }

    /// <summary>
    /// Example: -5 becomes 0, 25000 becomes 10000 and 300 stays 300.
    /// </summary>
    private static int ClampWeight(int weight)
    {
        return Math.Max(
            0,
            Math.Min(
                MaximumWeight,
                weight));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The restore runs before the flags change, because
        // RestoreAppliedOverridesBeforeTableRebuild returns early once the applier is disposed or
        // uninitialized.
        if (_initialized)
        {
            _profiles.ActiveProfileChanged -= ApplyActiveProfile;
            _profiles.ItemSettingsChanged -= ApplySingleItemSetting;
            RestoreAppliedOverridesBeforeTableRebuild();
        }

        _initialized = false;
        _disposed = true;
    }
}
