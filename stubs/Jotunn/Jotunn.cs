// Stand-in for Jotunn, the modding library: only what the mod, the example and the tests call. There is no
// ObjectDB, so a recipe stays in its ItemConfig.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Not Jotunn's: the host's call.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// Accepts any item, repeats included, and returns true; Jotunn refuses one already added
        /// and returns false.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            _items.Add(customItem);
            return true;
        }

        public CustomItem GetItem(string itemName) => _items.FirstOrDefault(i => i.ItemPrefab.name == itemName);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>Clones stay under an inactive object, so they never wake.</summary>
        private static readonly GameObject Container = new GameObject("PrefabContainer");

        public GameObject ItemPrefab { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Container.SetActive(false);
            ItemPrefab = UnityEngine.Object.Instantiate(Managers.PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName), Container.transform);
            ItemPrefab.name = name;
            ItemDrop.ItemData.SharedData shared = ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = itemConfig.Name;
            shared.m_description = itemConfig.Description;
            shared.m_icons = itemConfig.Icons;
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount) { Item = item; Amount = amount; }
        public string Item { get; }
        public int Amount { get; }
    }
}
