// Stand-in for the game's inventory screen and its crafting list, recipes, input and localization, with the members
// the plug-ins use. The recipe list is a ScrollRect whose content holds one element per recipe, m_recipeListSpace
// apart; a run presses buttons and keys through ZInput and names tokens through Localization.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Recipes carry only an item, an amount, resources and a one-ingredient flag, with no crafting
/// station or station level. The screen therefore lists every recipe in ObjectDB, where the game
/// filters by known recipes and by the station in use. Slots, drag objects and recipe elements are
/// bare GameObjects with no icons or counts, except the recipe element's icon and name.
/// </summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class UIGamePad : MonoBehaviour { }
public class UITooltip : MonoBehaviour { }

/// <summary>A slot's button: a left click calls m_onLeftDown.</summary>
public class UIInputHandler : MonoBehaviour, IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftDown;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
    }
}

public class InventoryElement
{
    public GameObject m_go;
    public Button m_button;
    public Vector2i Position;
}

/// <summary>An inventory's grid of slot buttons, m_elementSpace apart; a left click on an item starts dragging it.</summary>
public class InventoryGrid : MonoBehaviour
{
    public float m_elementSpace = 70f;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory; }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // Slots are rebuilt only when the grid size changes, and they never show an item's icon,
        // stack or durability, which the game's grid refreshes on each call.
        if (m_elements.Count == m_inventory.GetWidth() * m_inventory.GetHeight()) return;
        foreach (var element in m_elements) Destroy(element.m_go);
        m_elements.Clear();
        for (int y = 0; y < m_inventory.GetHeight(); y++)
            for (int x = 0; x < m_inventory.GetWidth(); x++)
            {
                var go = new GameObject("Slot " + x + "," + y, typeof(RectTransform), typeof(Button), typeof(UIInputHandler));
                var rect = (RectTransform)go.transform;
                rect.SetParent(transform, false);
                rect.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                go.GetComponent<UIInputHandler>().m_onLeftDown = OnLeftDown;
                m_elements.Add(new InventoryElement { m_go = go, m_button = go.GetComponent<Button>(), Position = new Vector2i(x, y) });
            }
    }

    public Vector2i GetButtonPos(GameObject go)
    {
        var element = m_elements.Find(e => e.m_go == go);
        return element == null ? new Vector2i(-1, -1) : element.Position;
    }

    /// <summary>
    /// Every left click on an item picks up its whole stack. The game's grid also moves items with
    /// modifier keys and drops or swaps a held item on the clicked slot.
    /// </summary>
    public void OnLeftDown(UIInputHandler clickHandler)
    {
        var position = GetButtonPos(clickHandler.gameObject);
        var item = m_inventory.GetItemAt(position.x, position.y);
        if (item != null) InventoryGui.instance.SetupDragItem(item, m_inventory, item.m_stack);
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public void SetValue(float value) { m_value = value; }
}

/// <summary>Scrolls its ScrollRect so that an item sits at the middle of the viewport.</summary>
public class ScrollRectEnsureVisible : MonoBehaviour
{
    public void CenterOnItem(RectTransform target)
    {
        var scroll = GetComponent<ScrollRect>();
        var view = scroll.viewport;
        var point = view.InverseTransformPoint(target.TransformPoint(target.rect.center));
        scroll.content.anchoredPosition = scroll.content.anchoredPosition + new Vector2(0f, view.rect.center.y - point.y);
    }
}

/// <summary>The buttons and keys pressed in this frame; a run fills and clears them.</summary>
public static class ZInput
{
    public static readonly HashSet<string> m_buttonsDown = new HashSet<string>();
    public static readonly HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();

    public static bool GetButtonDown(string name) { return m_buttonsDown.Contains(name); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return m_keysDown.Contains(key); }
}

/// <summary>Replaces each $token in a text by its translation; a run sets the translations.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", token => m_translations.TryGetValue(token.Groups[1].Value, out var name) ? name : token.Value);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 32f;
    public Scrollbar m_recipeListScroll;
    public ScrollRectEnsureVisible m_recipeEnsureVisible;
    public TMP_Text m_recipeName;
    /// <summary>One element a resource of the selected recipe, each with a "res_amount" text of carried/needed.</summary>
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public InventoryGrid m_playerGrid;
    public Button m_takeAllButton, m_stackAllButton;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1, m_craftVariant;
    public RecipeDataPair m_selectedRecipe;
    private bool m_visible;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
        public GameObject InterfaceElement;
        public bool CanCraft;

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe; ItemData = data; InterfaceElement = element; CanCraft = canCraft;
        }
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    /// <summary>Opens the inventory, with a chest when given; the crafting list shows ObjectDB's recipes.</summary>
    public void Show(Container container = null)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateCraftingPanel(true);
    }
    public void Hide() { m_visible = false; }

    private void Update()
    {
        if (!IsVisible()) return;
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape, true)) { Hide(); return; }
        UpdateGamepad();
        var player = Player.m_localPlayer;
        if (!player) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        UpdateContainer(player);
        var recipe = m_selectedRecipe.Recipe;
        if (recipe == null) return;
        for (int i = 0; i < recipe.m_resources.Length && i < m_recipeRequirementList.Length; i++)
            SetupRequirement(m_recipeRequirementList[i].transform, recipe.m_resources[i], player, true, 1);
    }

    /// <summary>Shows carried/needed of the resource; false when too few are carried.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        int need = req.GetAmount(quality) * craftMultiplier;
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = have + "/" + need;
        return have >= need;
    }

    /// <summary>Take All shows while a chest is open.</summary>
    public void UpdateContainer(Player player)
    {
        if (m_takeAllButton) m_takeAllButton.gameObject.SetActive(m_currentContainer);
    }

    /// <summary>Picks up the item (a drag object follows it), or drops the held one when item is null.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        // The drag object is an empty GameObject with no icon or amount, and the inventory and
        // amount are ignored.
        if (m_dragGo) { Destroy(m_dragGo); m_dragGo = null; }
        if (item != null) m_dragGo = new GameObject("DragItem");
    }

    /// <summary>The craft button: crafts the selected recipe.</summary>
    public void OnCraftPressed()
    {
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        DoCrafting(Player.m_localPlayer);
    }

    /// <summary>Spends the recipe's resources and adds the crafted item, when the player has them.</summary>
    public void DoCrafting(Player player)
    {
        // There is no check for a crafting station or a free slot, and an upgrade adds a new item
        // of the next quality and keeps the old one, where the game's crafting replaces the
        // upgraded item.
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.NoCostCheat() && !player.HaveRequirements(m_craftRecipe, false, quality, multiplier)) return;
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
        player.GetInventory().AddItem(m_craftRecipe.m_item.name, m_craftRecipe.m_amount * multiplier, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName());
    }

    /// <summary>The stick moves the selection to the next recipe.</summary>
    private void UpdateGamepad()
    {
        // Only a downward stick press is read, so the selection can move to the next recipe but
        // never back.
        int next = m_availableRecipes.FindIndex(pair => pair.Recipe == m_selectedRecipe.Recipe) + 1;
        if (ZInput.GetButtonDown("JoyLStickDown") && next < m_availableRecipes.Count) OnSelectedRecipe(m_availableRecipes[next].InterfaceElement);
    }

    private void UpdateCraftingPanel(bool focusView = false)
    {
        UpdateRecipeList(new List<Recipe>(ObjectDB.instance.m_recipes));
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var pair in m_availableRecipes) UnityEngine.Object.Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (var recipe in recipes) AddRecipeToList(Player.m_localPlayer, recipe, null, true);
        m_recipeListRoot.sizeDelta = new Vector2(m_recipeListRoot.sizeDelta.x, m_availableRecipes.Count * m_recipeListSpace);
        SetRecipe(m_availableRecipes.FindIndex(pair => pair.Recipe == m_selectedRecipe.Recipe), false);
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
        element.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
        element.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    private void OnSelectedRecipe(GameObject button)
    {
        SetRecipe(m_availableRecipes.FindIndex(pair => pair.InterfaceElement == button), true);
    }

    private void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index < 0 ? default : m_availableRecipes[index];
        for (int i = 0; i < m_availableRecipes.Count; i++)
            m_availableRecipes[i].InterfaceElement.transform.Find("selected").gameObject.SetActive(i == index);
        if (index < 0) return;
        m_recipeName.text = Localization.instance.Localize(m_selectedRecipe.Recipe.m_item.m_itemData.m_shared.m_name);
        if (center) m_recipeEnsureVisible.CenterOnItem((RectTransform)m_availableRecipes[index].InterfaceElement.transform);
    }
}
