// Stand-in for Jotunn, the modding library: items cloned from the game's prefabs and registered.
using System;
using System.Linq;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public readonly GameObject ItemPrefab;
        public readonly ItemDrop ItemDrop;

        public CustomItem(string name, string basePrefabName)
        {
            var basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab)
                return;
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();

        public bool AddItem(Entities.CustomItem item)
        {
            // This adds to ObjectDB at once; Jotunn keeps added items and registers them when the
            // game's ObjectDB starts.
            if (!item.ItemPrefab || ObjectDB.instance.m_items.Any(added => added.name == item.ItemPrefab.name))
                return false;
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            return true;
        }
    }

    public class PrefabManager
    {
        public static readonly PrefabManager Instance = new PrefabManager();
        public static Action OnVanillaPrefabsAvailable;

        public GameObject GetPrefab(string name) => Game.Prefabs.FirstOrDefault(prefab => prefab.name == name);
    }
}
