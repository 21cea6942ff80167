// Stand-in for the other plug-in "PEAKUnlimited" (more players, extra campfire food): only the two
// types the compatibility patch reflects on. Its extra food spawns through InstantiateItem.
using UnityEngine;

namespace PEAKUnlimited
{
    /// <summary>The extra campfire foods, by the game's item ID.</summary>
    public enum CampfireFoods
    {
        Marshmallow = 8,
        Glizzy = 9,
    }

    public static class Utility
    {
        /// <summary>Spawns a copy of the item's prefab at the given place.</summary>
        public static GameObject InstantiateItem(Item item, Vector3 position, Quaternion rotation) =>
            Object.Instantiate(item.gameObject, position, rotation);
    }
}
