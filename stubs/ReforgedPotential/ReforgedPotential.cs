// Stand-in for the ReforgedPotential mod 2.0.4: its DoCrafting prefix reads the current crafting station
// without a null check and logs a diagnostic naming it.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ReforgedPotential {
    [BepInPlugin("akuichi.ReforgedPotential", "ReforgedPotential", "2.0.4")]
    public class ReforgedPotential : BaseUnityPlugin {
        private Harmony harmony;
        private void Awake() {
            harmony = new Harmony("akuichi.ReforgedPotential");
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
                prefix: new HarmonyMethod(typeof(InventoryGuiPatch), nameof(InventoryGuiPatch.DoCraftingPrefix)));
        }
        private void OnDestroy() { harmony.UnpatchSelf(); }

        public static class InventoryGuiPatch {
            public static bool DoCraftingPrefix(InventoryGui __instance, Player player, ItemDrop.ItemData ___m_craftUpgradeItem) {
                CraftingStation station = player.GetCurrentCraftingStation();
                string action = station.m_upgrader && ___m_craftUpgradeItem != null ? "Reforging" : "Crafting";
                Debug.Log("[ReforgedPotential] " + action + " at " + station.name);
                return true;
            }
        }
    }
}
