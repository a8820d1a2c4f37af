/*
 * Drives crafting through the game's crafting panel, the MultiCraft batch button and the container
 * helper, then checks what is counted, what is made and which stacks pay. Each test builds a fresh
 * world in its constructor and fills the player inventory, an equipped backpack and chests. It
 * then selects a recipe, presses craft and reads the counts back. Payment is expected to be all or
 * nothing, while cheats, the no-craft-cost key and upgrader stations change what is charged.
 */
using AzuCraftyBoxes;
using MultiCraft;
using UnityEngine;
using Xunit;

public class CraftingTests : World {
    public CraftingTests() { Start(); }

    [Fact]
    public void MultiCraftCountsInventoryBackpackAndNearbyContainers() {
        player.GetInventory().AddItem(wood, 2);
        Backpack().AddItem(wood, 3);
        Chest().GetInventory().AddItem(wood, 4);
        // Placed 100 units away, this chest is expected to be out of reach and adds nothing.
        Chest("piece_chest", 100f).GetInventory().AddItem(wood, 10);
        Chest("piece_chest_private").GetInventory().AddItem(wood, 7);
        AzuCraftyBoxesPlugin.excludedItems.Value["piece_chest_private"] = new[] { "Wood" };
        AzuCraftyBoxesPlugin.leaveInContainers.Value = 1;
        // Expected total: 2 in the inventory, 3 in the equipped backpack, and 4 from the near
        // chest less the 1 that leaveInContainers keeps back. The private chest excludes Wood, so
        // the sum is 2 + 3 + 3 = 8.
        Assert.Equal(2 + 3 + 3, Helper.GetAvailableItems("$item_wood"));

        // With container pulling off, only the inventory and backpack count. The next step
        // unequips the backpack item, the only equipped item, and its 3 drop out too, so only an
        // equipped backpack is searched.
        AzuCraftyBoxesPlugin.pullFromContainers.Value = false;
        Assert.Equal(2 + 3, Helper.GetAvailableItems("$item_wood"));
        player.GetInventory().GetAllItems().Find(i => i.m_equipped).m_equipped = false;
        Assert.Equal(2, Helper.GetAvailableItems("$item_wood"));
    }

    [Fact]
    public void CraftPaysFromInventoryAndContainersBeforeOutput() {
        player.m_knownRecipes.Add(Recipe(club, Needs(wood, 3)));
        player.GetInventory().AddItem(wood, 1);
        player.GetInventory().AddItem(wood, 1);
        Container chest = Chest();
        chest.GetInventory().AddItem(wood, 5);
        int changes = 0;
        // Counts inventory change notifications raised during the craft.
        player.GetInventory().m_onChanged += () => changes++;
        // Rebuilds the list from the known recipes so that one is selected, since Select is not
        // used in this test.
        gui.UpdateCraftingPanel();
        gui.OnCraftPressed();
        Assert.Equal(1, Count(player.GetInventory(), club));
        Assert.Equal(0, Count(player.GetInventory(), wood));
        // Cost 3: the two single stacks in the inventory pay 2 and the chest pays the last 1, so 5
        // becomes 4.
        Assert.Equal("$item_wood:4", chest.m_savedItems);
        // The output, then one notification for both paid stacks.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void UncoveredCostMakesNothingAndTakesNothing() {
        // Only 2 of the 3 wood exist across inventory and chest, so the craft is refused and
        // neither stack may shrink.
        Select(Recipe(club, Needs(wood, 3)));
        player.GetInventory().AddItem(wood, 1);
        Container chest = Chest();
        chest.GetInventory().AddItem(wood, 1);
        gui.OnCraftPressed();
        Assert.Equal(0, Count(player.GetInventory(), club));
        Assert.Equal(1, Count(player.GetInventory(), wood));
        Assert.Equal(1, Count(chest.GetInventory(), wood));
    }

    [Fact]
    public void MultiCraftBatchPaysCostTimesAmount() {
        Select(Recipe(club, Needs(wood, 3)));
        Container chest = Chest();
        chest.GetInventory().AddItem(wood, 10);
        // A batch of 3 costs 3 × 3 = 9 wood, all from the chest, leaving 1 of 10.
        MultiCraft_Logic.instance.CurrentCraftAmount = 3;
        MultiCraft_UI.instance.OnCraftButtonPressed();
        // The batch runs in the logic's Update after the button press, so counts are read only
        // after one Update.
        MultiCraft_Logic.instance.Update();
        Assert.Equal(3, Count(player.GetInventory(), club));
        Assert.Equal(1, Count(chest.GetInventory(), wood));
    }

    [Fact]
    public void UpgradePaysNextLevelAndUpgraderPaysOnlyUpgraderResources() {
        Inventory chest = Chest().GetInventory();
        chest.AddItem(wood, 10);
        chest.AddItem(stone, 10);
        ItemDrop.ItemData item = player.GetInventory().AddItem(club, 1);
        // Upgrading from quality 1 to 2 costs the per-level wood 2 × 1 = 2 (10 → 8). The stone is
        // an upgrader resource and is not charged away from an upgrader station.
        gui.m_selectedRecipe = new RecipeDataPair(Recipe(club, Needs(wood, 3, 2), Needs(stone, 5, 1, true)), item);
        gui.OnCraftPressed();
        Assert.Equal(2, item.m_quality);
        Assert.Equal(8, Count(chest, wood));
        Assert.Equal(10, Count(chest, stone));

        player.m_currentStation = new GameObject("piece_artisanstation").AddComponent<CraftingStation>();
        player.m_currentStation.m_upgrader = true;
        // At an upgrader station only upgrader resources are paid: stone at 1 per level for
        // quality 3 costs 1 × 2 = 2 (10 → 8), and wood stays at 8.
        gui.OnCraftPressed();
        Assert.Equal(3, item.m_quality);
        Assert.Equal(8, Count(chest, wood));
        Assert.Equal(8, Count(chest, stone));

        ItemDrop.ItemData other = player.GetInventory().AddItem(club, 1);
        // Still at the upgrader station, a recipe with no upgrader resource makes no upgrade and
        // charges nothing.
        gui.m_selectedRecipe = new RecipeDataPair(Recipe(club, Needs(wood, 3, 2)), other);
        gui.OnCraftPressed();
        Assert.Equal(1, other.m_quality);
        Assert.Equal(8, Count(chest, wood));
    }

    [Fact]
    public void NoCostCheatAndNoCraftCostKeySkipPayment() {
        Select(Recipe(club, Needs(wood, 3)));
        player.GetInventory().AddItem(wood, 3);
        player.m_noPlacementCost = true;
        gui.OnCraftPressed();
        // The cheat is cleared so that the second craft is free only through the global key.
        player.m_noPlacementCost = false;
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
        gui.OnCraftPressed();
        Assert.Equal(2, Count(player.GetInventory(), club));
        Assert.Equal(3, Count(player.GetInventory(), wood));
    }

    [Fact]
    public void SingleIngredientIsPaidOnceAtItsQualityFromInventoryOrStorage() {
        GameObject resin = Prefab("Resin"), coal = Prefab("Coal");
        Recipe torch = Recipe(club, Needs(resin, 2), Needs(coal, 2));
        torch.m_requireOnlyOneIngredient = true;
        // Resin covers its own cost of 2 from 3, so it is the only ingredient paid and 1 resin
        // remains.
        Select(torch);
        player.GetInventory().AddItem(resin, 3);
        gui.OnCraftPressed();
        Assert.Equal(1, Count(player.GetInventory(), resin));

        Inventory chest = Chest().GetInventory();
        chest.AddItem(coal, 3, 2);
        chest.AddItem(coal, 5, 1);
        // With 1 resin left, coal from the chest pays instead. The 2 coal come only from the
        // quality-2 stack (3 → 1), the quality-1 stack of 5 stays whole, and resin is not charged
        // again.
        gui.OnCraftPressed();
        Assert.Equal(2, Count(player.GetInventory(), club));
        Assert.Equal(1, chest.CountItems("$item_coal", 2));
        Assert.Equal(5, chest.CountItems("$item_coal", 1));
        Assert.Equal(1, Count(player.GetInventory(), resin));
    }

    [Fact]
    public void ReforgedPotentialPrefixNamesHandCraftingAndTheStation() {
        Select(Recipe(club, Needs(wood, 1)));
        player.GetInventory().AddItem(wood, 2);
        gui.OnCraftPressed();
        // With no current station the log names the crafting place as "(hand crafting)", and after
        // a station is set it logs the station's object name.
        Assert.Contains("[ReforgedPotential] Crafting at (hand crafting)", Log);
        player.m_currentStation = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        gui.OnCraftPressed();
        Assert.Contains("[ReforgedPotential] Crafting at piece_workbench", Log);
        Assert.Equal(2, Count(player.GetInventory(), club));
    }
}
