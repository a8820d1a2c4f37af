/*
 * Starts the host with each Runeforging version and checks that every stage logs its enable line
 * with no errors or warnings. It then checks that a chest's wood count vanishes once the plugin
 * object is destroyed, which shows its patches are gone.
 */
using MultiCraft;
using Xunit;

public class StartTests : World {
    [Theory, InlineData("1.0.3"), InlineData("1.1.5")]
    public void StartEnablesEveryStageAndDestroyRemovesItsPatches(string runeforging) {
        Start(runeforging);
        Assert.Contains("Corrected ReforgedPotential nullable crafting-station accesses.", Log);
        Assert.Contains("Enabled MultiCraft storage counts.", Log);
        Assert.Contains("Enabled checked crafting payment before output creation;", Log);
        // The Runeforging message differs by version.
        Assert.Contains(runeforging == "1.1.5" ? "Enabled Runeforging 1.1.5 vanilla-contract adapter" : "Runeforging Improve storage support", Log);
        Assert.Contains("Improve keeps the selected item", Log);
        Assert.DoesNotContain("[Error", Log);
        Assert.DoesNotContain("[Warning", Log);

        Chest().GetInventory().AddItem(wood, 4);
        Assert.Equal(4, Helper.GetAvailableItems("$item_wood"));
        DestroyPlugin();
        Assert.Equal(0, Helper.GetAvailableItems("$item_wood"));
    }
}
