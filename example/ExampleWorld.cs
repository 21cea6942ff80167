// The host's part: a small game world laid out through the stand-ins, and the plug-in loaded into
// it the way BepInEx's chainloader does (a GameObject with the plug-in component added).
using System.Collections.Generic;
using System.Reflection;
using MivaRo.WorldSpawnManager;
using UnityEngine;
using Zorro.Core;

namespace WorldSpawnManager.Example;

internal static class ExampleWorld
{
    public static readonly List<Spawner> Spawners = new List<Spawner>();

    /// <summary>An item database with several items and the game's loot tables built from it.</summary>
    public static ItemDatabase BuildItems()
    {
        var database = ScriptableObject.CreateInstance<ItemDatabase>();
        database.name = "ItemDatabase";
        AddItem(database, 1, "Bandages", SpawnPool.LuggageBeach | SpawnPool.LuggageJungle, 30);
        AddItem(database, 2, "Rope Spool", SpawnPool.LuggageBeach | SpawnPool.LuggageJungle, 20);
        AddItem(database, 3, "Granola Bar", SpawnPool.LuggageBeach | SpawnPool.RespawnCoffin, 40);
        AddItem(database, 4, "Coconut", SpawnPool.CoconutTree, 10);
        AddItem(database, 5, "Red Berry", SpawnPool.BerryBushBeach, 25);
        AddItem(database, 6, "Blue Berry", SpawnPool.BerryBushBeach, 25);
        AddItem(database, 7, "Egg", SpawnPool.Nest, 10);
        AddItem(database, 8, "Marshmallow", SpawnPool.Campfire, 10);
        AddItem(database, 9, "Glizzy", SpawnPool.Campfire, 10);
        SingletonAsset<ItemDatabase>.Instance = database;
        LootData.PopulateLootData();
        return database;
    }

    /// <summary>A few spawners, each with three spawn spots.</summary>
    public static void BuildSpawners()
    {
        Spawners.Clear();
        Spawners.Add(AddSpawner<Spawner>("Suitcase", SpawnPool.LuggageBeach));
        Spawners.Add(AddSpawner<Spawner>("CoconutTree", SpawnPool.CoconutTree));
        Spawners.Add(AddSpawner<BerryBush>("BerryBush", SpawnPool.BerryBushBeach));
    }

    /// <summary>The game's GUI: the boarding pass whose button sounds the menu borrows.</summary>
    public static void BuildGui()
    {
        GUIManager.instance = new GameObject("GUIManager").AddComponent<GUIManager>();
        GUIManager.instance.boardingPass = new GameObject("BoardingPass");
        var button = new GameObject("CustomButton");
        button.transform.SetParent(GUIManager.instance.boardingPass.transform, false);
        foreach (string name in new[] { "SFX", "SFX_Hover" })
        {
            var sound = new GameObject(name);
            sound.transform.SetParent(button.transform, false);
            sound.AddComponent<SFX_PlayOneShot>();
        }
    }

    /// <summary>Loads the plug-in and runs frames until its loot catalog is ready.</summary>
    public static Plugin LoadPlugin()
    {
        var host = new GameObject("BepInEx_Manager");
        Plugin plugin = host.AddComponent<Plugin>();
        for (int frame = 0; frame < 600 && !plugin.LootCatalog.IsReady; frame++)
            StubEngine.RunFrame();
        return plugin;
    }

    /// <summary>Loads the PEAK Unlimited stand-in (stubs/PEAKUnlimited), as BepInEx loads that plug-in before this one.</summary>
    public static void LoadPeakUnlimited() => Assembly.Load("PEAKUnlimited");

    /// <summary>PEAK Unlimited's extra campfire food: a marshmallow per extra player, spawned through its Utility.InstantiateItem.</summary>
    public static List<string> SpawnExtraCampfireFood(int extraPlayers)
    {
        MethodInfo instantiate = Assembly.Load("PEAKUnlimited").GetType("PEAKUnlimited.Utility").GetMethod("InstantiateItem");
        Item marshmallow = SingletonAsset<ItemDatabase>.Instance.itemLookup[8];
        var names = new List<string>();
        for (int i = 0; i < extraPlayers; i++)
        {
            var spawned = (GameObject)instantiate.Invoke(null, new object[] { marshmallow, Vector3.zero, Quaternion.identity });
            if (spawned != null) names.Add(spawned.GetComponent<Item>().GetName());
        }
        return names;
    }

    /// <summary>Lets the spawner roll its loot at its spawn spots and names what came.</summary>
    public static List<string> Spawn(Spawner spawner)
    {
        var spots = new List<Transform>();
        foreach (Transform spot in spawner.transform) spots.Add(spot);
        var names = new List<string>();
        foreach (var view in spawner.SpawnItems(spots))
            names.Add(view.GetComponent<Item>().GetName());
        return names;
    }

    private static void AddItem(ItemDatabase database, ushort id, string name, SpawnPool pools, int weight)
    {
        var prefab = new GameObject(name);
        Item item = prefab.AddComponent<Item>();
        item.itemID = id;
        item.UIData.itemName = name;
        LootData loot = prefab.AddComponent<LootData>();
        loot.spawnLocations = pools;
        loot.weight = weight;
        database.Register(item);
    }

    private static T AddSpawner<T>(string name, SpawnPool pool) where T : Spawner
    {
        var go = new GameObject(name);
        T spawner = go.AddComponent<T>();
        spawner.spawnMode = Spawner.SpawnMode.FixedPool;
        spawner.spawnPool = pool;
        for (int i = 0; i < 3; i++)
            new GameObject("SpawnSpot" + i).transform.SetParent(go.transform, false);
        return spawner;
    }
}
