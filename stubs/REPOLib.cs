// Stand-in for REPOLib (item registration): gives a mod item its own prefab reference and adds it to the game's item list.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Items
    {
        public static readonly List<Item> RegisteredItems = new List<Item>();

        // The prefab is reached through "Items/<prefab name>"; the item joins StatsManager's dictionary so the
        // game can spawn and sell it.
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            var item = itemAttributes.item;
            var go = itemAttributes.gameObject;
            item.prefab = new PrefabRef { ResourcePath = "Items/" + go.name, Prefab = go };
            if (!RegisteredItems.Contains(item)) RegisteredItems.Add(item);
            if (StatsManager.instance != null) StatsManager.instance.itemDictionary[item.name] = item;
            return item.prefab;
        }
    }
}
