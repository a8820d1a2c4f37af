// Stand-in for Valheim's crafting panel (InventoryGui): recipe list, selection, requirement slots and
// crafting. DoCrafting keeps the IL shape the plug-in's payment gate needs: checks only, then the one
// read of m_craftVariant, the output, and the payment last; no exception blocks.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct RecipeDataPair {
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
}

public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance;
    public Image m_recipeIcon;
    public Scrollbar m_recipeListScroll;
    public GameObject[] m_recipeRequirementList;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    private void Awake() {
        instance = this;
        m_recipeIcon = new GameObject("RecipeIcon").AddComponent<Image>();
        m_recipeListScroll = new GameObject("RecipeListScroll").AddComponent<Scrollbar>();
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++) {
            m_recipeRequirementList[i] = new GameObject("req" + i);
            TMP_Text amount = new GameObject("res_amount").AddComponent<TMP_Text>();
            amount.transform.parent = m_recipeRequirementList[i].transform;
        }
    }

    /// <summary>
    /// Ignores center, while Valheim scrolls the list to the chosen recipe.
    /// </summary>
    public void SetRecipe(int index, bool center) {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
    }
    /// <summary>
    /// Only toggles the icon and ignores dt; in Valheim this method also advances the craft timer
    /// and calls DoCrafting when the timer runs out.
    /// </summary>
    public void UpdateRecipe(Player player, float dt) { m_recipeIcon.enabled = m_selectedRecipe.Recipe != null || m_selectedRecipe.ItemData != null; }
    public void UpdateCraftingPanel(bool focusView = false) {
        m_availableRecipes = Player.m_localPlayer.m_knownRecipes.Select(r => new RecipeDataPair(r, null)).ToList();
        SetRecipe(System.Math.Max(0, m_availableRecipes.FindIndex(p => p.Recipe == m_selectedRecipe.Recipe)), focusView);
    }
    /// <summary>
    /// Calls DoCrafting at once, while Valheim's version only starts the craft timer that
    /// UpdateRecipe runs down.
    /// </summary>
    public void OnCraftPressed() {
        if (m_selectedRecipe.Recipe == null || !Player.m_localPlayer) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        DoCrafting(Player.m_localPlayer);
    }

    private void DoCrafting(Player player) {
        if (m_craftRecipe == null) return;
        int qualityLevel = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (qualityLevel > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        ItemDrop.ItemData selected = null;
        int amount = 0;
        if (m_craftRecipe.m_requireOnlyOneIngredient) {
            selected = player.GetFirstRequiredItem(player.GetInventory(), m_craftRecipe, qualityLevel, out amount);
            if (selected == null) return;
        }
        int variant = m_craftVariant;
        bool cheated = player.GetInventory().ItemCheated(m_craftRecipe.m_resources, qualityLevel, true);
        int count = m_multiCrafting ? m_multiCraftAmount : 1;
        if (m_craftUpgradeItem != null) {
            m_craftUpgradeItem.m_quality = qualityLevel;
            m_craftUpgradeItem.m_variant = variant;
            m_craftUpgradeItem.m_cheated |= cheated;
        }
        else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount * count, 1, variant).m_cheated = cheated;
        if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
        if (selected != null) player.GetInventory().RemoveItem(selected, amount);
        else player.ConsumeResources(m_craftRecipe.m_resources, qualityLevel, -1, count);
    }
}
