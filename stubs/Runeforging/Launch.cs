// Stand-in for the Runeforging mod (assembly BalrondItemRarity), 1.1.5 or, with LEGACY, 1.0.3: while
// Improve is active it turns the crafting panel into the improve list, its cost slots and its button.
using System.Collections.Generic;
using BalrondItemRarity.UI;
using BepInEx;
using HarmonyLib;

namespace BalrondItemRarity {
    [BepInPlugin("balrond.astafaraios.Runeforging", "Runeforging", Version)]
    public class Launch : BaseUnityPlugin {
#if LEGACY
        public const string Version = "1.0.3";
#else
        public const string Version = "1.1.5";
#endif
        private Harmony harmony;
        private void Awake() {
            harmony = new Harmony("balrond.astafaraios.Runeforging");
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"), prefix: new HarmonyMethod(typeof(Launch), nameof(BuildList)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"), postfix: new HarmonyMethod(typeof(Launch), nameof(ShowCost)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "OnCraftPressed"), prefix: new HarmonyMethod(typeof(Launch), nameof(Improve)));
        }
        private void OnDestroy() { harmony.UnpatchSelf(); }

        private static bool BuildList(InventoryGui __instance, bool focusView) {
            if (!ImproveUIState.Active) return true;
            ImproveUI.BuildImproveList(__instance, focusView);
            return false;
        }
        private static void ShowCost(InventoryGui __instance, Player player) {
            ItemDrop.ItemData item = __instance.m_selectedRecipe.ItemData;
            if (!ImproveUIState.Active || item == null) return;
            List<ImproveCostEntry> cost = ImproveCost.GetCost(item);
            for (int i = 0; i < cost.Count && i < __instance.m_recipeRequirementList.Length; i++)
                ImproveUI.SetupCostRequirement(__instance.m_recipeRequirementList[i].transform, player, cost[i]);
        }
        private static bool Improve(InventoryGui __instance) {
            if (!ImproveUIState.Active) return true;
            ImproveUIState.IsImproving = true;
            try { ImproveUI.CompleteImprove(__instance, Player.m_localPlayer); }
            finally { ImproveUIState.IsImproving = false; }
            return false;
        }
    }
}
