/*
 * Tests the pool selection context: Enter hands back a state that Exit later takes, and nested
 * entries act like a stack. IsExplicitlySelected answers from a cache built from the active
 * profile. Edits made through the profile manager clear that cache, while direct writes to profile
 * fields show up only after ClearCache.
 */
using MivaRo.WorldSpawnManager;
using MivaRo.WorldSpawnManager.Configuration;

namespace WorldSpawnManager.Tests;

public class SelectionContextTests : PluginWorldTest
{
    [Fact]
    public void NestedEnterAndExitRestoreTheOuterPool()
    {
        var outer = LootDataSpawnSelectionContext.Enter(SpawnPool.LuggageBeach);
        var inner = LootDataSpawnSelectionContext.Enter(SpawnPool.Nest);
        // The inner pool hides the outer one while both are entered.
        Assert.True(LootDataSpawnSelectionContext.TryGetCurrentPool(out SpawnPool pool));
        Assert.Equal(SpawnPool.Nest, pool);

        // Exiting with the inner state brings back the outer pool, not an empty context.
        LootDataSpawnSelectionContext.Exit(inner);
        Assert.True(LootDataSpawnSelectionContext.TryGetCurrentPool(out pool));
        Assert.Equal(SpawnPool.LuggageBeach, pool);
        LootDataSpawnSelectionContext.Exit(outer);
        Assert.False(LootDataSpawnSelectionContext.TryGetCurrentPool(out _));
        // With no pool entered, no item counts as explicitly selected.
        Assert.False(LootDataSpawnSelectionContext.IsExplicitlySelected(4));
    }

    [Fact]
    public void ExplicitSelectionFollowsTheProfileUntilTheCacheIsCleared()
    {
        Plugin.Profiles.CreateProfile("Mine", true);
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "CoconutTree", "4", true, 50, 10);
        var state = LootDataSpawnSelectionContext.Enter(SpawnPool.CoconutTree);
        try
        {
            // Item "4" was enabled for CoconutTree in the new profile; item "5" was never set, so
            // it is not selected.
            Assert.True(LootDataSpawnSelectionContext.IsExplicitlySelected(4));
            Assert.False(LootDataSpawnSelectionContext.IsExplicitlySelected(5));

            // An edit through the manager clears the cache (LootNetworkSync listens).
            Plugin.Profiles.SetItemSettings(LootCategory.Environment, "CoconutTree", "4", false, 0, 10);
            Assert.False(LootDataSpawnSelectionContext.IsExplicitlySelected(4));

            // A change behind the manager's back is only seen after ClearCache.
            Plugin.Profiles.ActiveProfile.sources[0].items[0].enabled = true;
            Plugin.Profiles.ActiveProfile.sources[0].items[0].weight = 30;
            Assert.False(LootDataSpawnSelectionContext.IsExplicitlySelected(4));
            LootDataSpawnSelectionContext.ClearCache();
            Assert.True(LootDataSpawnSelectionContext.IsExplicitlySelected(4));
        }
        finally
        {
            // Exiting in finally means a failed assertion cannot leave CoconutTree entered for
            // later code.
            LootDataSpawnSelectionContext.Exit(state);
        }
    }
}
