/*
 * Registers a BepInEx plugin whose Awake installs five independent Harmony instances, each in its
 * own try block, so a failure unpatches and logs only that group. The ReforgedPotential station
 * guard comes first, then the MultiCraft count prefix; if that prefix fails, Awake returns before
 * any later group. Payment patches need AzuCraftyBoxes 1.8.19 exactly. Improve support branches on
 * the Runeforging version: 1.1.5 uses ModernImprove, 1.0.3 uses the legacy transpiler and postfix,
 * and any other version is left alone. OnDestroy removes every group and clears ModernImprove's
 * state last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using AzuCraftyBoxes;
using AzuCraftyBoxes.IContainers;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;

[BepInPlugin(Id, "Crafting Storage Compatibility", "1.1.2")]
[BepInDependency("maximods.valheim.multicraft", "1.5.0")]
[BepInDependency("Azumatt.AzuCraftyBoxes", "1.8.19")]
[BepInDependency("balrond.astafaraios.Runeforging", "1.0.3")]
[BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("randyknapp.mods.epicloot", "0.14.13")]
// ReforgedPotential is not a required dependency; other versions are deliberately not hot-patched.
[BepInDependency("akuichi.ReforgedPotential", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "local.multicraft.azucraftyboxes.compatibility";
    private Harmony harmony, improveHarmony, interactionHarmony, paymentHarmony, stationHarmony;
    /// <summary>
    /// Bound to AzuCraftyBoxes' ShouldPrevent in Awake. UseStorage and CountAvailable call it
    /// without a null check, and it is assigned before any patch that reaches them is installed.
    /// </summary>
    private static Func<bool> shouldPrevent;

    private void Awake() {
        try {
            stationHarmony = new Harmony(Id + ".station");
            // Install returns false when ReforgedPotential is absent or is another version, and
            // then nothing is logged.
            if (ReforgedStationGuard.Install(stationHarmony))
                Logger.LogInfo("Corrected ReforgedPotential nullable crafting-station accesses.");
        }
        catch (Exception e) {
            stationHarmony?.UnpatchSelf();
            Logger.LogWarning("ReforgedPotential station guard was not installed: " + e.Message);
        }

        try {
            Type misc = typeof(AzuCraftyBoxesPlugin).Assembly.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", true);
            // CreateDelegate throws when ShouldPrevent does not fit Func<bool>, which sends the
            // whole block to its catch.
            shouldPrevent = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
                AccessTools.Method(misc, "ShouldPrevent"));
            object multiInstance = Chainloader.PluginInfos["maximods.valheim.multicraft"].Instance;
            Type helper = multiInstance.GetType().Assembly.GetType("MultiCraft.Helper", true);
            MethodInfo target = AccessTools.Method(helper, "GetAvailableItems", new[] { typeof(string) });
            if (target == null) throw new MissingMethodException("MultiCraft.Helper.GetAvailableItems");
            harmony = new Harmony(Id);
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(Plugin), "CountAvailable"));
            Logger.LogInfo("Enabled MultiCraft storage counts.");
        }
        catch (Exception e) {
            harmony?.UnpatchSelf();
            Logger.LogError("Could not enable MultiCraft storage counts. " + e);
            // Returning here skips the payment and Improve groups.
            return;
        }

        try {
            // Exact version equality, so any other AzuCraftyBoxes version, older or newer, only
            // logs a warning.
            if (Chainloader.PluginInfos["Azumatt.AzuCraftyBoxes"].Metadata.Version == new Version(1, 8, 19)) {
                paymentHarmony = new Harmony(Id + ".payment");
                SingleIngredientPayment.Install(paymentHarmony);
                Logger.LogInfo("Enabled checked crafting payment before output creation; recipe previews cannot queue charges.");
            }
            else Logger.LogWarning("Azu version not verified for the single-ingredient payment fix; payment patches skipped.");
        }
        catch (Exception e) {
            paymentHarmony?.UnpatchSelf();
            Logger.LogError("Could not enable single-ingredient payment protection; all payment patches removed. " + e);
        }

        try {
            Version runeforging = Chainloader.PluginInfos["balrond.astafaraios.Runeforging"].Metadata.Version;
            // Bind runs only for the two known versions. ModernImprove.Install reads
            // RuneforgingApi.CostType, so Bind has to come before it.
            if (runeforging == new Version(1, 1, 5) || runeforging == new Version(1, 0, 3))
                RuneforgingApi.Bind(Chainloader.PluginInfos["balrond.astafaraios.Runeforging"].Instance.GetType().Assembly);
            // Created before the version branches so the catch below can unpatch whatever this
            // group added.
            improveHarmony = new Harmony(Id + ".improve");
            if (runeforging == new Version(1, 1, 5)) {
                ModernImprove.Install(improveHarmony);
                InstallInteraction();
                Logger.LogInfo("Enabled Runeforging 1.1.5 vanilla-contract adapter and Improve counts; protected Improve methods untouched.");
                return;
            }
            // Unknown versions get no Improve patches and no interaction fixes. RuneforgingApi
            // stays unbound, so its Active flag reads false.
            if (runeforging != new Version(1, 0, 3)) {
                Logger.LogWarning("Runeforging " + runeforging?.ToString() + " has not been verified. Keeping MultiCraft support; leaving Improve to Runeforging.");
                return;
            }
            // Legacy order is payment patches, then the inventory transpiler, then the count
            // postfix; a throw at any step unpatches all of improveHarmony.
            LegacyImprovePayment.Install(improveHarmony);
            PatchImprove("SetupCostRequirement", RuneforgingApi.UiType);
            // Harmony binds the postfix's elementRoot, player and entry parameters to the patched
            // method's parameters of the same names.
            improveHarmony.Patch(AccessTools.Method(RuneforgingApi.UiType, "SetupCostRequirement"),
                postfix: new HarmonyMethod(typeof(Plugin), "ShowImproveCount"));
            Logger.LogInfo("Enabled MultiCraft stock counts and Runeforging Improve storage support. Radius/access/toggle inherited from AzuCraftyBoxes.");
            InstallInteraction();
        }
        catch (Exception e) {
            improveHarmony?.UnpatchSelf();
            Logger.LogError("Could not enable Improve compatibility; MultiCraft support remains enabled. " + e);
        }
    }
    private void InstallInteraction() {
        try {
            interactionHarmony = new Harmony(Id + ".interaction");
            ImproveInteraction.Install(interactionHarmony);
            Logger.LogInfo("Improve keeps the selected item and uses one improvement per click; MultiCraft batches remain in Craft.");
        }
        catch (Exception e) {
            interactionHarmony?.UnpatchSelf();
            Logger.LogError("Could not enable Improve UI fixes; storage integration remains enabled. " + e);
        }
    }


    private void PatchImprove(string method, Type type) {
        improveHarmony.Patch(AccessTools.Method(type, method), transpiler: new HarmonyMethod(typeof(Plugin), "RedirectImproveInventory"));
    }
    /// <summary>
    /// Rewrites the Inventory.CountItems or RemoveItem call in the target into a static call on
    /// this class. The instance receiver becomes the static method's first parameter, so the stack
    /// stays the same. Exactly one such call must be found across both kinds; otherwise the
    /// exception names the method and the count found.
    /// </summary>
    private static IEnumerable<CodeInstruction> RedirectImproveInventory(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        List<CodeInstruction> result = new List<CodeInstruction>();
        foreach (CodeInstruction instruction in instructions) result.Add(new CodeInstruction(instruction));
        MethodInfo count = AccessTools.Method(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) });
        MethodInfo remove = AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
        int patched = 0;
        foreach (CodeInstruction instruction in result) {
            string target = instruction.Calls(count) ? "CountImproveMaterial" : instruction.Calls(remove) ? "RemoveImproveMaterial" : null;
            if (target == null) continue;
            instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(Plugin), target); ++patched;
        }
        if (patched != 1) throw new InvalidOperationException("Unexpected Improve method: " + original.Name + " (" + patched + " inventory calls)");
        return result;
    }
    internal static bool UseStorage(Inventory inventory) {
        // True only for the local player's own inventory while ShouldPrevent is false, so other
        // inventories keep plain behaviour.
        return Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory() && !shouldPrevent();
    }
    private static int CountImproveMaterial(Inventory inventory, string name, int quality, bool matchWorldLevel) {
        // Falls back to the plain inventory count only when storage is not in use and
        // BackpackAccess finds no backpack. Otherwise it counts through InventoryPaymentPlan for
        // the local player, which receives neither the quality nor the world-level argument.
        if (!UseStorage(inventory) && !BackpackAccess.TryGet(Player.m_localPlayer, out _))
            return inventory.CountItems(name, quality, matchWorldLevel);
        return InventoryPaymentPlan.CountAvailable(Player.m_localPlayer, name);
    }
    private static void RemoveImproveMaterial(Inventory inventory, string name, int amount, int quality, bool worldLevelBased) {
        // UseStorage alone chooses between the storage-wide RemoveItem and the plain inventory
        // one.
        if (UseStorage(inventory)) EpicLoot_UnityLib.InventoryManagement.Instance.RemoveItem(name, amount);
        else inventory.RemoveItem(name, amount, quality, worldLevelBased);
    }

    internal static void ShowImproveCount(Transform elementRoot, Player player, object entry) {
        if (player == null || entry == null) return;
        ItemDrop resource = RuneforgingApi.Resource(entry);
        if (resource == null) return;
        // Each requirement slot needs a child named res_amount holding a TMP_Text, and slots
        // without one are left as they are.
        TMP_Text label = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (label == null) return;
        // These quality and world-level arguments only reach the plain-inventory fallback in
        // CountImproveMaterial.
        int available = CountImproveMaterial(player.GetInventory(), resource.m_itemData.m_shared.m_name, -1, true);
        // Shows required over available; for example, 3 required and 12 available gives 3/12. Auto
        // sizing between 10 and 16 lets wider text shrink.
        label.text = RuneforgingApi.Amount(entry) + "/" + available;
        label.enableAutoSizing = true; label.fontSizeMin = 10f; label.fontSizeMax = 16f;
    }
    /// <summary>
    /// Harmony prefix on MultiCraft's GetAvailableItems, where returning false skips the original
    /// and uses __result. The original still runs when there is no local player, or when
    /// ShouldPrevent is true and BackpackAccess finds no backpack.
    /// </summary>
    private static bool CountAvailable(string itemName, ref int __result) {
        if (Player.m_localPlayer == null || (shouldPrevent() && !BackpackAccess.TryGet(Player.m_localPlayer, out _) )) return true;
        __result = InventoryPaymentPlan.CountAvailable(Player.m_localPlayer, itemName);
        return false;
    }
    private void OnDestroy() {
        stationHarmony?.UnpatchSelf();
        paymentHarmony?.UnpatchSelf();
        interactionHarmony?.UnpatchSelf();
        ImproveInteraction.RestoreControls();
        improveHarmony?.UnpatchSelf();
        harmony?.UnpatchSelf();
        ModernImprove.Cleanup();
    }
}
