// Stand-in for Jotunn, the modding library: cloning items from the game's prefabs and registering them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public readonly GameObject ItemPrefab;
        public readonly ItemDrop ItemDrop;

        /// <summary>Clones the base prefab under the new name; ItemPrefab is null when there is no such prefab.</summary>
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
        private readonly HashSet<string> _added = new HashSet<string>();

        /// <summary>Refuses an item with no prefab or a name already added; registers the others with the game.</summary>
        public bool AddItem(Entities.CustomItem item)
        {
            if (!item.ItemPrefab || !_added.Add(item.ItemPrefab.name))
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
