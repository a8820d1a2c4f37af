/*
 * Wraps the optional backpack API for crafting payment. Its static methods are bound once by name
 * into delegates, and each delegate is left null when the loaded API lacks that method, so the
 * properties fall back to defaults and TryGet chooses between two access rules.
 * BeginCheckedPayment and EndCheckedPayment form a Harmony __state prefix/postfix pair that shares
 * a per-thread depth counter, so native backpack crafting is suppressed once for the outermost
 * payment and restored only when that call ends.
 */
using System;
using System.Linq;
using System.Reflection;
using AdventureBackpacks.API;
using AzuCraftyBoxes;
using HarmonyLib;
using UnityEngine;
using static Plugin;

internal static class BackpackAccess
{
    private static readonly Func<bool> CraftEnabled = Bind<bool>("IsCraftFromBackpackEnabled");
    private static readonly Func<bool> LeaveOne = Bind<bool>("IsLeaveOneItemInBackpackEnabled");
    private static readonly Func<string> Priority = Bind<string>("GetConsumptionPriority");
    private static readonly Action<string> Suppress = BindAction("SuppressNativeCrafting");
    private static readonly Action<string> Unsuppress = BindAction("UnsuppressNativeCrafting");
    /// <summary>
    /// Nesting count on this thread. Only the 0 to 1 and 1 to 0 transitions call Suppress or
    /// Unsuppress, so a nested call taking depth from 1 to 2 leaves suppression in place.
    /// </summary>
    [ThreadStatic] private static int paymentDepth;

    private static Action<string> BindAction(string name)
    {
        var method = typeof(ABAPI).GetMethod(name, new[] { typeof(string) });
        return method == null ? null : (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), method);
    }

    internal static void BeginCheckedPayment(out bool __state)
    {
        // __state records whether this call took part, so EndCheckedPayment decrements only for
        // calls that incremented.
        __state = RuneforgingApi.Active && ABAPI.IsLoaded() && Suppress != null && Unsuppress != null;
        if (__state && paymentDepth++ == 0)
            Suppress(Id);
    }

    internal static void EndCheckedPayment(bool __state)
    {
        if (__state && --paymentDepth == 0)
            Unsuppress(Id);
    }

    private static Func<T> Bind<T>(string name)
    {
        var method = typeof(ABAPI).GetMethod(name, Type.EmptyTypes);
        return method == null ? null : (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), method);
    }
    /// <summary>
    /// When the API has IsCraftFromBackpackEnabled, TryGet treats it as the newer API and trusts it
    /// without the nearby-container check.
    /// </summary>
    internal static bool Modern => CraftEnabled != null;
    internal static bool KeepOne => LeaveOne?.Invoke() ?? false;
    internal static bool First => Priority?.Invoke() == "BackpackFirst";

    internal static bool TryGet(Player player, out Inventory inventory)
    {
        inventory = null;
        if (!player || !ABAPI.IsLoaded() || !ABAPI.IsBackpackEquipped(player))
            return false;
        if (CraftEnabled != null && !CraftEnabled())
            return false;
        if (!ABAPI.TryGetEquippedBackpackInventory(player, out inventory) || inventory == null)
            return false;
        if (CraftEnabled != null)
            return true;
        // Without the newer API, the backpack counts only when container storage is in use and its
        // inventory is one of the nearby containers within the configured range.
        var candidate = inventory;
        if (Plugin.UseStorage(player.GetInventory()) &&
            AzuCraftyBoxes.API.GetNearbyContainers(player, AzuCraftyBoxesPlugin.mRange.Value)
                .Any(c => c != null && c.GetInventory() == candidate))
            return true;
        // The out value is cleared so a false result never hands back the backpack inventory.
        inventory = null;
        return false;
    }
}
