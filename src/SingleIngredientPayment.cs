using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

/// <summary>
/// Gives each DoCrafting call a transaction scope and hands CraftPaymentGate the selected single
/// ingredient, which may lie in the backpack or a nearby container when the inventory has none.
/// </summary>
internal static class SingleIngredientPayment
{
    internal sealed class Scope
    {
        internal bool Paid, Cheated;
        internal InventoryPaymentPlan Plan;
    }

    /// <summary>
    /// The scope of the DoCrafting call now running; null outside it.
    /// </summary>
    internal static Scope Current { get; private set; }

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
            prefix: new HarmonyMethod(typeof(SingleIngredientPayment), nameof(Open)),
            transpiler: new HarmonyMethod(typeof(SingleIngredientPayment), nameof(Transpile)),
            finalizer: new HarmonyMethod(typeof(SingleIngredientPayment), nameof(Close)));
        harmony.Patch(AccessTools.Method(typeof(Player), "GetFirstRequiredItem"),
            postfix: new HarmonyMethod(typeof(SingleIngredientPayment), nameof(FindInStorage)));
    }

    private static void Open() { Current = new Scope(); }

    /// <summary>
    /// Runs however DoCrafting ends. A paid plan notifies its inventories only now, after the output.
    /// </summary>
    private static void Close()
    {
        Current?.Plan?.Notify();
        Current = null;
    }

    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var result = instructions.Select(i => new CodeInstruction(i)).ToList();
        var selections = result.Where(i => i.Calls(AccessTools.Method(typeof(Player), "GetFirstRequiredItem"))).ToArray();
        var removal = result.Where(i => i.Calls(AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }))).ToArray();
        // The selection is the local stored from the one GetFirstRequiredItem call, and its amount
        // the out local passed to it.
        if (selections.Length != 1 || removal.Length != 1)
            throw new InvalidOperationException("Unrecognized single-ingredient selection");
        var first = result.IndexOf(selections[0]);
        if (first < 1 || !result[first + 1].IsStloc() ||
            (result[first - 1].opcode != OpCodes.Ldloca_S && result[first - 1].opcode != OpCodes.Ldloca))
            throw new InvalidOperationException("Unrecognized single-ingredient selection");
        removal[0].opcode = OpCodes.Call;
        removal[0].operand = AccessTools.Method(typeof(SingleIngredientPayment), nameof(RemoveSelected));
        CraftPaymentGate.Insert(result, CodeInstruction.LoadLocal(result[first + 1].LocalIndex()),
            CodeInstruction.LoadLocal(result[first - 1].LocalIndex()), generator);
        return result;
    }

    private static bool RemoveSelected(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // Once a plan has paid, the original removal is skipped so the ingredient is not charged
        // twice.
        return Current?.Plan != null || inventory.RemoveItem(item, amount);
    }

    /// <summary>
    /// Only for the local player's own inventory, and only when it has no such ingredient.
    /// </summary>
    private static void FindInStorage(Player __instance, Inventory inventory, Recipe recipe, int qualityLevel, ref int amount, ref ItemDrop.ItemData __result)
    {
        if (__result != null || __instance != Player.m_localPlayer || inventory != __instance.GetInventory()) return;
        foreach (var candidate in InventoryPaymentPlan.CandidateInventories(__instance))
            if (candidate != inventory && (__result = __instance.GetFirstRequiredItem(candidate, recipe, qualityLevel, out amount)) != null)
                return;
    }
}
