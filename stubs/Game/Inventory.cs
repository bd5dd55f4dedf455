// Stand-in for the game's inventory screen and its crafting list, recipes, input and localization, with the members
// the plug-ins use. The recipe list is a ScrollRect whose content holds one element per recipe, m_recipeListSpace
// apart; a run presses buttons and keys through ZInput and names tokens through Localization.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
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
    private bool m_visible;
    private Recipe m_selectedRecipe;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    private struct RecipeDataPair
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

    /// <summary>Opens the inventory at a crafting station: the crafting list shows ObjectDB's recipes.</summary>
    public void Show() { m_visible = true; UpdateCraftingPanel(true); }
    public void Hide() { m_visible = false; }

    private void Update()
    {
        if (!IsVisible()) return;
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape, true)) { Hide(); return; }
        UpdateGamepad();
    }

    /// <summary>The stick moves the selection to the next recipe.</summary>
    private void UpdateGamepad()
    {
        int next = m_availableRecipes.FindIndex(pair => pair.Recipe == m_selectedRecipe) + 1;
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
        SetRecipe(m_availableRecipes.FindIndex(pair => pair.Recipe == m_selectedRecipe), false);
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
        m_selectedRecipe = index < 0 ? null : m_availableRecipes[index].Recipe;
        for (int i = 0; i < m_availableRecipes.Count; i++)
            m_availableRecipes[i].InterfaceElement.transform.Find("selected").gameObject.SetActive(i == index);
        if (index < 0) return;
        m_recipeName.text = Localization.instance.Localize(m_selectedRecipe.m_item.m_itemData.m_shared.m_name);
        if (center) m_recipeEnsureVisible.CenterOnItem((RectTransform)m_availableRecipes[index].InterfaceElement.transform);
    }
}
