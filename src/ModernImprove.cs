/*
 * Adapts the Runeforging Improve resource service to the four-argument Player.HaveRequirements and
 * sends its requirement checks and payments through InventoryPaymentPlan, so nearby storage counts
 * toward Improve. Install resolves the service from the assembly that RuneforgingApi.Bind loaded,
 * so Bind must run first. It then transpiles three service methods, wraps the crafting-panel
 * methods in BackpackAccess's checked-payment prefix and finalizer, and adds the ShowCounts
 * postfix. Last, it makes the service resolve its contract again through the patched lookup. Each
 * transpiler counts its rewrites and throws on any other count, which rejects the patch instead of
 * leaving half-rewritten code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using AzuCraftyBoxes.IContainers;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class ModernImprove {
    /// <summary>
    /// The four-parameter overload is looked up explicitly. FixContractLookup makes the service
    /// load this field in place of its own HaveRequirementsMethod, and InvokeRequirements compares
    /// against it.
    /// </summary>
    internal static readonly MethodInfo HaveMethod =
        AccessTools.Method(typeof(Player), "HaveRequirements", new[] {
            typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
    private static readonly MethodInfo InvokeMethod =
        AccessTools.Method(typeof(MethodBase), "Invoke", new[] { typeof(object), typeof(object[]) });
    private static readonly FieldInfo SelectedRecipe =
        AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    /// <summary>
    /// Cached on the first ShowCounts call from the runtime type of the selected recipe object, and
    /// cleared by Cleanup.
    /// </summary>
    private static PropertyInfo selectedItem;
    private static Type service;

    internal static void Install(Harmony harmony) {
        if (HaveMethod == null || SelectedRecipe == null)
            throw new MissingMethodException("Unsupported Valheim recipe API");
        // GetType with true throws when the service type is absent, so Install stops here instead
        // of carrying a null type into the patches.
        service = RuneforgingApi.CostType.Assembly.GetType(
            "BalrondItemRarity.Resources.ImproveResourceService", true);
        Patch(harmony, service, "ResolveExternalContract", "FixContractLookup");
        Patch(harmony, service, "ExternalHasRequirements", "FixRequirementInvocation");
        Patch(harmony, service, "ExternalConsume", "FixConsumptionInvocation");

        // EndCheckedPayment sits in the finalizer slot, so it runs even when the wrapped method
        // throws. The priorities place the begin step first and the end step last among other
        // patches on the same methods.
        foreach (string method in new[] { "UpdateRecipe", "UpdateCraftingPanel", "OnCraftPressed" })
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), method), 
                new HarmonyMethod(typeof(BackpackAccess), "BeginCheckedPayment") { priority = Priority.First }, null, null,
                new HarmonyMethod(typeof(BackpackAccess), "EndCheckedPayment") { priority = Priority.Last });
        foreach (string method in new[] { "UpdateRecipe", "UpdateCraftingPanel" })
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), method), null,
                new HarmonyMethod(typeof(ModernImprove), "ShowCounts") { priority = Priority.Last });

        // This must come after the three transpilers, so the service resolves its contract with
        // the patched ResolveExternalContract, which now reads HaveMethod.
        AccessTools.Method(service, "RefreshExternalContract").Invoke(null, null);
    }
    private static void Patch(Harmony harmony, Type type, string method, string transpiler) {
        MethodInfo target = AccessTools.Method(type, method);
        if (target == null) throw new MissingMethodException(type.FullName, method);
        harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ModernImprove), transpiler));
    }
    internal static IEnumerable<CodeInstruction> FixContractLookup(
        IEnumerable<CodeInstruction> instructions) {
        // Each instruction is cloned with its labels, and only the clones are edited.
        List<CodeInstruction> result = instructions.Select(i => new CodeInstruction(i)).ToList();
        int replaced = 0;
        foreach (CodeInstruction instruction in result) {
            if (instruction.opcode != OpCodes.Ldsfld) continue;
            FieldInfo field = instruction.operand as FieldInfo;
            if (field == null || field.Name != "HaveRequirementsMethod") continue;
            if (field.DeclaringType?.FullName != "BalrondItemRarity.Resources.ImproveResourceService") continue;
            instruction.operand = AccessTools.Field(typeof(ModernImprove), "HaveMethod");
            replaced++;
        }
        // Exactly three loads of the service's field must be redirected; any other count throws
        // and the patch is rejected.
        if (replaced != 3)
            throw new InvalidOperationException("Unsupported Runeforging contract lookup: " + replaced);
        return result;
    }
    internal static IEnumerable<CodeInstruction> FixRequirementInvocation(
        IEnumerable<CodeInstruction> instructions) {
        return ReplaceInvoke(instructions, "InvokeRequirements", 1);
    }
    internal static IEnumerable<CodeInstruction> FixConsumptionInvocation(
        IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> result = ReplaceInvoke(instructions, "InvokeConsumption", 2).ToList();
        // Each InvokeConsumption call site (two after ReplaceInvoke) must be followed by pop then
        // ldc.i4.1, so the original discarded Invoke's result and pushed true. Turning both into
        // nop leaves InvokeConsumption's bool on the stack in place of the constant, so the
        // service returns the real payment outcome. Labels on either instruction are refused
        // because a branch landing there would find a different stack.
        foreach (int index in Enumerable.Range(0, result.Count).Where(i =>
            result[i].Calls(AccessTools.Method(typeof(ModernImprove), "InvokeConsumption")))) {
            if (result[index + 1].opcode != OpCodes.Pop || result[index + 2].opcode != OpCodes.Ldc_I4_1
                || result[index + 1].labels.Count != 0 || result[index + 2].labels.Count != 0)
                throw new InvalidOperationException("Unrecognized Improve payment result");
            result[index + 1].opcode = OpCodes.Nop;
            result[index + 2].opcode = OpCodes.Nop;
        }
        return result;
    }
    private static IEnumerable<CodeInstruction> ReplaceInvoke(IEnumerable<CodeInstruction> instructions,
        string replacement, int expected) {
        List<CodeInstruction> result = instructions.Select(i => new CodeInstruction(i)).ToList();
        int replaced = 0;
        foreach (CodeInstruction instruction in result) {
            // Invoke is an instance method taking (this, object, object[]). A static call with
            // (MethodBase, object, object[]) consumes the same three stack values, so only the
            // opcode and operand change.
            if (!instruction.Calls(InvokeMethod)) continue;
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(ModernImprove), replacement);
            replaced++;
        }
        if (replaced != expected)
            throw new InvalidOperationException("Unsupported Runeforging invocation: " + replacement + " / " + replaced);
        return result;
    }

    // These wrappers exactly preserve ExternalHasRequirements/ExternalConsume argument counts.
    private static object InvokeRequirements(MethodBase method, object target, object[] args) {
        // Returns a boxed bool because the replaced Invoke returned object. A non-null payment
        // plan for the requirements means the player can pay. Any call that is not HaveMethod on a
        // Player with three arguments and a requirement array throws.
        if (method != HaveMethod || !(target is Player player) || args.Length != 3 || !(args[0] is Piece.Requirement[] requirements))
            throw new InvalidOperationException("Unexpected Improve requirements contract");
        return InventoryPaymentPlan.Create(player, InventoryPaymentPlan.Requirements(requirements, 1, 1, false), false) != null;
    }
    /// <summary>
    /// Returns bool rather than object, because FixConsumptionInvocation removes the original pop
    /// and constant so this value is what the service sees. A missing plan or a failed Commit gives
    /// false.
    /// </summary>
    private static bool InvokeConsumption(MethodBase method, object target, object[] args) {
        if (!(target is Player player) || !(args[0] is Piece.Requirement[] requirements))
            throw new InvalidOperationException("Unexpected Improve consumption contract");
        InventoryPaymentPlan plan = InventoryPaymentPlan.Create(player, InventoryPaymentPlan.Requirements(requirements, 1, 1, false), false);
        return plan != null && plan.Commit(true);
    }

    /// <summary>
    /// Sums the player's inventory and each distinct container, skipping null containers, repeated
    /// containers and containers whose inventory is already counted, the player's own included. A
    /// container with a null inventory is still counted through ItemCount. Example: player holds 5,
    /// container A holds 3 and is listed twice, container B shares A's inventory: 5 + 3 = 8. The
    /// checked addition throws OverflowException instead of wrapping.
    /// </summary>
    internal static int CountUncached(Player player, List<IContainer> containers, string name) {
        int total = player.GetInventory().CountItems(name);
        HashSet<Inventory> counted = new HashSet<Inventory> { player.GetInventory() };
        HashSet<IContainer> containerSeen = new HashSet<IContainer>();
        foreach (IContainer container in containers) {
            if (container == null || !containerSeen.Add(container)) continue;
            Inventory inventory = container.GetInventory();
            // Never count one inventory twice.
            if (inventory != null && !counted.Add(inventory)) continue;
            total = checked(total + container.ItemCount(name));
        }
        return total;
    }
    private static void ShowCounts(InventoryGui __instance) {
        Player player = Player.m_localPlayer;
        // Nothing is rewritten while an improvement is running, while the Runeforging UI is
        // inactive, or while the recipe icon is hidden.
        if (!RuneforgingApi.Active || RuneforgingApi.IsImproving || player == null ||
            __instance == null || !__instance.m_recipeIcon.enabled) return;
        // The selected recipe field is read as object, and the ItemData property is found on
        // whatever type it holds at run time.
        object recipe = SelectedRecipe.GetValue(__instance);
        if (recipe == null) return;
        selectedItem = selectedItem ?? recipe.GetType().GetProperty("ItemData");
        ItemDrop.ItemData item = selectedItem?.GetValue(recipe, null) as ItemDrop.ItemData;
        if (item == null) return;
        System.Collections.IList cost = RuneforgingApi.GetCost(item);
        // Stops at the shorter of the cost list and the requirement slots, so costs beyond the
        // panel's slots get no count.
        for (int i = 0; i < cost.Count && i < __instance.m_recipeRequirementList.Length; i++)
            Plugin.ShowImproveCount(__instance.m_recipeRequirementList[i].transform, player, cost[i]);
    }
    /// <summary>
    /// Runs after the transpilers are removed, so the service resolves its own contract again
    /// instead of keeping the adapter's.
    /// </summary>
    internal static void Cleanup() {
        if (service != null) AccessTools.Method(service, "RefreshExternalContract").Invoke(null, null);
        // With service cleared, a second Cleanup call does nothing.
        service = null;
        selectedItem = null;
    }
}
