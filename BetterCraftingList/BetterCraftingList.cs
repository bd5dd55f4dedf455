/*
 * Keeps the crafting recipe list cheap by giving each recipe a lightweight placeholder row and
 * attaching real recipe-element instances only to rows near the visible part of the scroll view.
 * Begin binds the static state to one InventoryGui and empties the active list. Add then places
 * each recipe's placeholder and registers it in the gui's available-recipe list, and Render,
 * called with the list's ScrollRect, moves inner views between off-screen and visible rows.
 * Release sends tracked placeholders back to the pool and destroys anything else, and Clear tears
 * everything down. RecipeRowClicks relays middle clicks from a view to its placeholder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using TMPro;

namespace BetterCraftingList
{
    /// <summary>
    /// Reuses one Unity recipe row and one inner label/icon view for each row the scroll viewport currently exposes.
    /// </summary>
    internal static class RecipeRows
    {
        /// <summary>
        /// Placeholder for one recipe entry; it keeps its recipe data even while it has no view
        /// attached.
        /// </summary>
        private sealed class Row
        {
            internal RectTransform rect;
            /// <summary>
            /// Empty child whose active state Render copies onto the attached view's own "selected"
            /// object.
            /// </summary>
            internal GameObject selected;
            internal Recipe recipe;
            internal ItemDrop.ItemData item;
            internal bool canCraft;
            /// <summary>
            /// Set whenever the recipe data or the attached view changes, so Render calls Bind only
            /// when the view's contents are stale.
            /// </summary>
            internal bool dirty;
            internal View view;
        }

        private sealed class View
        {
            internal GameObject go;
            internal Image icon;
            internal TMP_Text name;
            internal TMP_Text quality;
            internal GuiBar durability;
            internal GameObject selected;
            /// <summary>
            /// Back-reference to the row currently shown; null while the view sits in the pool, and
            /// the click handlers check it before acting.
            /// </summary>
            internal Row row;
        }

        private static InventoryGui owner;
        /// <summary>
        /// Inactive parent for pooled views, so detached views are not drawn.
        /// </summary>
        private static RectTransform pool;

        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly Action<InventoryGui, GameObject> Select = AccessTools.MethodDelegate<Action<InventoryGui, GameObject>>(AccessTools.Method(typeof(InventoryGui), "OnSelectedRecipe"));
        private static readonly Func<Recipe, ItemDrop.ItemData, GameObject, bool, object> Pair = CreatePairFactory();
        /// <summary>
        /// Maps placeholder GameObjects to their rows, so Release can tell tracked rows from other
        /// objects.
        /// </summary>
        private static readonly Dictionary<GameObject, Row> rows = new Dictionary<GameObject, Row>();
        private static readonly Stack<Row> spareRows = new Stack<Row>();
        private static readonly Stack<View> spareViews = new Stack<View>();
        private static readonly List<Row> active = new List<Row>();
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        // Minimal IL keeps row selection compatible with RecipeData/RecipeDataPair without compiling game classes.
        private static Func<Recipe, ItemDrop.ItemData, GameObject, bool, object> CreatePairFactory()
        {
            // Builds a delegate that constructs the game's RecipeDataPair from the four arguments,
            // so it can be added to the available-recipe list.
            var pairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
            var parameters = new[] { typeof(Recipe), typeof(ItemDrop.ItemData), typeof(GameObject), typeof(bool) };
            var constructor = AccessTools.Constructor(pairType, parameters);
            // skipVisibility set to true lets the method call the non-public constructor.
            var method = new DynamicMethod("CreateRecipePair", typeof(object), parameters, typeof(RecipeRows), true);
            var il = method.GetILGenerator();
            for (var i = 0; i < parameters.Length; i++)
                il.Emit(OpCodes.Ldarg, (short)i);
            il.Emit(OpCodes.Newobj, constructor);
            // Boxes the constructed value so it can be returned as object.
            il.Emit(OpCodes.Box, pairType);
            il.Emit(OpCodes.Ret);
            return (Func<Recipe, ItemDrop.ItemData, GameObject, bool, object>)method.CreateDelegate(typeof(Func<Recipe, ItemDrop.ItemData, GameObject, bool, object>));
        }

        internal static void Begin(InventoryGui gui)
        {
            // A new gui instance invalidates every cached row and view, so they are destroyed and
            // a fresh pool is made next to the recipe list root.
            if (owner != gui)
            {
                Clear();
                owner = gui;
                pool = new GameObject("CraftingRowPool", typeof(RectTransform)).GetComponent<RectTransform>();
                pool.SetParent(gui.m_recipeListRoot.parent, false);
                pool.gameObject.SetActive(false);
            }
            // Only active is reset here; rows left over from an earlier pass stay allocated until
            // Release returns them.
            active.Clear();
        }

        internal static bool Add(InventoryGui gui, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
        {
            // Returns false if Begin has not been called for this gui or the pool is gone.
            if (owner != gui || pool == null)
                return false;
            var available = (System.Collections.IList)Available.GetValue(gui);
            Row row;
            if (spareRows.Count > 0)
                row = spareRows.Pop();
            else
            {
                // New placeholders copy the prefab's anchors, pivot and size so their layout
                // matches the real element without instantiating it.
                var prefab = (RectTransform)gui.m_recipeElementPrefab.transform;
                var rect = new GameObject("RecipeRow", typeof(RectTransform)).GetComponent<RectTransform>();
                rect.SetParent(gui.m_recipeListRoot, false);
                rect.anchorMin = prefab.anchorMin;
                rect.anchorMax = prefab.anchorMax;
                rect.pivot = prefab.pivot;
                rect.sizeDelta = prefab.sizeDelta;
                var selected = new GameObject("selected", typeof(RectTransform));
                selected.transform.SetParent(rect, false);
                row = new Row { rect = rect, selected = selected };
                rows.Add(rect.gameObject, row);
            }
            row.recipe = recipe;
            row.item = item;
            row.canCraft = canCraft;
            row.dirty = true;
            row.selected.SetActive(false);
            // The row's index is the list count before this recipe is added; for example, with 2
            // entries and a spacing of 32, y becomes -64.
            row.rect.anchoredPosition = new Vector2(0f, -available.Count * gui.m_recipeListSpace);
            row.rect.gameObject.SetActive(true);
            active.Add(row);
            // The placeholder GameObject, not a view, is stored in the pair, so selection code
            // always sees a stable object.
            available.Add(Pair(recipe, item, row.rect.gameObject, canCraft));
            return true;
        }

        internal static void Release(UnityEngine.Object value)
        {
            var go = value as GameObject;
            // Objects not tracked in rows are destroyed; tracked placeholders are hidden and kept
            // for reuse.
            if (go == null || !rows.TryGetValue(go, out var row))
                UnityEngine.Object.Destroy(value);
            else
            {
                ReturnView(row);
                go.SetActive(false);
                spareRows.Push(row);
            }
        }

        private static void ReturnView(Row row)
        {
            // Rows that never came into view have no view to return.
            if (row.view == null)
                return;
            row.view.go.SetActive(false);
            row.view.go.transform.SetParent(pool, false);
            row.view.row = null;
            spareViews.Push(row.view);
            row.view = null;
        }

        private static View CreateView()
        {
            var go = UnityEngine.Object.Instantiate(owner.m_recipeElementPrefab, pool);
            go.SetActive(false);
            var view = new View
            {
                go = go,
                icon = go.transform.Find("icon").GetComponent<Image>(),
                name = go.transform.Find("name").GetComponent<TMP_Text>(),
                quality = go.transform.Find("QualityLevel").GetComponent<TMP_Text>(),
                durability = go.transform.Find("Durability").GetComponent<GuiBar>(),
                selected = go.transform.Find("selected").gameObject
            };
            var button = go.GetComponent<Button>();
            // Existing listeners are removed so a click only runs the selection below, aimed at
            // the placeholder the view is currently attached to.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                if (owner != null && view.row != null)
                    Select(owner, view.row.rect.gameObject);
            });
            var middle = go.AddComponent<RecipeRowClicks>();
            // Middle clicks are forwarded to whichever placeholder the view is attached to when
            // the click happens.
            middle.Target = () => view.row == null ? null : view.row.rect.gameObject;
            return view;
        }

        private static void Bind(Row row)
        {
            var view = row.view;
            view.icon.sprite = row.recipe.m_item.m_itemData.GetIcon();
            // Icons of recipes that cannot be crafted get alpha 0.
            view.icon.color = row.canCraft ? Color.white : new Color(1f, 0f, 1f, 0f);
            var name = Localization.instance.Localize(row.recipe.m_item.m_itemData.m_shared.m_name);
            // Amounts above one are appended; for example, an amount of 3 yields "Name x3".
            if (row.recipe.m_amount > 1)
                name += " x" + row.recipe.m_amount;
            view.name.text = name;
            view.name.color = row.canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f);
            // The durability bar shows only for an existing item that uses durability and is below
            // its maximum.
            var durability = row.item != null && row.item.m_shared.m_useDurability && row.item.m_durability < row.item.GetMaxDurability();
            view.durability.gameObject.SetActive(durability);
            if (durability)
                view.durability.SetValue(row.item.GetDurabilityPercentage());
            view.quality.gameObject.SetActive(row.item != null);
            if (row.item != null)
                view.quality.text = row.item.m_quality.ToString();
            row.dirty = false;
        }

        // Keep a small overscan above/below the viewport so scroll motion does not expose empty rows.
        internal static void Render(ScrollRect scroll)
        {
            // Does nothing until Begin has set an owner, and while the inventory is hidden.
            if (owner == null || pool == null || scroll == null || !InventoryGui.IsVisible())
                return;
            var list = owner.m_recipeListRoot;
            var viewport = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
            viewport.GetWorldCorners(corners);
            // Expands the viewport by one row spacing on each side in list-local coordinates.
            var bottom = list.InverseTransformPoint(corners[0]).y - owner.m_recipeListSpace;
            var top = list.InverseTransformPoint(corners[1]).y + owner.m_recipeListSpace;
            // Views are released first so the second pass can reuse them in the same frame.
            foreach (var row in active)
            {
                var y = row.rect.anchoredPosition.y;
                // The row is outside when its top is below the bottom bound or its bottom is above
                // the top bound.
                if (y + row.rect.rect.yMax < bottom || y + row.rect.rect.yMin > top)
                    ReturnView(row);
            }
            // Limit how many new views are instantiated per frame.
            var newViewsLeft = 4;
            foreach (var row in active)
            {
                var y = row.rect.anchoredPosition.y;
                if (y + row.rect.rect.yMax < bottom || y + row.rect.rect.yMin > top)
                    continue;
                if (row.view == null)
                {
                    if (spareViews.Count > 0)
                        row.view = spareViews.Pop();
                    else
                    {
                        if (newViewsLeft == 0)
                            continue;
                        newViewsLeft--;
                        row.view = CreateView();
                    }
                    row.view.row = row;
                    row.view.go.transform.SetParent(row.rect, false);
                    var innerRect = (RectTransform)row.view.go.transform;
                    // Stretches the view to fill its placeholder exactly.
                    innerRect.anchorMin = Vector2.zero;
                    innerRect.anchorMax = Vector2.one;
                    innerRect.offsetMin = innerRect.offsetMax = Vector2.zero;
                    row.dirty = true;
                }
                if (row.dirty)
                    Bind(row);
                row.view.selected.SetActive(row.selected.activeSelf);
                row.view.go.SetActive(true);
            }
        }

        internal static void Clear()
        {
            // Views attached to placeholders or parked in the pool go away with their parent
            // objects.
            foreach (var row in rows.Values)
                if (row.rect != null)
                    UnityEngine.Object.Destroy(row.rect.gameObject);
            if (pool != null)
                UnityEngine.Object.Destroy(pool.gameObject);
            rows.Clear();
            spareRows.Clear();
            spareViews.Clear();
            active.Clear();
            // Resetting owner makes the next Begin rebuild the pool and makes Add return false
            // until then.
            owner = null;
            pool = null;
        }
    }

    /// <summary>Forwards middle-clicks to the content row that receives ordinary clicks.</summary>
    public sealed class RecipeRowClicks : MonoBehaviour, IPointerClickHandler
    {
        internal Func<GameObject> Target;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only middle clicks are handled; other buttons are left to the view's Button.
            if (eventData.button != PointerEventData.InputButton.Middle || Target == null)
                return;
            var target = Target();
            if (target != null)
                ExecuteEvents.Execute(target, eventData, ExecuteEvents.pointerClickHandler);
        }
    }
}
