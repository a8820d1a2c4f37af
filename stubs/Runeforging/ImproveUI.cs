// Stand-in for Runeforging's Improve screen: the cost of improving an item (its recipe's materials, more
// for each level), the check and payment of that cost, and the improve list and cost slots.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
#if !LEGACY
using BalrondItemRarity.Resources;
#endif

namespace BalrondItemRarity.UI {
    public class ImproveCostEntry {
        public ItemDrop Item;
        public int Amount;
    }

    public static class ImproveCost {
        public static List<ImproveCostEntry> GetCost(ItemDrop.ItemData item) {
            Recipe recipe = Player.m_localPlayer.m_knownRecipes.FirstOrDefault(r => r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
            if (recipe == null) return new List<ImproveCostEntry>();
            return recipe.m_resources.Where(r => r.m_resItem).Select(r => new ImproveCostEntry { Item = r.m_resItem, Amount = r.m_amount * item.m_quality }).ToList();
        }
#if LEGACY
        public static bool PlayerHasCost(Player player, List<ImproveCostEntry> cost) {
            return cost.All(e => player.GetInventory().CountItems(e.Item.m_itemData.m_shared.m_name) >= e.Amount);
        }
        public static void Consume(Player player, List<ImproveCostEntry> cost) {
            foreach (ImproveCostEntry entry in cost) player.GetInventory().RemoveItem(entry.Item.m_itemData.m_shared.m_name, entry.Amount);
        }
#else
        public static bool PlayerHasCost(Player player, List<ImproveCostEntry> cost) {
            return ImproveResourceService.ExternalHasRequirements(player, Requirements(cost));
        }
        public static void Consume(Player player, List<ImproveCostEntry> cost) {
            if (!ImproveResourceService.ExternalConsume(player, Requirements(cost))) throw new InvalidOperationException("Improve cost could not be paid");
        }
        private static Piece.Requirement[] Requirements(List<ImproveCostEntry> cost) {
            return cost.Select(e => new Piece.Requirement { m_resItem = e.Item, m_amount = e.Amount }).ToArray();
        }
#endif
    }

    public static class ImproveUIState {
        public static bool Active, IsImproving;
        public static void Reset() { Active = false; IsImproving = false; }
    }

    public static class ImproveUI {
        public static void Open(InventoryGui gui) {
            ImproveUIState.Active = true;
            gui.UpdateCraftingPanel();
        }
        // Lists the items that have an improve cost, selects the first and scrolls to the top.
        public static void BuildImproveList(InventoryGui gui, bool focusView) {
            gui.m_availableRecipes = Player.m_localPlayer.GetInventory().GetAllItems()
                .Where(i => ImproveCost.GetCost(i).Count > 0).Select(i => new RecipeDataPair(null, i)).ToList();
            gui.SetRecipe(0, focusView);
            gui.m_recipeListScroll.value = 1f;
        }
        public static void SetupCostRequirement(Transform elementRoot, Player player, ImproveCostEntry entry) {
            TMP_Text label = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
            label.text = player.GetInventory().CountItems(entry.Item.m_itemData.m_shared.m_name, -1, true) + "/" + entry.Amount;
        }
        public static void CompleteImprove(InventoryGui gui, Player player) {
            ItemDrop.ItemData item = gui.m_selectedRecipe.ItemData;
            if (item == null) return;
            List<ImproveCostEntry> cost = ImproveCost.GetCost(item);
            if (!ImproveCost.PlayerHasCost(player, cost)) {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            ImproveCost.Consume(player, cost);
            item.m_quality++;
            gui.UpdateCraftingPanel();
        }
    }
}
