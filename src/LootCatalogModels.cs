/*
 * Plain data holders for a loot screen with no logic of their own: one class describes a single
 * spawnable item, and the other describes a spawn pool that owns a list of those items alongside
 * native and live counts and weight totals.
 */
namespace MivaRo.WorldSpawnManager;

internal sealed class LootCatalogItem
{
    public ushort ItemId { get; set; }

    /// <summary>
    /// String properties start empty rather than null.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    public string PrefabName { get; set; } = string.Empty;

    public string LocalizationKey { get; set; } = string.Empty;

    public int VanillaWeight { get; set; }

    public float PercentageOdds { get; set; }

    public bool HasLootData { get; set; }

    public UnityEngine.Texture2D Icon { get; set; }

    public global::Item RuntimeItem { get; set; }

    public string LootDataSpawnLocations { get; set; } = string.Empty;
}

internal sealed class LootPoolCatalog
{
    public SpawnPool Pool { get; set; }

    public MivaRo.WorldSpawnManager.Configuration.LootCategory Category { get; set; }

    public string SourceId { get; set; } = string.Empty;

    /// <summary>
    /// The list is created once and has no setter, so callers fill it in place.
    /// </summary>
    public System.Collections.Generic.List<LootCatalogItem> Items { get; } = [];

    public int NativeSpawnItemCount { get; set; }

    public int LiveSpawnItemCount { get; set; }

    public int NativeTotalWeight { get; set; }

    public int LiveTotalWeight { get; set; }

    /// <summary>
    /// Both flags start true, so a pool stays table-backed and editable until code clears them.
    /// </summary>
    public bool UsesLootDataTable { get; set; } = true;

    public bool SupportsProfileWeightEditing { get; set; } = true;

    public bool IsFixedSpawnSource { get; set; }

    public string ReadOnlyReason { get; set; } = string.Empty;
}
