// Stand-in for the AzuCraftyBoxes mod: its settings, the containers near the player, which items may be
// pulled from them and how much of a container's stock may be spent.
using System;
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.IContainers;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes {
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.19")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin {
        public static ConfigEntry<float> mRange;
        public static ConfigEntry<bool> pullFromContainers;
        public static ConfigEntry<int> leaveInContainers;
        // Container prefab name to the item prefab names never pulled from it.
        public static ConfigEntry<Dictionary<string, string[]>> excludedItems;
        /// <summary>
        /// Every setting, including the exclusion table, gets a fixed value here and is never
        /// loaded from a configuration file, unlike the real mod, where the user sets them.
        /// </summary>
        private void Awake() {
            mRange = new ConfigEntry<float>(20f);
            pullFromContainers = new ConfigEntry<bool>(true);
            leaveInContainers = new ConfigEntry<int>(0);
            excludedItems = new ConfigEntry<Dictionary<string, string[]>>(new Dictionary<string, string[]>());
        }
    }

    public static class API {
        public static List<IContainer> GetNearbyContainers(Player player, float range) {
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => Vector3.Distance(c.transform.position, player.transform.position) <= range)
                .Select(c => (IContainer)new VanillaContainer(c)).ToList();
        }
        public static bool CanItemBePulled(string containerPrefab, string itemPrefab) {
            return !(AzuCraftyBoxesPlugin.excludedItems.Value.TryGetValue(containerPrefab, out string[] items) && items.Contains(itemPrefab));
        }
    }
}

namespace AzuCraftyBoxes.IContainers {
    public interface IContainer {
        Inventory GetInventory();
        string GetPrefabName();
        void Save();
        int ItemCount(string name);
    }

    public class VanillaContainer : IContainer {
        private readonly Container container;
        public VanillaContainer(Container container) { this.container = container; }
        public Inventory GetInventory() { return container.GetInventory(); }
        public string GetPrefabName() { return container.name; }
        public void Save() { container.Save(); }
        public int ItemCount(string name) { return container.GetInventory().CountItems(name); }
    }
}

namespace AzuCraftyBoxes.Util.Functions {
    public static class MiscFunctions {
        public static bool ShouldPrevent() { return !AzuCraftyBoxesPlugin.pullFromContainers.Value; }
    }

    public static class Boxes {
        public static int CheckAndDecrement(int count) { return Math.Max(0, count - AzuCraftyBoxesPlugin.leaveInContainers.Value); }
    }
}
