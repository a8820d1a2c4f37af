/*
 * Binds to the Runeforging Improve types by name and compiles expression-tree delegates for two
 * static state flags, the cost lookup, and the cost entry's Item and Amount fields, so callers
 * reach them without reflection on each call. Active and IsImproving read false until Bind has
 * run. GetCost, Resource and Amount call their delegates directly and need Bind first.
 */
using System;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

internal static class RuneforgingApi {
    internal static Type CostType, UiType, StateType;
    private static Func<bool> active;
    private static Func<bool> improving;
    private static Func<ItemDrop.ItemData, IList> costs;
    private static Func<object, ItemDrop> resource;
    private static Func<object, int> amount;
    internal static bool Active { get { return active != null && active(); } }
    internal static bool IsImproving { get { return improving != null && improving(); } }
    internal static IList GetCost(ItemDrop.ItemData item) { return costs(item); }
    internal static ItemDrop Resource(object entry) { return resource(entry); }
    internal static int Amount(object entry) { return amount(entry); }

    internal static void Bind(Assembly assembly) {
        // GetType with true throws when a type is missing, ending Bind at that point.
        CostType = assembly.GetType("BalrondItemRarity.UI.ImproveCost", true);
        UiType = assembly.GetType("BalrondItemRarity.UI.ImproveUI", true);
        StateType = assembly.GetType("BalrondItemRarity.UI.ImproveUIState", true);
        Type entryType = assembly.GetType("BalrondItemRarity.UI.ImproveCostEntry", true);
        active = ReadFlag("Active");
        improving = ReadFlag("IsImproving");
        ParameterExpression item = Expression.Parameter(typeof(ItemDrop.ItemData), "item");
        MethodInfo getCost = AccessTools.Method(CostType, "GetCost", new[] { typeof(ItemDrop.ItemData) });
        costs = Expression.Lambda<Func<ItemDrop.ItemData, IList>>(
            Expression.Convert(Expression.Call(getCost, item), typeof(IList)), item).Compile();
        ParameterExpression entry = Expression.Parameter(typeof(object), "entry");
        // The object parameter is cast to the entry type, so passing anything else throws
        // InvalidCastException. Building the lambdas requires Item to be an ItemDrop field and
        // Amount an int field.
        UnaryExpression concreteEntry = Expression.Convert(entry, entryType);
        resource = Expression.Lambda<Func<object, ItemDrop>>(
            Expression.Field(concreteEntry, "Item"), entry).Compile();
        amount = Expression.Lambda<Func<object, int>>(
            Expression.Field(concreteEntry, "Amount"), entry).Compile();
    }
    private static Func<bool> ReadFlag(string name) {
        // Expression.Field with a null instance reads a static field, which is evaluated on each
        // call so the delegate returns the current value.
        return Expression.Lambda<Func<bool>>(Expression.Field(null, AccessTools.Field(StateType, name))).Compile();
    }
}
