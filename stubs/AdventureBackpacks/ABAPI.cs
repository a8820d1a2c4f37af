// Stand-in for the AdventureBackpacks mod and its API: an equipped backpack item carries an inventory,
// settings for crafting from it, and the ids that suppress its native crafting.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace AdventureBackpacks {
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "1.7.0")]
    public class AdventureBackpacksPlugin : BaseUnityPlugin {
        public static ConfigEntry<bool> craftFromBackpack, leaveOneItem;
        public static ConfigEntry<string> consumptionPriority;
        // Each backpack item's own inventory.
        public static readonly Dictionary<ItemDrop.ItemData, Inventory> Backpacks = new Dictionary<ItemDrop.ItemData, Inventory>();
        /// <summary>
        /// Each setting starts from a fixed value here and nothing reads a configuration file,
        /// unlike the real mod, whose settings the user can change in its configuration.
        /// </summary>
        private void Awake() {
            craftFromBackpack = new ConfigEntry<bool>(true);
            leaveOneItem = new ConfigEntry<bool>(false);
            consumptionPriority = new ConfigEntry<string>("InventoryFirst");
        }
    }
}

namespace AdventureBackpacks.API {
    public static class ABAPI {
        public static readonly HashSet<string> NativeCraftingSuppressors = new HashSet<string>();
        public static bool IsLoaded() {
            return Chainloader.PluginInfos.TryGetValue("vapok.mods.adventurebackpacks", out PluginInfo info) && info.Instance;
        }
        public static bool IsBackpackEquipped(Player player) { return Equipped(player) != null; }
        public static bool TryGetEquippedBackpackInventory(Player player, out Inventory inventory) {
            inventory = Equipped(player);
            return inventory != null;
        }
        public static bool IsCraftFromBackpackEnabled() { return AdventureBackpacksPlugin.craftFromBackpack.Value; }
        public static bool IsLeaveOneItemInBackpackEnabled() { return AdventureBackpacksPlugin.leaveOneItem.Value; }
        public static string GetConsumptionPriority() { return AdventureBackpacksPlugin.consumptionPriority.Value; }
        public static void SuppressNativeCrafting(string id) { NativeCraftingSuppressors.Add(id); }
        public static void UnsuppressNativeCrafting(string id) { NativeCraftingSuppressors.Remove(id); }
        private static Inventory Equipped(Player player) {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped && AdventureBackpacksPlugin.Backpacks.TryGetValue(item, out Inventory inventory)) return inventory;
            return null;
        }
    }
}
