/*
 * The loot profile as it is saved and sent to other players: plain serialisable data. A profile
 * lists, per loot source, only the items whose settings differ from the game's own.
 */
using System;
using System.Collections.Generic;

namespace MivaRo.WorldSpawnManager.Configuration
{
    /// <summary>
    /// Where a loot source belongs. The menu files every non-luggage source as NaturalResource and
    /// the catalog as Environment: both name the same category.
    /// </summary>
    internal enum LootCategory
    {
        Environment = 0,
        Luggage = 1,
        NaturalResource = Environment,
    }

    [Serializable]
    internal sealed class LootProfileData
    {
        public string profileId = string.Empty;
        public string name = string.Empty;
        public List<LootSourceProfile> sources = new List<LootSourceProfile>();
    }

    [Serializable]
    internal sealed class LootSourceProfile
    {
        public string category = string.Empty;
        public string sourceId = string.Empty;
        public List<LootProfileItem> items = new List<LootProfileItem>();
    }

    [Serializable]
    internal sealed class LootProfileItem
    {
        public string itemId = string.Empty;
        public bool enabled;
        public int weight;
    }

    /// <summary>One row of the profiles popup.</summary>
    internal sealed class LootProfileInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }
}
