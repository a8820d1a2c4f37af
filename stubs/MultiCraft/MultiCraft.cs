// Stand-in for the MultiCraft mod: its inventory count, its amount controls and batch crafting through
// InventoryGui's multi-craft fields.
using System;
using BepInEx;
using UnityEngine;

namespace MultiCraft {
    [BepInPlugin("maximods.valheim.multicraft", "MultiCraft", "1.5.0")]
    public class MultiCraftPlugin : BaseUnityPlugin {
        private void Awake() {
            gameObject.AddComponent<MultiCraft_Logic>();
            gameObject.AddComponent<MultiCraft_UI>();
        }
    }

    public static class Helper {
        public static int GetAvailableItems(string itemName) { return Player.m_localPlayer.GetInventory().CountItems(itemName); }
    }

    public class MultiCraft_Logic : MonoBehaviour {
        public static MultiCraft_Logic instance;
        public bool WasCrafting;
        private int amount = 1;
        public int CurrentCraftAmount { get { return amount; } set { amount = Math.Max(1, value); } }
        private void Awake() { instance = this; }
        public void StartCraftingLogic() { WasCrafting = true; }
        // The frame after a batch starts, it is crafted as one multi-craft.
        public void Update() {
            if (!WasCrafting) return;
            WasCrafting = false;
            InventoryGui gui = InventoryGui.instance;
            gui.m_multiCrafting = true;
            gui.m_multiCraftAmount = CurrentCraftAmount;
            gui.OnCraftPressed();
            gui.m_multiCrafting = false;
        }
    }

    public class MultiCraft_UI : MonoBehaviour {
        public static MultiCraft_UI instance;
        public RectTransform plusButton, minusButton, amountText;
        private void Awake() {
            instance = this;
            plusButton = new GameObject("MultiCraftPlus").AddComponent<RectTransform>();
            minusButton = new GameObject("MultiCraftMinus").AddComponent<RectTransform>();
            amountText = new GameObject("MultiCraftAmount").AddComponent<RectTransform>();
        }
        public void RefreshCustomButtonStates() {
            bool usable = AreCustomButtonsUsable();
            plusButton.gameObject.SetActive(usable);
            minusButton.gameObject.SetActive(usable);
            amountText.gameObject.SetActive(usable);
        }
        public bool AreCustomButtonsUsable() { return InventoryGui.instance && InventoryGui.instance.m_selectedRecipe.Recipe != null; }
        public void OnCraftButtonPressed() { MultiCraft_Logic.instance.StartCraftingLogic(); }
    }
}
