// Stand-in for the game's own types that the plug-in uses (localisation). Plain data holders
// with the behaviour the plug-in relies on.
using System;

public class LocalizedText
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }

    private static Language _current = Language.English;
    public static Action OnLangugageChanged;

    /// <summary>Setting the language tells every listener, as the game's language menu does.</summary>
    public static Language CURRENT_LANGUAGE
    {
        get => _current;
        set { _current = value; OnLangugageChanged?.Invoke(); }
    }
}

/// <summary>Where loot can spawn; an item's LootData may name several.</summary>
[Flags]
public enum SpawnPool
{
    Unset = 0, LuggageBeach = 1 << 0, LuggageJungle = 1 << 1, LuggageAncient = 1 << 2, RespawnCoffin = 1 << 3,
    MushroomCluster = 1 << 4, BerryBushBeach = 1 << 5, BerryBushJungle = 1 << 6, SpikyVine = 1 << 7,
    CoconutTree = 1 << 8, WillowTreeJungle = 1 << 9, JungleVine = 1 << 10, WinterberryTree = 1 << 11,
    Nest = 1 << 12, NestEgg = 1 << 13, Cactus = 1 << 14, Redwood = 1 << 15, Campfire = 1 << 16,
}

public class ItemUIData
{
    public string itemName = string.Empty;
    public UnityEngine.Texture2D icon;
    public UnityEngine.Texture2D GetIcon() => icon;
}

public class Item : UnityEngine.MonoBehaviour
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    /// <summary>The game's own spawn check; the stand-in item is spawnable unless this is cleared.</summary>
    public bool spawnable = true;
    public string GetName() => UIData.itemName;
    public bool IsValidToSpawn() => spawnable;
}

/// <summary>The spawn weights an item prefab carries: one weight for every pool it names.</summary>
public class LootData : UnityEngine.MonoBehaviour
{
    public SpawnPool spawnLocations;
    public int weight = 10;

    public static System.Collections.Generic.Dictionary<SpawnPool, System.Collections.Generic.Dictionary<ushort, int>> AllSpawnWeightData;

    /// <summary>Rebuilds every pool's table from the registered items' LootData.</summary>
    public static void PopulateLootData()
    {
        var tables = new System.Collections.Generic.Dictionary<SpawnPool, System.Collections.Generic.Dictionary<ushort, int>>();
        foreach (Item item in Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects)
        {
            LootData data = item == null ? null : item.GetComponent<LootData>();
            if (data == null) continue;
            foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
            {
                if (pool == SpawnPool.Unset || (data.spawnLocations & pool) == 0) continue;
                if (!tables.TryGetValue(pool, out var table)) tables[pool] = table = new System.Collections.Generic.Dictionary<ushort, int>();
                table[item.itemID] = data.weight;
            }
        }
        AllSpawnWeightData = tables;
    }

    /// <summary>A weighted roll over the pool's table among items valid to spawn.</summary>
    public static System.Collections.Generic.List<UnityEngine.GameObject> GetRandomItems(SpawnPool spawnPool, int count, bool canRepeat)
    {
        var result = new System.Collections.Generic.List<UnityEngine.GameObject>();
        if (AllSpawnWeightData == null || !AllSpawnWeightData.TryGetValue(spawnPool, out var table)) return result;
        var lookup = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup;
        var candidates = new System.Collections.Generic.List<(Item item, int weight)>();
        foreach (var entry in table)
        {
            if (entry.Value > 0 && lookup.TryGetValue(entry.Key, out Item item) && item != null && item.IsValidToSpawn())
                candidates.Add((item, entry.Value));
        }
        for (int i = 0; i < count && candidates.Count > 0; i++)
        {
            int total = 0;
            foreach (var c in candidates) total += c.weight;
            int roll = UnityEngine.Random.Range(0, total);
            int index = 0;
            while (roll >= candidates[index].weight) roll -= candidates[index++].weight;
            result.Add(candidates[index].item.gameObject);
            if (!canRepeat) candidates.RemoveAt(index);
        }
        return result;
    }

    public static UnityEngine.GameObject GetRandomItem(SpawnPool spawnPool, bool canRepeat = false)
    {
        var items = GetRandomItems(spawnPool, 1, canRepeat);
        return items.Count > 0 ? items[0] : null;
    }
}

public class ItemDatabase : Zorro.Core.DatabaseAsset<ItemDatabase, Item>
{
    public System.Collections.Generic.Dictionary<ushort, Item> itemLookup = new System.Collections.Generic.Dictionary<ushort, Item>();

    public void Register(Item item)
    {
        Objects.Add(item);
        itemLookup[item.itemID] = item;
    }
}

[Serializable]
public class SpawnEntry
{
    public UnityEngine.GameObject prefab;
    public int weight;
    public float percentageOdds;
}

public class SpawnList : UnityEngine.ScriptableObject
{
    public System.Collections.Generic.List<SpawnEntry> items = new System.Collections.Generic.List<SpawnEntry>();

    public UnityEngine.GameObject GetSingleSpawn()
    {
        int total = 0;
        foreach (SpawnEntry e in items) if (e != null && e.weight > 0) total += e.weight;
        if (total <= 0) return null;
        int roll = UnityEngine.Random.Range(0, total);
        foreach (SpawnEntry e in items)
        {
            if (e == null || e.weight <= 0) continue;
            if (roll < e.weight) return e.prefab;
            roll -= e.weight;
        }
        return null;
    }
}

public class Action_SpawnGuidebookPage : UnityEngine.MonoBehaviour { }

/// <summary>Spawns loot at the given spots: a fixed prefab, a roll from its pool, or a roll from its spawn list.</summary>
public class Spawner : UnityEngine.MonoBehaviour
{
    public enum SpawnMode { SingleItem, FixedPool, HeightBased }
    public SpawnMode spawnMode;
    public SpawnPool spawnPool;
    public UnityEngine.GameObject spawnedObjectPrefab;
    public SpawnList spawns;
    public SpawnPool lowPool;
    public SpawnPool highPool;
    public float heightThreshold;

    private SpawnPool GetSpawnPool() => transform.position.y >= heightThreshold ? highPool : lowPool;

    protected virtual UnityEngine.GameObject ChoosePrefab() => spawnMode switch
    {
        SpawnMode.FixedPool => LootData.GetRandomItem(spawnPool),
        SpawnMode.HeightBased => LootData.GetRandomItem(GetSpawnPool()),
        _ => spawnedObjectPrefab,
    };

    public virtual System.Collections.Generic.List<Photon.Pun.PhotonView> SpawnItems(System.Collections.Generic.List<UnityEngine.Transform> spawnSpots)
    {
        var spawned = new System.Collections.Generic.List<Photon.Pun.PhotonView>();
        foreach (UnityEngine.Transform spot in spawnSpots)
        {
            UnityEngine.GameObject prefab = ChoosePrefab();
            if (prefab == null) continue;
            UnityEngine.GameObject instance = UnityEngine.Object.Instantiate(prefab, spot.position, UnityEngine.Quaternion.identity);
            spawned.Add(instance.GetComponent<Photon.Pun.PhotonView>() ?? instance.AddComponent<Photon.Pun.PhotonView>());
        }
        return spawned;
    }
}

public class BerryBush : Spawner
{
    public override System.Collections.Generic.List<Photon.Pun.PhotonView> SpawnItems(System.Collections.Generic.List<UnityEngine.Transform> spawnSpots) => base.SpawnItems(spawnSpots);
}

public class BerryVine : Spawner
{
    protected override UnityEngine.GameObject ChoosePrefab() => spawns != null ? spawns.GetSingleSpawn() : null;
    public override System.Collections.Generic.List<Photon.Pun.PhotonView> SpawnItems(System.Collections.Generic.List<UnityEngine.Transform> spawnSpots) => base.SpawnItems(spawnSpots);
}

public class GroundPlaceSpawner : Spawner
{
    protected override UnityEngine.GameObject ChoosePrefab() => spawns != null ? spawns.GetSingleSpawn() : null;
    public override System.Collections.Generic.List<Photon.Pun.PhotonView> SpawnItems(System.Collections.Generic.List<UnityEngine.Transform> spawnSpots) => base.SpawnItems(spawnSpots);
}

/// <summary>The game's menu window base: Open and Close show and hide its panel and call OnOpen/OnClose.</summary>
public abstract class MenuWindow : UnityEngine.MonoBehaviour
{
    public static System.Collections.Generic.List<MenuWindow> AllActiveWindows = new System.Collections.Generic.List<MenuWindow>();
    public bool isOpen { get; private set; }
    public virtual bool openOnStart => false;
    public virtual bool selectOnOpen => false;
    public virtual bool closeOnPause => true;
    public virtual bool closeOnUICancel => true;
    public virtual bool blocksPlayerInput => false;
    public virtual bool showCursorWhileOpen => false;
    public virtual bool autoHideOnClose => true;
    public virtual UnityEngine.GameObject panel => gameObject;

    protected virtual void Start()
    {
        if (openOnStart) Open();
        else if (autoHideOnClose && panel != gameObject) panel.SetActive(false);
    }

    protected void Open()
    {
        isOpen = true;
        if (!AllActiveWindows.Contains(this)) AllActiveWindows.Add(this);
        panel.SetActive(true);
        if (showCursorWhileOpen) UnityEngine.Cursor.visible = true;
        OnOpen();
    }

    protected void Close()
    {
        isOpen = false;
        AllActiveWindows.Remove(this);
        if (autoHideOnClose && panel != gameObject) panel.SetActive(false);
        OnClose();
    }

    protected abstract void OnOpen();
    protected virtual void OnClose() { }
}

public class GUIManager : UnityEngine.MonoBehaviour
{
    public static GUIManager instance;
    public TMPro.TMP_Text interactNameText;
    public UnityEngine.GameObject boardingPass;
}

/// <summary>A sound effect; the stand-in counts its plays.</summary>
public class SFX_PlayOneShot : UnityEngine.MonoBehaviour
{
    public int PlayCount { get; private set; }
    public void Play() => PlayCount++;
}

namespace Zorro.Core
{
    public class SingletonAsset<T> : UnityEngine.ScriptableObject where T : SingletonAsset<T>
    {
        public static T Instance { get; set; }
    }

    public class DatabaseAsset<TSelf, T> : SingletonAsset<TSelf> where TSelf : DatabaseAsset<TSelf, T>
    {
        public System.Collections.Generic.List<T> Objects = new System.Collections.Generic.List<T>();
    }
}
