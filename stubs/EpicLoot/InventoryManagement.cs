// Stand-in for EpicLoot's inventory helper: removes items by name from the local player's inventory.
namespace EpicLoot_UnityLib {
    public class InventoryManagement {
        public static InventoryManagement Instance { get; } = new InventoryManagement();
        public void RemoveItem(string name, int amount) { Player.m_localPlayer.GetInventory().RemoveItem(name, amount); }
    }
}
