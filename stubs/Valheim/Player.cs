// Stand-in for Valheim's local player and world state (Game, ZoneSystem's global keys, MessageHud's
// message types): the members the plug-in and the other stand-ins call.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : MonoBehaviour {
    public static Player m_localPlayer;
    public List<Recipe> m_knownRecipes = new List<Recipe>();
    public CraftingStation m_currentStation;
    public bool m_noPlacementCost;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() { return m_inventory; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1) {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
    /// <summary>
    /// Ignores discover; in Valheim a true value checks that the materials are known instead of
    /// counting them.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) {
        if (recipe.m_requireOnlyOneIngredient) return GetFirstRequiredItem(m_inventory, recipe, qualityLevel, out _) != null;
        return recipe.m_resources.All(r => !r.m_resItem ||
            m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    }
    // For single-ingredient recipes: the first item of the inventory that one requirement accepts.
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount) {
        foreach (Piece.Requirement requirement in recipe.m_resources) {
            if (!requirement.m_resItem) continue;
            int needed = requirement.GetAmount(qualityLevel);
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i =>
                i.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name && i.m_stack >= needed);
            if (item != null) { amount = needed; return item; }
        }
        amount = 0;
        return null;
    }
    /// <summary>
    /// Only logs the text, while Valheim shows it on the player's HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text) { Debug.Log("[" + type + "] " + text); }
}

public class Game {
    public static int m_worldLevel;
}

public enum GlobalKeys { NoCraftCost }

public class ZoneSystem : MonoBehaviour {
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> keys = new HashSet<GlobalKeys>();
    private void Awake() { instance = this; }
    public bool GetGlobalKey(GlobalKeys key) { return keys.Contains(key); }
    public void SetGlobalKey(GlobalKeys key) { keys.Add(key); }
}

public class MessageHud {
    public enum MessageType { TopLeft = 1, Center = 2 }
}
