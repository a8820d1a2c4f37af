/*
 * Tests InventoryPaymentPlan directly. Create plans a list of costs against the player's
 * inventory, the backpack and nearby containers, and returns null when the costs cannot be
 * covered. Commit takes the planned amounts only if nothing has changed since planning, and
 * otherwise takes nothing. Each cost names an item, an amount and a quality, where -1 accepts any
 * quality.
 */
using AdventureBackpacks;
using Xunit;

public class PaymentRuleTests : World {
    public PaymentRuleTests() { Start(); }

    private static InventoryPaymentPlan.Cost Cost(UnityEngine.GameObject item, int amount, int quality = -1) {
        return new InventoryPaymentPlan.Cost { Item = item.GetComponent<ItemDrop>(), Amount = amount, Quality = quality };
    }

    [Fact]
    public void QualitySpecificCostsArePlannedBeforeAnyQualityCosts() {
        player.GetInventory().AddItem(club, 1, 2);
        player.GetInventory().AddItem(club, 2, 1);
        // There is 1 club at quality 2 and 2 at quality 1. The quality-2 cost must claim the
        // quality-2 club before the any-quality cost of 2 is planned, or the quality-2 cost would
        // fall short; all 3 are taken.
        InventoryPaymentPlan plan = InventoryPaymentPlan.Create(player, new[] { Cost(club, 2), Cost(club, 1, 2) });
        Assert.True(plan.Commit());
        Assert.Equal(0, Count(player.GetInventory(), club));
    }

    [Fact]
    public void BackpackKeepsOneAndIsTakenFirstWhenSetSo() {
        player.GetInventory().AddItem(wood, 2);
        Inventory backpack = Backpack();
        backpack.AddItem(wood, 3);
        AdventureBackpacksPlugin.leaveOneItem.Value = true;
        AdventureBackpacksPlugin.consumptionPriority.Value = "BackpackFirst";
        // With one kept back, the backpack gives 2 of its 3 and the inventory gives 2, so 4 < 5
        // and no plan is made.
        Assert.Null(InventoryPaymentPlan.Create(player, new[] { Cost(wood, 5) }));
        Assert.True(InventoryPaymentPlan.Create(player, new[] { Cost(wood, 2) }).Commit());
        // BackpackFirst makes the backpack pay both, keeping its last 1 and leaving the
        // inventory's 2.
        Assert.Equal(1, Count(backpack, wood));
        Assert.Equal(2, Count(player.GetInventory(), wood));
    }

    [Fact]
    public void CommitRefusesWhatChangedSincePlanningAndTakesNothing() {
        player.GetInventory().AddItem(wood, 1);
        ItemDrop.ItemData stored = Chest().GetInventory().AddItem(wood, 5);
        InventoryPaymentPlan plan = InventoryPaymentPlan.Create(player, new[] { Cost(wood, 3) });
        // Shrinking the planned chest stack from 5 to 4 makes Commit refuse.
        stored.m_stack = 4;
        Assert.False(plan.Commit());
        Assert.Equal(1, Count(player.GetInventory(), wood));

        plan = InventoryPaymentPlan.Create(player, new[] { Cost(wood, 3) });
        // Raising the world level after planning also makes Commit refuse.
        Game.m_worldLevel = 1;
        Assert.False(plan.Commit());
        Game.m_worldLevel = 0;
        Assert.Equal(1, Count(player.GetInventory(), wood));

        Inventory backpack = Backpack();
        backpack.AddItem(wood, 2);
        plan = InventoryPaymentPlan.Create(player, new[] { Cost(wood, 7) });
        // Unequipping the backpack after planning makes Commit refuse, and every stack keeps its
        // size.
        player.GetInventory().GetAllItems().Find(i => i.m_equipped).m_equipped = false;
        Assert.False(plan.Commit());
        Assert.Equal(2, Count(backpack, wood));
        Assert.Equal(1, Count(player.GetInventory(), wood));
        Assert.Equal(4, stored.m_stack);
    }

    [Fact]
    public void EquippedItemsAndItemsBelowTheWorldLevelAreNeverTaken() {
        player.GetInventory().AddItem(wood, 5).m_equipped = true;
        player.GetInventory().AddItem(wood, 5);
        Game.m_worldLevel = 1;
        ItemDrop.ItemData current = player.GetInventory().AddItem(wood, 1);
        // One stack of 5 is equipped and the other was created at world level 0, so at level 1
        // only the later stack of 1 counts.
        Assert.Equal(1, InventoryPaymentPlan.CountAvailable(player, "$item_wood"));
        Assert.Null(InventoryPaymentPlan.Create(player, new[] { Cost(wood, 2) }));
        Assert.True(InventoryPaymentPlan.Create(player, new[] { Cost(wood, 1) }).Commit());
        Assert.Equal(0, current.m_stack);
        Assert.Equal(10, Count(player.GetInventory(), wood));
    }
}
