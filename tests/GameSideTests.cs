/*
 * Exercises the loot profile against the example world's spawners. Each test edits the active
 * profile through Plugin.Profiles, then reads either the game's live weight tables in LootData or
 * the item names that ExampleWorld.Spawn returns. Creating a profile with true as its second
 * argument makes it active before any settings are written. The tests cover the catalog's
 * grouping, the applier's behaviour across profile switches and disposal, and rolls from
 * suitcases, environment spawners, nest bushes, vines and PeakUnlimited's extra campfire food.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MivaRo.WorldSpawnManager;
using MivaRo.WorldSpawnManager.Configuration;
using Photon.Pun;
using UnityEngine;
using WorldSpawnManager.Example;

namespace WorldSpawnManager.Tests;

public class GameSideTests : PluginWorldTest
{
    /// <summary>
    /// Single throws unless exactly one spawner in the example world has this name, so a renamed or
    /// duplicated spawner fails here rather than spawning from the wrong one.
    /// </summary>
    private static Spawner SpawnerNamed(string name) => ExampleWorld.Spawners.Single(s => s.name == name);
    /// <summary>
    /// Reads the weight the game will actually roll with. An item missing from the pool's
    /// dictionary reads as 0, so a disabled item looks the same whether it was removed or zeroed.
    /// </summary>
    private static int LiveWeight(SpawnPool pool, ushort item) =>
        LootData.AllSpawnWeightData[pool].TryGetValue(item, out int weight) ? weight : 0;

    /// <summary>
    /// Spawns from the same spawner repeatedly and concatenates every item name, so the count is
    /// spawns times items per spawn: 100 suitcase spawns give 300 names below.
    /// </summary>
    private static List<string> Roll(Spawner spawner, int times)
    {
        var names = new List<string>();
        for (int i = 0; i < times; i++) names.AddRange(ExampleWorld.Spawn(spawner));
        return names;
    }

    [Fact]
    public void TheCatalogSortsSourcesIntoCategoriesWithTheirBaseWeights()
    {
        // LuggageBeach holds Granola Bar (id 3, 40), Bandages (id 1, 30) and Rope Spool (id 2,
        // 20), which gives the native total 40 + 30 + 20 = 90.
        LootPoolCatalog luggage = Plugin.LootCatalog.GetPools(LootCategory.Luggage).Single(p => p.SourceId == "LuggageBeach");
        Assert.Equal(90, luggage.NativeTotalWeight);
        Assert.Equal(30, luggage.Items.Single(i => i.ItemId == 1).VanillaWeight);
        Assert.Equal("Bandages", luggage.Items.Single(i => i.ItemId == 1).DisplayName);
        // A source is listed in one category only: the coconut tree appears under Environment and
        // the beach luggage does not.
        Assert.Contains(Plugin.LootCatalog.GetPools(LootCategory.Environment), p => p.SourceId == "CoconutTree");
        Assert.DoesNotContain(Plugin.LootCatalog.GetPools(LootCategory.Environment), p => p.SourceId == "LuggageBeach");
    }

    [Fact]
    public void TheApplierWritesTheProfileIntoTheGameTablesAndRestoresTheGamesOwn()
    {
        // The last argument of SetItemSettings is the item's base weight. The setting reaches
        // LootData at once, with no separate apply step.
        string mine = Plugin.Profiles.CreateProfile("Mine", true).profileId;
        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "3", false, 0, 40);
        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "1", true, 70, 30);
        Assert.Equal(0, LiveWeight(SpawnPool.LuggageBeach, 3));
        Assert.Equal(70, LiveWeight(SpawnPool.LuggageBeach, 1));

        // Resetting one item puts back the game's base weight of 30 rather than keeping the last
        // override.
        Plugin.Profiles.ResetItemSettings(LootCategory.Luggage, "LuggageBeach", "1");
        Assert.Equal(30, LiveWeight(SpawnPool.LuggageBeach, 1));

        // Switching to the default profile restores the game's own table, and switching back
        // reapplies the stored override, so each active-profile change rewrites the live tables.
        Plugin.Profiles.ActivateProfile(LootProfileManager.DefaultProfileId);
        Assert.Equal(40, LiveWeight(SpawnPool.LuggageBeach, 3));

        Plugin.Profiles.ActivateProfile(mine);
        Assert.Equal(0, LiveWeight(SpawnPool.LuggageBeach, 3));
        // Disposing the applier restores the game's weights even though the custom profile is
        // still active.
        Plugin.LootApplier.Dispose();
        Assert.Equal(40, LiveWeight(SpawnPool.LuggageBeach, 3));
    }

    [Fact]
    public void TheSuitcaseRollsFromTheProfile()
    {
        // Seeding Unity's generator makes the weighted rolls below repeatable.
        UnityEngine.Random.InitState(7);
        Plugin.Profiles.CreateProfile("Mine", true);
        // Granola Bar is disabled and Bandages sits at weight 0, so Rope Spool at 90 is the only
        // item with any chance and all 300 names must be Rope Spool.
        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "3", false, 40, 40);
        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "1", true, 0, 30);
        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "2", true, 90, 20);

        List<string> rolled = Roll(SpawnerNamed("Suitcase"), 100);
        Assert.Equal(300, rolled.Count);
        Assert.All(rolled, name => Assert.Equal("Rope Spool", name));

        // Bandages at 10 against Rope Spool at 90 gives an expected ratio of 9 to 1. The assertion
        // only asks for more than 3 to 1, leaving room for the seeded sample.
        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "1", true, 10, 30);
        rolled = Roll(SpawnerNamed("Suitcase"), 100);
        Assert.DoesNotContain("Granola Bar", rolled);
        Assert.True(rolled.Count(n => n == "Rope Spool") > 3 * rolled.Count(n => n == "Bandages"));
    }

    [Fact]
    public void AnEnvironmentItemTheProfileSelectsSpawnsEvenWhenTheGameWouldNot()
    {
        // Marking the coconut unspawnable makes the game's own tree spawn nothing, which is the
        // baseline the profile must overrule.
        var coconut = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup[4];
        coconut.spawnable = false;
        Assert.Empty(ExampleWorld.Spawn(SpawnerNamed("CoconutTree")));

        Plugin.Profiles.CreateProfile("Mine", true);
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "CoconutTree", "4", true, 50, 10);
        // The profile's choice spawns despite the item flag, and the flag stays false afterwards,
        // so the item itself is not edited.
        Assert.Equal(new[] { "Coconut", "Coconut", "Coconut" }, ExampleWorld.Spawn(SpawnerNamed("CoconutTree")));
        Assert.False(coconut.IsValidToSpawn());
    }

    [Fact]
    public void ANestBushSpawnsTheProfilesItemAndGetsItsPrefabBackEvenWhenSpawningThrows()
    {
        // A single-item bush spawns its spawnedObjectPrefab at its one child spot; the egg (id 7)
        // is the game's own choice.
        BerryBush nest = new GameObject("Nest").AddComponent<BerryBush>();
        nest.spawnPool = SpawnPool.Nest;
        nest.spawnMode = Spawner.SpawnMode.SingleItem;
        GameObject egg = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup[7].gameObject;
        nest.spawnedObjectPrefab = egg;
        new GameObject("Spot").transform.SetParent(nest.transform, false);
        Assert.Equal(new[] { "Egg" }, ExampleWorld.Spawn(nest));

        Plugin.Profiles.CreateProfile("Mine", true);
        // The egg is disabled and the coconut enabled at 50 over a base of 0, which makes the
        // coconut the only candidate.
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "Nest", "7", false, 0, 10);
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "Nest", "4", true, 50, 0);
        Assert.Equal(new[] { "Coconut" }, ExampleWorld.Spawn(nest));
        // The bush's prefab field is changed only for the length of a spawn and is back to the egg
        // afterwards.
        Assert.Same(egg, nest.spawnedObjectPrefab);

        // Passing null makes SpawnItems throw, and the prefab must still be the egg, so the
        // restore also happens when spawning fails.
        Assert.Throws<NullReferenceException>(() => nest.SpawnItems(null));
        Assert.Same(egg, nest.spawnedObjectPrefab);

        // With every listed item disabled, the bush spawns nothing instead of falling back to the
        // egg.
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "Nest", "4", false, 0, 0);
        Assert.Empty(ExampleWorld.Spawn(nest));
    }

    [Fact]
    public void AVineRollsItsSpawnListThroughTheProfileAndKeepsItsOwnList()
    {
        // Offline mode lets PhotonNetwork calls made while the vine spawns run without a
        // connection.
        PhotonNetwork.OfflineMode = true;
        var database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
        BerryVine vine = new GameObject("Vine").AddComponent<BerryVine>();
        vine.spawnPool = SpawnPool.JungleVine;
        vine.spawns = ScriptableObject.CreateInstance<SpawnList>();
        // Two entries of equal weight, items 5 and 6. Item 6 is the one the assertions below name
        // Blue Berry.
        vine.spawns.items.Add(new SpawnEntry { prefab = database.itemLookup[5].gameObject, weight = 50 });
        vine.spawns.items.Add(new SpawnEntry { prefab = database.itemLookup[6].gameObject, weight = 50 });
        // Keeps a reference to the vine's own list so the test can show the profile is applied
        // without replacing or editing it.
        List<SpawnEntry> own = vine.spawns.items;
        for (int i = 0; i < 3; i++) new GameObject("Spot").transform.SetParent(vine.transform, false);

        Plugin.Profiles.CreateProfile("Mine", true);
        // Disabling item 5 leaves only item 6, so every one of the 20 rolls yields Blue Berry.
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "JungleVine", "5", false, 0, 50);
        Assert.All(Roll(vine, 20), name => Assert.Equal("Blue Berry", name));
        // The same list instance with its weight still at 50 shows that the profile's roll is
        // worked out beside the spawn list, not written into it.
        Assert.Same(own, vine.spawns.items);
        Assert.Equal(50, own[0].weight);

        // With both entries disabled, the vine spawns nothing.
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "JungleVine", "6", false, 0, 50);
        Assert.Empty(ExampleWorld.Spawn(vine));
    }

    [Fact]
    public void PeakUnlimitedsExtraCampfireFoodRollsThroughTheProfileWhileCompatibilityIsOn()
    {
        // Loads the PeakUnlimited mod into the example world and then saves the plugin settings
        // before any campfire food is rolled.
        ExampleWorld.LoadPeakUnlimited();
        Plugin.SaveSettings();
        Plugin.Profiles.CreateProfile("Mine", true);
        // Items 8 and 9 are disabled for the campfire and the coconut is enabled over a base of 0,
        // so while compatibility is on each extra food item rolls as Coconut.
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "Campfire", "8", false, 0, 10);
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "Campfire", "9", false, 0, 10);
        Plugin.Profiles.SetItemSettings(LootCategory.Environment, "Campfire", "4", true, 50, 0);
        Assert.Equal(new[] { "Coconut", "Coconut" }, ExampleWorld.SpawnExtraCampfireFood(2));

        // With compatibility turned off and saved, the extra food is PeakUnlimited's own choice
        // again and the profile is ignored.
        Plugin.PeakUnlimitedCompatibility.Value = false;
        Plugin.SaveSettings();
        Assert.Equal(new[] { "Marshmallow", "Marshmallow" }, ExampleWorld.SpawnExtraCampfireFood(2));
    }
}
