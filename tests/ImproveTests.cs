/*
 * Exercises the Runeforging Improve flow against adapter versions 1.0.3 and 1.1.5, calling that
 * plugin's static methods by reflection through Rune. StartImprove gives every test a sword and an
 * improve recipe paid in wood. Tests open the Improve UI, read the requirement labels, press
 * craft, and check quality and stored counts. Other checks cover the 1.1.5 service methods,
 * backpack suppression while the cost is computed, hidden MultiCraft controls, and keeping the
 * selection and scroll across list rebuilds.
 */
using System.Collections.Generic;
using AdventureBackpacks.API;
using AzuCraftyBoxes;
using HarmonyLib;
using MultiCraft;
using TMPro;
using UnityEngine;
using Xunit;

public class ImproveTests : World {
    private GameObject swordPrefab;
    private ItemDrop.ItemData sword;
    /// <summary>
    /// Filled by RecordSuppression, which runs as a Harmony prefix and so must be static; there is
    /// one entry for each GetCost call.
    /// </summary>
    private static readonly List<bool> suppressed = new List<bool>();

    // A sword whose improvement costs 2 wood per level it has.
    private void StartImprove(string runeforging) {
        Start(runeforging);
        swordPrefab = Prefab("SwordIron");
        player.m_knownRecipes.Add(Recipe(swordPrefab, Needs(wood, 2)));
        sword = player.GetInventory().AddItem(swordPrefab, 1);
    }
    /// <summary>
    /// Reads a requirement row's amount text, in the form needed/available, for example "2/4".
    /// </summary>
    private string Label(int slot) { return gui.m_recipeRequirementList[slot].transform.Find("res_amount").GetComponent<TMP_Text>().text; }
    /// <summary>
    /// Calls a static ImproveResourceService method with the player and a single wood requirement;
    /// callers cast the result to bool.
    /// </summary>
    private object Service(string method, int wood) {
        return Rune("Resources.ImproveResourceService", method, player, new[] { Needs(this.wood, wood) });
    }

    [Theory, InlineData("1.0.3"), InlineData("1.1.5")]
    public void ImproveShowsStorageCountsAndPaysFromBackpackAndContainers(string runeforging) {
        StartImprove(runeforging);
        Backpack().AddItem(wood, 1);
        Container chest = Chest();
        chest.GetInventory().AddItem(wood, 3);
        Rune("UI.ImproveUI", "Open", gui);
        gui.UpdateRecipe(player, 0f);
        // A quality-1 sword needs 2 wood, and 1 in the backpack plus 3 in the chest gives 4. After
        // paying, the chest keeps 2, so 1 came from the backpack and 1 from the chest.
        Assert.Equal("2/4", Label(0));
        gui.OnCraftPressed();
        Assert.Equal(2, sword.m_quality);
        Assert.Equal("$item_wood:2", chest.m_savedItems);
    }

    [Theory, InlineData("1.0.3"), InlineData("1.1.5")]
    public void UncoveredImproveIsRefusedAndTakesNothing(string runeforging) {
        StartImprove(runeforging);
        Container chest = Chest();
        chest.GetInventory().AddItem(wood, 2);
        // Keeping 1 back leaves only 1 of the chest's 2 available, short of the 2 needed, so
        // nothing is taken.
        AzuCraftyBoxesPlugin.leaveInContainers.Value = 1;
        Rune("UI.ImproveUI", "Open", gui);
        gui.OnCraftPressed();
        Assert.Contains("$msg_missingrequirement", Log);
        Assert.Equal(1, sword.m_quality);
        Assert.Equal(2, Count(chest.GetInventory(), wood));
    }

    [Fact]
    public void ModernContractPaysThroughStorageUntilThePluginIsDestroyed() {
        StartImprove("1.1.5");
        Inventory chest = Chest().GetInventory();
        chest.AddItem(wood, 3);
        Assert.True((bool)Service("ExternalHasRequirements", 2));
        Assert.True((bool)Service("ExternalConsume", 2));
        // The chest held 3 and the first consume of 2 left 1, so a second consume of 2 fails.
        Assert.False((bool)Service("ExternalConsume", 2));
        Assert.Equal(1, Count(chest, wood));
        Rune("UI.ImproveUI", "Open", gui);
        Assert.Equal("2/1", Label(0));

        player.GetInventory().AddItem(wood, 5);
        DestroyPlugin();
        // The inventory alone now holds 5, yet the service reports false once the plugin is
        // destroyed.
        Assert.False((bool)Service("ExternalHasRequirements", 2));
    }

    /// <summary>
    /// Records whether this plugin is on the backpack suppressor list at the moment GetCost runs.
    /// </summary>
    private static void RecordSuppression() { suppressed.Add(ABAPI.NativeCraftingSuppressors.Contains(Plugin.Id)); }

    [Fact]
    public void BackpackNativeCraftingIsSuppressedWhileImproveRuns() {
        StartImprove("1.1.5");
        player.GetInventory().AddItem(wood, 2);
        Harmony probe = new Harmony("tests.probe");
        probe.Patch(AccessTools.Method(RuneType("UI.ImproveCost"), "GetCost"), prefix: new HarmonyMethod(typeof(ImproveTests), nameof(RecordSuppression)));
        try {
            suppressed.Clear();
            Rune("UI.ImproveUI", "Open", gui);
            gui.UpdateRecipe(player, 0f);
            gui.OnCraftPressed();
        }
        finally { probe.UnpatchAll(probe.Id); }
        Assert.Equal(2, sword.m_quality);
        // Opening, updating and crafting give at least three GetCost calls, each made while
        // suppressed, and the list must be empty afterwards.
        Assert.True(suppressed.Count >= 3);
        Assert.DoesNotContain(false, suppressed);
        Assert.Empty(ABAPI.NativeCraftingSuppressors);
    }

    [Theory, InlineData("1.0.3"), InlineData("1.1.5")]
    public void ImproveHidesMultiCraftControlsAndBatchesUntilReset(string runeforging) {
        StartImprove(runeforging);
        player.GetInventory().AddItem(wood, 10);
        MultiCraft_UI ui = MultiCraft_UI.instance;
        MultiCraft_Logic logic = MultiCraft_Logic.instance;
        // Hiding minus and setting the amount to 4 beforehand lets the test see Open force the
        // amount to 1 and Reset restore plus but not minus.
        ui.minusButton.gameObject.SetActive(false);
        logic.CurrentCraftAmount = 4;
        Rune("UI.ImproveUI", "Open", gui);
        Assert.False(ui.plusButton.gameObject.activeSelf);
        Assert.False(ui.amountText.gameObject.activeSelf);
        Assert.Equal(1, logic.CurrentCraftAmount);
        ui.OnCraftButtonPressed();
        logic.Update();
        // The MultiCraft button does not upgrade the sword while Improve is open.
        Assert.Equal(1, sword.m_quality);

        Rune("UI.ImproveUIState", "Reset");
        Assert.True(ui.plusButton.gameObject.activeSelf);
        Assert.False(ui.minusButton.gameObject.activeSelf);
        Rune("UI.ImproveUI", "Open", gui);
        DestroyPlugin();
        // Destroying the plugin shows the amount text again.
        Assert.True(ui.amountText.gameObject.activeSelf);
    }

    [Theory, InlineData("1.0.3"), InlineData("1.1.5")]
    public void RebuildingTheImproveListKeepsSelectionAndScroll(string runeforging) {
        StartImprove(runeforging);
        ItemDrop.ItemData second = player.GetInventory().AddItem(swordPrefab, 1);
        Rune("UI.ImproveUI", "Open", gui);
        // Selects the second sword, at list index 1.
        gui.SetRecipe(1, false);
        gui.m_recipeListScroll.value = 0.25f;
        gui.UpdateCraftingPanel(false);
        Assert.Same(second, gui.m_selectedRecipe.ItemData);
        Assert.Equal(0.25f, gui.m_recipeListScroll.value);
        // Passing true rebuilds with focus reset, which moves the selection back to the first
        // sword.
        gui.UpdateCraftingPanel(true);
        Assert.Same(sword, gui.m_selectedRecipe.ItemData);
    }
}
