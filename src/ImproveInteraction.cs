/*
 * Adjusts the improve UI and the MultiCraft add-on while runeforging is active. Install checks
 * every reflected member up front and throws if any is missing. It then patches the list rebuild
 * to keep the selected item and scroll position, hides MultiCraft's amount controls on open and
 * refresh, and forces batch crafting off by skipping MultiCraft's craft entry points. The previous
 * active states of hidden controls are kept in a shared dictionary. RestoreControls reapplies them
 * when the runeforging state resets, or when a refresh happens while the mode is inactive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class ImproveInteraction
{
    private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    /// <summary>
    /// Reads ItemData from whatever type m_selectedRecipe holds; the same property is read from the
    /// entries of m_availableRecipes.
    /// </summary>
    private static readonly PropertyInfo Item = Selected.FieldType.GetProperty("ItemData");
    private static readonly MethodInfo SetRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe", new[] { typeof(int), typeof(bool) });
    private static readonly FieldInfo Queued = AccessTools.Field(typeof(MultiCraft.MultiCraft_Logic), "WasCrafting");
    private static readonly FieldInfo[] Controls =
    {
        AccessTools.Field(typeof(MultiCraft.MultiCraft_UI), "plusButton"),
        AccessTools.Field(typeof(MultiCraft.MultiCraft_UI), "minusButton"),
        AccessTools.Field(typeof(MultiCraft.MultiCraft_UI), "amountText")
    };

    /// <summary>
    /// Carries the selected item and list scroll from the rebuild prefix to its postfix through
    /// Harmony's __state.
    /// </summary>
    private sealed class Selection
    {
        internal ItemDrop.ItemData Item;
        internal float Scroll;
    }

    internal static void Install(Harmony harmony)
    {
        if (Selected == null || Available == null || Item == null || SetRecipe == null || Queued == null ||
            Array.Exists(Controls, f => f == null))
            throw new MissingMemberException("Improve/MultiCraft UI contract changed");
        harmony.Patch(AccessTools.Method(RuneforgingApi.UiType, "BuildImproveList"),
            prefix: new HarmonyMethod(typeof(ImproveInteraction), nameof(RememberSelection)),
            postfix: new HarmonyMethod(typeof(ImproveInteraction), nameof(RestoreSelection)));
        harmony.Patch(AccessTools.Method(RuneforgingApi.UiType, "Open"), postfix: new HarmonyMethod(typeof(ImproveInteraction), nameof(Opened)));
        harmony.Patch(AccessTools.Method(RuneforgingApi.StateType, "Reset"), postfix: new HarmonyMethod(typeof(ImproveInteraction), nameof(RestoreControls)));
        PatchPrefix(harmony, typeof(MultiCraft.MultiCraft_UI), "RefreshCustomButtonStates", nameof(RefreshControls));
        PatchPrefix(harmony, typeof(MultiCraft.MultiCraft_UI), "AreCustomButtonsUsable", nameof(ButtonsUsable));
        PatchPrefix(harmony, typeof(MultiCraft.MultiCraft_UI), "OnCraftButtonPressed", nameof(AllowBatch));
        PatchPrefix(harmony, typeof(MultiCraft.MultiCraft_Logic), "StartCraftingLogic", nameof(AllowBatch));
        PatchPrefix(harmony, typeof(MultiCraft.MultiCraft_Logic), "Update", nameof(AllowBatch));
    }

    private static void PatchPrefix(Harmony h, Type type, string target, string patch)
    {
        h.Patch(AccessTools.Method(type, target), prefix: new HarmonyMethod(typeof(ImproveInteraction), patch));
    }

    private static void RememberSelection(InventoryGui gui, bool focusView, out Selection __state)
    {
        __state = null;
        // Nothing is remembered for focus rebuilds or while inactive, and a null state makes the
        // postfix do nothing.
        if (!RuneforgingApi.Active || focusView || gui == null)
            return;
        var selected = Item.GetValue(Selected.GetValue(gui), null) as ItemDrop.ItemData;
        if (selected != null)
            __state = new Selection { Item = selected, Scroll = gui.m_recipeListScroll ? gui.m_recipeListScroll.value : 0f };
    }

    private static void RestoreSelection(InventoryGui gui, Selection __state)
    {
        if (__state == null || !RuneforgingApi.Active || gui == null)
            return;
        var available = (IList)Available.GetValue(gui);
        var index = -1;
        // Matching is by reference on ItemData, so the same item instance is reselected after the
        // rebuild. If it is absent, index stays -1 and SetRecipe receives -1.
        for (var i = 0; i < available.Count; i++)
            if (Item.GetValue(available[i], null) == __state.Item)
            {
                index = i;
                break;
            }
        SetRecipe.Invoke(gui, new object[] { index, false });
        // The scroll position is written after SetRecipe, once the selection has been reapplied.
        if (gui.m_recipeListScroll)
            gui.m_recipeListScroll.value = __state.Scroll;
    }

    /// <summary>
    /// Clears the queued-craft flag and resets the amount to 1 so that no batch continues while the
    /// mode is active. The amount is written only when it differs.
    /// </summary>
    private static void SuspendBatch()
    {
        var logic = MultiCraft.MultiCraft_Logic.instance;
        Queued.SetValue(logic, false);
        if (logic.CurrentCraftAmount != 1)
            logic.CurrentCraftAmount = 1;
    }

    /// <summary>
    /// Prefix for three MultiCraft entry points. When active it resets the batch and returns false,
    /// so the original is skipped; otherwise the original runs.
    /// </summary>
    private static bool AllowBatch()
    {
        if (!RuneforgingApi.Active)
            return true;
        SuspendBatch();
        return false;
    }

    /// <summary>
    /// Reports the custom buttons as unusable while active and skips the original.
    /// </summary>
    private static bool ButtonsUsable(ref bool __result)
    {
        if (!RuneforgingApi.Active)
            return true;
        __result = false;
        return false;
    }

    private static void Opened()
    {
        if (RuneforgingApi.Active)
            RefreshControls(MultiCraft.MultiCraft_UI.instance);
    }

    /// <summary>
    /// Skips MultiCraft's own refresh while active. When inactive, it first restores any controls
    /// it hid and then lets the original run.
    /// </summary>
    private static bool RefreshControls(MultiCraft.MultiCraft_UI __instance)
    {
        if (!RuneforgingApi.Active)
        {
            RestoreControls();
            return true;
        }
        SuspendBatch();
        foreach (var field in Controls)
        {
            var rect = field.GetValue(__instance) as RectTransform;
            if (!rect)
                continue;
            var go = rect.gameObject;
            // Only the first hide records the state, so repeated refreshes don't overwrite an
            // original true with false.
            if (!Hidden.ContainsKey(go))
                Hidden.Add(go, go.activeSelf);
            go.SetActive(false);
        }
        return false;
    }

    internal static void RestoreControls()
    {
        // Objects destroyed since hiding fail the Unity bool check and are skipped. The dictionary
        // is cleared either way, so later hides record fresh states.
        foreach (var item in Hidden)
            if (item.Key)
                item.Key.SetActive(item.Value);
        Hidden.Clear();
    }

    /// <summary>
    /// Shared by all calls. It holds each hidden control's active state from before its first hide
    /// until RestoreControls runs.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> Hidden = new Dictionary<GameObject, bool>();
}
