/*
 * Base class for the tests. Its constructor sends console output to a buffer read through Log and
 * resets the world level. Start boots the host and makes the shared prefabs. Dispose resets the
 * Improve state, destroys every GameObject and restores the console. Helpers build prefabs,
 * requirements, recipes, chests and an equipped backpack, and reach Runeforging's types by
 * reflection through the loaded plugin's assembly.
 */
using System;
using System.IO;
using AdventureBackpacks;
using BepInEx.Bootstrap;
using UnityEngine;

// Harmony patches are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the host as the example does, captures the log, and destroys every object after.
/// </summary>
public abstract class World : IDisposable {
    /// <summary>
    /// Held so Dispose can restore the real console.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    protected Player player;
    protected InventoryGui gui;
    protected GameObject wood, stone, club;

    /// <summary>
    /// The world level is static game state that tests change, so each test starts at 0.
    /// </summary>
    protected World() { Console.SetOut(log); Game.m_worldLevel = 0; }

    protected void Start(string runeforging = "1.1.5") {
        player = Host.Start(runeforging);
        gui = InventoryGui.instance;
        wood = Prefab("Wood");
        stone = Prefab("Stone");
        // A maximum quality of 4 leaves room for the upgrades to quality 3.
        club = Prefab("Club", 4);
    }

    public void Dispose() {
        // Improve state sits in a static Runeforging type and would otherwise carry into the next
        // test; it is reset only if Start ran.
        if (player) Rune("UI.ImproveUIState", "Reset");
        foreach (GameObject o in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.Destroy(o);
        Console.SetOut(console);
    }

    protected string Log => log.ToString();
    protected static void DestroyPlugin() { UnityEngine.Object.Destroy(Chainloader.PluginInfos[Plugin.Id].Instance.gameObject); }

    /// <summary>Calls a static method of the loaded Runeforging, such as ("UI.ImproveUI", "Open").</summary>
    protected static object Rune(string type, string method, params object[] args) { return RuneType(type).GetMethod(method).Invoke(null, args); }
    protected static Type RuneType(string type) {
        // Passing true makes a missing type throw, so a bad name fails the test at once.
        return Chainloader.PluginInfos["balrond.astafaraios.Runeforging"].Instance.GetType().Assembly.GetType("BalrondItemRarity." + type, true);
    }

    protected static GameObject Prefab(string name, int maxQuality = 1) {
        GameObject prefab = new GameObject(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        // Gives names such as "$item_wood", the form the tests pass when counting.
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxQuality = maxQuality;
        return prefab;
    }
    protected static Piece.Requirement Needs(GameObject item, int amount, int perLevel = 1, bool upgrader = false) {
        return new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel, m_upgraderResource = upgrader };
    }
    protected static Recipe Recipe(GameObject item, params Piece.Requirement[] resources) {
        return new Recipe { m_item = item.GetComponent<ItemDrop>(), m_resources = resources };
    }
    protected void Select(Recipe recipe) { gui.m_selectedRecipe = new RecipeDataPair(recipe, null); }

    protected static Container Chest(string name = "piece_chest", float distance = 5f) {
        Container chest = new GameObject(name).AddComponent<Container>();
        // Distance runs along x, and the default of 5 is meant to be within reach.
        chest.transform.position = new Vector3(distance, 0f, 0f);
        return chest;
    }
    protected Inventory Backpack() {
        ItemDrop.ItemData item = player.GetInventory().AddItem(Prefab("BackpackIronBound"), 1);
        item.m_equipped = true;
        // Registers a new, empty inventory for the item in the Backpacks map and returns it for
        // filling.
        return AdventureBackpacksPlugin.Backpacks[item] = new Inventory();
    }
    protected static int Count(Inventory inventory, GameObject item) {
        // Quality -1 counts every quality, and false skips the world-level match, so stacks of any
        // level are counted.
        return inventory.CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, false);
    }
}
