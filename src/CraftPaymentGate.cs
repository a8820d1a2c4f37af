/*
 * Rewrites the crafting method's IL so that payment happens before the item is produced. Insert
 * finds three anchors and redirects the original resource consumption and cheat check to
 * FinishResources and MaterialsCheated. It then inserts a call to PayBeforeOutput just before the
 * output section, and the method returns when that call reports failure. PayBeforeOutput builds
 * and commits a payment plan and stores it, with the cheat result, in the current
 * SingleIngredientPayment scope. The two redirected calls then read that scope, so the original
 * consumption is skipped and the recorded cheat flag is reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

internal static class CraftPaymentGate
{
    private static readonly System.Reflection.FieldInfo RecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    private static readonly System.Reflection.FieldInfo UpgradeField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    private static readonly System.Reflection.FieldInfo MultiField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
    private static readonly System.Reflection.FieldInfo AmountField = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");

    internal static void Insert(List<CodeInstruction> result, CodeInstruction selected, CodeInstruction amount, ILGenerator generator)
    {
        var variant = result.Where(i => i.LoadsField(AccessTools.Field(typeof(InventoryGui), "m_craftVariant"))).ToArray();
        var consume = result.Where(i => i.Calls(AccessTools.Method(typeof(Player), "ConsumeResources"))).ToArray();
        var cheated = result.Where(i => i.Calls(AccessTools.Method(typeof(Inventory), "ItemCheated", new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) }))).ToArray();
        // Each anchor must appear exactly once and the method must have no exception blocks.
        // Otherwise the layout is unknown, and the patch throws instead of inserting at a guessed
        // position.
        if (variant.Length != 1 || consume.Length != 1 || cheated.Length != 1 || result.Any(i => i.blocks.Count != 0))
            throw new InvalidOperationException("Unrecognized crafting transaction boundary");
        // The output section is taken to start one instruction before the m_craftVariant read, at
        // the ldarg.0 that loads the InventoryGui instance for it.
        var outputStart = result.IndexOf(variant[0]) - 1;
        if (result[outputStart].opcode != OpCodes.Ldarg_0)
            throw new InvalidOperationException("Unrecognized crafting output boundary");
        // A static call with the same argument shape leaves the stack unchanged, because the
        // instance argument becomes the first parameter.
        consume[0].opcode = OpCodes.Call;
        consume[0].operand = AccessTools.Method(typeof(CraftPaymentGate), nameof(FinishResources));
        cheated[0].opcode = OpCodes.Call;
        cheated[0].operand = AccessTools.Method(typeof(CraftPaymentGate), nameof(MaterialsCheated));
        var label = generator.DefineLabel();
        var start = result[outputStart];
        // Labels move from the old start to the inserted block, so branches that reached the
        // output now run the payment check first. The old start receives the new label as the
        // success target.
        var marked = new CodeInstruction(OpCodes.Ldarg_0);
        marked.labels.AddRange(start.labels);
        start.labels.Clear();
        start.labels.Add(label);
        // The inserted sequence passes gui, player, selected and amount. A true result jumps to
        // the original output code, and false returns before anything is produced.
        result.InsertRange(outputStart, new[]
        {
            marked,
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(selected.opcode, selected.operand),
            new CodeInstruction(amount.opcode, amount.operand),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CraftPaymentGate), nameof(PayBeforeOutput))),
            new CodeInstruction(OpCodes.Brtrue, label),
            new CodeInstruction(OpCodes.Ret)
        });
    }

    private static bool PayBeforeOutput(InventoryGui gui, Player player, ItemDrop.ItemData selected, int amount)
    {
        // Free crafting skips payment and leaves the scope without a plan, so the redirected calls
        // fall back to the original behaviour.
        if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            return true;
        var scope = SingleIngredientPayment.Current;
        // A missing scope, or one already paid, throws instead of charging a second time.
        if (scope == null || scope.Paid)
            throw new InvalidOperationException("Invalid crafting transaction scope");
        var target = (Recipe)RecipeField.GetValue(gui);
        var variant = (ItemDrop.ItemData)UpgradeField.GetValue(gui);
        var station = player.GetCurrentCraftingStation();
        var upgrader = station && station.m_upgrader;
        // At an upgrader station the recipe needs at least one upgrader resource with an item;
        // otherwise crafting is refused.
        if (upgrader && !target.m_resources.Any(r => r.m_upgraderResource && r.m_resItem))
            return false;
        // Quality level is 1 for a new craft, or the upgraded item's quality plus one, e.g. 3 when
        // upgrading a quality 2 item.
        var qualityLevel = variant == null ? 1 : variant.m_quality + 1;
        var count = (bool)MultiField.GetValue(gui) ? (int)AmountField.GetValue(gui) : 1;
        // With a selected ingredient, the cost is only that item at the given amount and its own
        // quality, not the recipe's requirement list.
        var costs = selected == null
            ? InventoryPaymentPlan.Requirements(target.m_resources, qualityLevel, count, upgrader)
            : new[] { new InventoryPaymentPlan.Cost { Item = selected.m_dropPrefab.GetComponent<ItemDrop>(), Amount = amount, Quality = selected.m_quality } };
        // chestsOnly is set when the selected item is not in the player inventory and the newer
        // backpack API offers no usable backpack.
        var chestsOnly = selected != null && !player.GetInventory().ContainsItem(selected) && (!BackpackAccess.Modern || !BackpackAccess.TryGet(player, out _));
        var plan = InventoryPaymentPlan.Create(player, costs, chestsOnly);
        // The cheat flag is recorded before Commit, so MaterialsCheated later returns this value
        // instead of checking the inventory again.
        scope.Cheated = player.GetInventory().ItemCheated(target.m_resources, -1, true);
        if (plan == null || !plan.Commit(false))
            return false;
        scope.Plan = plan;
        scope.Paid = true;
        return true;
    }
    private static bool MaterialsCheated(Inventory inventory, Piece.Requirement[] resources, int quality, bool worldLevel)
    {
        // Without a committed plan, the original check runs unchanged.
        if (SingleIngredientPayment.Current?.Plan == null)
            return inventory.ItemCheated(resources, quality, worldLevel);
        return SingleIngredientPayment.Current.Cheated;
    }

    private static void FinishResources(Player player, Piece.Requirement[] resources, int quality, int itemQuality, int multiplier)
    {
        // With a committed plan, PayBeforeOutput has already taken the materials, so the original
        // consumption is skipped to avoid charging again.
        if (SingleIngredientPayment.Current?.Plan == null)
            player.ConsumeResources(resources, quality, itemQuality, multiplier);
    }
}
