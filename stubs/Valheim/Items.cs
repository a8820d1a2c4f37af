// Stand-in for Valheim's items, recipes, inventories, crafting stations and containers: the members the
// plug-in and the other stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    public class ItemData {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public bool m_equipped, m_cheated;
        public GameObject m_dropPrefab;
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public class SharedData {
            public string m_name;
            public int m_maxQuality = 1;
        }
    }
}

public class Piece : MonoBehaviour {
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_upgraderResource;
        // Level 1 is a new craft; each upgrade level above it costs the per-level amount.
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }
}

public class Recipe {
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class CraftingStation : MonoBehaviour {
    public bool m_upgrader;
}

public class Container : MonoBehaviour {
    private readonly Inventory m_inventory = new Inventory();
    // What the last Save wrote: name:stack of each item.
    public string m_savedItems;
    public Inventory GetInventory() { return m_inventory; }
    /// <summary>
    /// Writes a name:stack string to a field, while Valheim's Container.Save packs the inventory
    /// into the object's network data.
    /// </summary>
    public void Save() { m_savedItems = string.Join(",", m_inventory.GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_stack)); }
}

public class Inventory {
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    /// <summary>
    /// Always appends a new entry, with no grid slot, no stacking onto items already held and no
    /// room check, unlike Valheim's inventory.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int stack, int quality = 1, int variant = 0) {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_worldLevel = Game.m_worldLevel; item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        Changed(false, false);
        return item;
    }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) {
        return Matching(name, quality, matchWorldLevel).Sum(i => i.m_stack);
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true) {
        foreach (ItemDrop.ItemData item in Matching(name, itemQuality, worldLevelBased).ToList()) {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount) {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    // True when an item that a requirement of that level names carries the cheated flag.
    public bool ItemCheated(Piece.Requirement[] requirements, int qualityLevel, bool matchWorldLevel) {
        return requirements.Any(r => r.m_resItem && r.GetAmount(qualityLevel) > 0 &&
            Matching(r.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel).Any(i => i.m_cheated));
    }
    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality, bool matchWorldLevel) {
        return m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) &&
            (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel));
    }
    private void Changed(bool slotsChanged, bool equipmentChanged) { m_onChanged?.Invoke(); }
}
