/*
 * Plans and applies payment of item costs drawn from the player's inventory, an optional backpack
 * and nearby storage containers. Create walks each cost over the ordered sources and records
 * reservations as Debit entries without touching any stack. Commit then rechecks every Debit
 * against live state and only afterwards subtracts stacks, and Notify saves or signals each
 * touched inventory. LegacyImprovePayment hooks a legacy improve routine through Harmony so that
 * its cost check and its consumption both go through a plan, and a failed payment takes the
 * routine's missing-material branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using AzuCraftyBoxes;
using HarmonyLib;
using MultiCraft;
using UnityEngine;

internal sealed class InventoryPaymentPlan
{
    private readonly Player player;
    private readonly bool storage;
    /// <summary>
    /// These flags make Commit and Notify each take effect at most once per plan.
    /// </summary>
    private bool committed;
    private bool notified;
    private readonly List<Debit> debits = new List<Debit>();
    /// <summary>
    /// keepOne and worldLevel are captured when the plan is built, so Commit can refuse if either
    /// changed between planning and paying.
    /// </summary>
    private readonly bool keepOne = BackpackAccess.KeepOne;
    private readonly int worldLevel = Game.m_worldLevel;
    private InventoryPaymentPlan(Player player, bool storage) { this.player = player; this.storage = storage; }
    private sealed class Source { internal Inventory Inventory; internal AzuCraftyBoxes.IContainers.IContainer Container; internal bool Backpack; }
    /// <summary>
    /// Before is the stack size at planning time, and Commit requires it to be unchanged. Amount
    /// grows when several costs reserve from the same item.
    /// </summary>
    private sealed class Debit { internal Source Source; internal ItemDrop.ItemData Item; internal int Before, Amount, Quality; internal string Name; }
    /// <summary>
    /// A Quality of -1 means any quality matches.
    /// </summary>
    internal sealed class Cost { internal ItemDrop Item; internal int Amount, Quality = -1; }
    /// <summary>
    /// Containers are matched by their exact full type name, so Sources skips every other container
    /// type.
    /// </summary>
    internal static bool Supported(AzuCraftyBoxes.IContainers.IContainer source) { string name = source.GetType().FullName; return name == "AzuCraftyBoxes.IContainers.VanillaContainer" || name == "AzuCraftyBoxes.IContainers.BackpackContainer" || name == "AzuCraftyBoxes.IContainers.GemBagContainer"; }
    private static List<Source> Sources(Player player, bool chestsOnly)
    {
        // seen starts with the player's own inventory, so a backpack or container that exposes the
        // same Inventory object is never counted twice.
        bool storage = Plugin.UseStorage(player.GetInventory()); List<Source> result = new List<Source>(); HashSet<Inventory> seen = new HashSet<Inventory> { player.GetInventory() };
        if (!chestsOnly) result.Add(new Source { Inventory = player.GetInventory() });
        // The backpack is placed first when BackpackAccess.First is set and after the player
        // inventory otherwise. Order matters because Create drains sources in list order.
        if (BackpackAccess.TryGet(player, out Inventory backpack) && seen.Add(backpack)) result.Insert(BackpackAccess.First ? 0 : result.Count, new Source { Inventory = backpack, Backpack = true });
        if (!storage) return result;
        IEnumerable<AzuCraftyBoxes.IContainers.IContainer> nearby = API.GetNearbyContainers(player, AzuCraftyBoxesPlugin.mRange.Value);
        foreach (AzuCraftyBoxes.IContainers.IContainer c in nearby)
        {
            if (c == null || !Supported(c)) continue;
            Inventory i = c.GetInventory();
            if (i != null && seen.Add(i)) result.Add(new Source { Inventory = i, Container = c });
        }
        return result;
    }
    /// <summary>
    /// Available passes container stock through the bound CheckAndDecrement and uses its result as
    /// the spendable count.
    /// </summary>
    private static readonly Func<int, int> Spendable = (Func<int, int>)Delegate.CreateDelegate(typeof(Func<int, int>), AccessTools.Method(typeof(AzuCraftyBoxes.Util.Functions.Boxes), "CheckAndDecrement"));
    /// <summary>
    /// This is an open-instance delegate, so its first argument is the Inventory the method runs
    /// on.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> Changed = (Action<Inventory, bool, bool>)Delegate.CreateDelegate(typeof(Action<Inventory, bool, bool>), AccessTools.Method(typeof(Inventory), "Changed"));
    /// <summary>
    /// Equipped items and items below the current world level are not counted, and a quality of -1
    /// counts every quality.
    /// </summary>
    private static int Stock(Source source, string name, int quality) => source.Inventory.GetAllItems().Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && i.m_worldLevel >= Game.m_worldLevel && !i.m_equipped).Sum(i => i.m_stack);
    /// <summary>
    /// With KeepOne set, a backpack holds back one item: a stock of 5 gives 4, and a stock of 0
    /// stays 0 through Math.Max.
    /// </summary>
    private static int Available(Source source, string name, int quality) { int stock = Stock(source, name, quality); return source.Backpack ? Math.Max(0, stock - (BackpackAccess.KeepOne ? 1 : 0)) : source.Container != null ? Spendable(stock) : stock; }
    internal static int CountAvailable(Player player, string name)
    {
        // A container is judged by the drop prefab of the first matching item. The checked
        // addition throws on overflow instead of wrapping.
        int total = 0; foreach (Source source in Sources(player, false)) { ItemDrop.ItemData item = source.Inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name); if (item != null && (source.Container == null || (item.m_dropPrefab && API.CanItemBePulled(source.Container.GetPrefabName(), item.m_dropPrefab.name)))) total = checked(total + Available(source, name, -1)); }
        return total;
    }
    internal static IEnumerable<Inventory> CandidateInventories(Player player) => Sources(player, false).Select(s => s.Inventory);
    internal static InventoryPaymentPlan Create(Player player, IEnumerable<Cost> costs, bool chestsOnly = false)
    {
        if (!player || costs == null) return null;
        InventoryPaymentPlan plan = new InventoryPaymentPlan(player, Plugin.UseStorage(player.GetInventory())); List<Source> sources = Sources(player, chestsOnly);
        // Descending order on a bool puts quality-specific costs first, so they claim
        // exact-quality items before any-quality costs draw on the same pool.
        foreach (Cost cost in costs.OrderByDescending(c => c.Quality >= 0))
        {
            // Costs of zero or less are skipped, and a cost with no item voids the whole plan.
            if (cost.Amount <= 0) continue; if (!cost.Item) return null;
            int remaining = cost.Amount; string name = cost.Item.m_itemData.m_shared.m_name;
            foreach (Source source in sources)
            {
                if (source.Container != null && !API.CanItemBePulled(source.Container.GetPrefabName(), cost.Item.gameObject.name)) continue;
                // Reservations already made on this source for the same name are subtracted. For
                // example, a stock of 10 with 6 already planned leaves a limit of 4.
                int planned = plan.debits.Where(d => d.Source.Inventory == source.Inventory && d.Name == name && (cost.Quality < 0 || d.Quality == cost.Quality)).Sum(d => d.Amount);
                int limit = Math.Max(0, Available(source, name, cost.Quality) - planned);
                int quota = Math.Min(remaining, limit);
                foreach (ItemDrop.ItemData item in source.Inventory.GetAllItems())
                {
                    if (item.m_shared.m_name != name || (cost.Quality >= 0 && item.m_quality != cost.Quality) || item.m_worldLevel < Game.m_worldLevel || item.m_equipped) continue;
                    Debit existing = plan.debits.FirstOrDefault(d => d.Item == item && d.Source.Inventory == source.Inventory);
                    // Only the unreserved part of a stack can be taken. For example, a stack of 20
                    // with 15 reserved and a quota of 8 takes 5.
                    int taken = Math.Min(quota, item.m_stack - (existing == null ? 0 : existing.Amount));
                    if (taken <= 0) continue;
                    if (existing == null) { existing = new Debit { Source = source, Item = item, Before = item.m_stack, Name = name, Quality = item.m_quality }; plan.debits.Add(existing); }
                    existing.Amount += taken; remaining -= taken; quota -= taken; if (quota == 0) break;
                }
                if (remaining == 0) break;
            }
            // Returning null here is harmless because no stack has been modified yet.
            if (remaining != 0) return null;
        }
        return plan;
    }
    internal bool Commit(bool notify = true)
    {
        // Commit refuses if it already ran, the player is gone, the world level changed, or
        // storage was in use at planning but no longer is.
        if (committed || !player || worldLevel != Game.m_worldLevel || (storage && !Plugin.UseStorage(player.GetInventory()))) return false;
        foreach (Debit debit in debits)
        {
            if (debit.Source.Backpack && (keepOne != BackpackAccess.KeepOne || !BackpackAccess.TryGet(player, out Inventory backpack) || backpack != debit.Source.Inventory)) return false;
            // Any drift in a debited item, such as a removal, a stack change, a rename or newly
            // equipping it, fails the whole commit before anything is subtracted.
            if (!debit.Source.Inventory.ContainsItem(debit.Item) || debit.Item.m_stack != debit.Before || debit.Item.m_shared.m_name != debit.Name || debit.Item.m_quality != debit.Quality || debit.Item.m_worldLevel < worldLevel || debit.Item.m_equipped || (debit.Source.Container != null && debit.Source.Container.GetInventory() != debit.Source.Inventory)) return false;
        }
        foreach (var group in debits.GroupBy(d => new { d.Source, d.Name }))
        {
            // Totals per source and name are rechecked against the current Available, so backpack
            // keep-one and container spendable limits still hold at payment time.
            if (group.Sum(d => d.Amount) > Available(group.Key.Source, group.Key.Name, -1)) return false;
        }
        committed = true;
        foreach (Debit debit in debits)
        {
            debit.Item.m_stack -= debit.Amount;
            // A stack that reaches zero is removed directly from the inventory's item list.
            if (debit.Item.m_stack == 0) debit.Source.Inventory.GetAllItems().Remove(debit.Item);
        }
        if (notify) Notify();
        return true;
    }
    internal void Notify()
    {
        if (!committed || notified) return;
        notified = true;
        // Each distinct inventory is notified once: containers are saved and other inventories
        // raise Changed. A failure is logged, and the remaining sources are still notified.
        foreach (Source source in debits.Select(d => d.Source).GroupBy(s => s.Inventory).Select(g => g.First()))
        {
            try { if (source.Container != null) source.Container.Save(); else Changed(source.Inventory, false, false); }
            catch (Exception ex) { UnityEngine.Debug.LogError("[CraftingStorageCompatibility] Paid inventory notification failed: " + ex); }
        }
    }
    /// <summary>
    /// The multiplied amount is checked, so an overflow throws. The upgrader flag chooses between
    /// upgrader and regular requirements.
    /// </summary>
    internal static IEnumerable<Cost> Requirements(Piece.Requirement[] requirements, int quality, int multiplier, bool upgrader = false) =>
        requirements.Where(r => r != null && r.m_resItem && r.m_upgraderResource == upgrader).Select(r => new Cost { Item = r.m_resItem, Amount = checked(r.GetAmount(quality) * multiplier) });
    internal static IEnumerable<Cost> Improve(System.Collections.IList costs)
    {
        // Costs are produced lazily, so they are read only when Create enumerates them.
        foreach (object cost in costs) yield return new Cost { Item = RuneforgingApi.Resource(cost), Amount = RuneforgingApi.Amount(cost) };
    }
}

internal static class LegacyImprovePayment
{
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(RuneforgingApi.CostType, "PlayerHasCost"), prefix: new HarmonyMethod(typeof(LegacyImprovePayment), nameof(Have)));
        harmony.Patch(AccessTools.Method(RuneforgingApi.CostType, "Consume"), prefix: new HarmonyMethod(typeof(LegacyImprovePayment), nameof(Consume)));
        harmony.Patch(AccessTools.Method(RuneforgingApi.UiType, "CompleteImprove"), transpiler: new HarmonyMethod(typeof(LegacyImprovePayment), nameof(RequirePayment)));
    }
    /// <summary>
    /// The prefix replaces the result with whether a full plan can be built, and returning false
    /// skips the original check.
    /// </summary>
    private static bool Have(Player player, System.Collections.IList cost, ref bool __result) { __result = InventoryPaymentPlan.Create(player, InventoryPaymentPlan.Improve(cost)) != null; return false; }
    internal static bool TryConsume(Player player, System.Collections.IList cost)
    {
        if (!player) return false;
        // The no-cost cheat or the no-craft-cost global key counts as success without taking any
        // items.
        if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
        InventoryPaymentPlan plan = InventoryPaymentPlan.Create(player, InventoryPaymentPlan.Improve(cost));
        return plan != null && plan.Commit();
    }
    /// <summary>
    /// A failed payment throws here, and a successful one returns false so the original consumption
    /// never runs.
    /// </summary>
    private static bool Consume(Player player, System.Collections.IList cost) { if (!TryConsume(player, cost)) throw new InvalidOperationException("Improve payment could not be completed"); return false; }

    internal static IEnumerable<CodeInstruction> RequirePayment(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        List<CodeInstruction> result = instructions.Select(i => new CodeInstruction(i)).ToList();
        CodeInstruction[] consumers = result.Where(i => i.Calls(AccessTools.Method(RuneforgingApi.CostType, "Consume"))).ToArray();
        CodeInstruction[] missing = result.Where(i => i.opcode == OpCodes.Ldstr && Equals(i.operand, "$msg_missingrequirement")).ToArray();
        if (consumers.Length != 1 || missing.Length != 1) throw new InvalidOperationException("Unrecognized legacy Improve completion");
        // The string load must be preceded by ldarg.1 and ldc.i4.2. The label goes on ldarg.1 so
        // that a jump enters at the start of that sequence.
        int start = result.IndexOf(missing[0]) - 2;
        if (start < 0 || result[start].opcode != OpCodes.Ldarg_1 || result[start + 1].opcode != OpCodes.Ldc_I4_2) throw new InvalidOperationException("Unrecognized legacy missing-material branch");
        Label notUpgraded = generator.DefineLabel();
        result[start].labels.Add(notUpgraded);
        int consumerIndex = result.IndexOf(consumers[0]);
        // The Consume call becomes a call to TryConsume, whose bool result feeds the Brfalse
        // inserted after it. When payment fails, control jumps to the missing-material branch.
        consumers[0].opcode = OpCodes.Call;
        consumers[0].operand = AccessTools.Method(typeof(LegacyImprovePayment), nameof(TryConsume));
        result.Insert(consumerIndex + 1, new CodeInstruction(OpCodes.Brfalse, notUpgraded));
        return result;
    }
}
