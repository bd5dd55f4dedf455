/*
 * Exercises the crafting list plug-in on a client whose local player has the inventory open with
 * 40 generated recipes. It covers a search field that filters by localized name after a short
 * pause, and player input being held back while that field has focus. It also covers row views
 * created a few per frame for visible rows only, and scrolling that moves one row per wheel notch
 * and centres a selected recipe. The constructor builds the whole setup; tests then advance frames
 * through Loader and read the list through helpers that sort rows from the top and read each row's
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using Tests;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace BetterCraftingList.Tests
{
    public sealed class CraftingListTests : PluginTest
    {
        private readonly InventoryGui gui;
        private readonly ScrollRect scroll;

        /// <summary>A client with its local player at a station: 40 recipes, every third one named "Bronze n", the rest "Iron n".</summary>
        public CraftingListTests()
        {
            World.Start(World.Prefabs(), dedicated: false);
            gui = World.Inventory();
            World.LocalPlayer();
            ZInput.m_buttonsDown.Clear();
            for (int i = 0; i < 40; i++)
            {
                var item = World.Prefab("Item" + i).AddComponent<ItemDrop>();
                item.m_itemData.m_shared.m_name = "$item_" + i;
                item.m_itemData.m_shared.m_icons = new[] { new Sprite() };
                // i % 3 == 0 gives 14 Bronze names (0, 3, …, 39) among the 40, which the filter
                // test counts.
                Localization.instance.m_translations["item_" + i] = (i % 3 == 0 ? "Bronze " : "Iron ") + i;
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = item;
                // Only recipe 0 makes two items, so its row reads "Bronze 0 x2".
                recipe.m_amount = i == 0 ? 2 : 1;
                ObjectDB.instance.m_recipes.Add(recipe);
            }
            gui.Show();
            scroll = gui.m_recipeListRoot.GetComponentInParent<ScrollRect>();
        }

        private TMP_InputField Search { get { return gui.GetComponentInChildren<TMP_InputField>(); } }
        /// <summary>The list's rows in use, from the top.</summary>
        private List<RectTransform> Rows
        {
            // Only direct children of the list root count, ordered by descending y so index 0 is
            // the top row.
            get { return gui.m_recipeListRoot.GetComponentsInChildren<RectTransform>().Where(row => row.parent == gui.m_recipeListRoot).OrderBy(row => -row.anchoredPosition.y).ToList(); }
        }
        /// <summary>
        /// Includes inactive buttons, so the count covers every view created, shown or not.
        /// </summary>
        private Button[] Views { get { return scroll.viewport.GetComponentsInChildren<Button>(true); } }
        /// <summary>
        /// A row without a view yields null, which the tests use to see which rows have no view.
        /// </summary>
        private static string Name(Transform row) { var view = row.GetComponentInChildren<Button>(); return view == null ? null : view.transform.Find("name").GetComponent<TMP_Text>().text; }
        /// <summary>
        /// TakeInput is not public, so it is called through reflection.
        /// </summary>
        private bool TakesInput { get { return (bool)AccessTools.Method(typeof(Player), "TakeInput").Invoke(Player.m_localPlayer, null); } }
        private void Click(GameObject target, PointerEventData.InputButton button)
        {
            ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = button }, ExecuteEvents.pointerClickHandler);
        }

        private void Wheel(float notches)
        {
            scroll.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, notches) });
        }

        [Fact]
        public void TypingFiltersByLocalizedNameAfterAPauseAndHidingClears()
        {
            Loader.RunFrames(1);
            var field = (RectTransform)Search.transform;
            Assert.Equal("Search", field.name == "CraftingSearch" ? field.Find("TextArea/Search").GetComponent<TMP_Text>().text : null);
            // The viewport is 40 units shorter than the scroll area.
            Assert.Equal(scroll.viewport.rect.height + 40f, ((RectTransform)scroll.transform).rect.height);

            // Mixed case and a trailing space still match "Bronze n", so matching ignores case.
            Search.text = "bRONZE ";
            // Four frames later the list is still unfiltered; the fifth frame applies the filter,
            // leaving the 14 Bronze rows.
            Loader.RunFrames(4);
            Assert.Equal(40, Rows.Count);
            Loader.RunFrames(1);
            Assert.Equal(14, Rows.Count);
            Loader.RunFrames(4);
            // Filtered rows keep recipe order, so the twelfth is Bronze 33 (0, 3, …, 33); row 12
            // has no view yet.
            Assert.Equal(new[] { "Bronze 0 x2", "Bronze 3", "Bronze 33", null }, new[] { Name(Rows[0]), Name(Rows[1]), Name(Rows[11]), Name(Rows[12]) });

            gui.Hide();
            // Hiding clears the text, and showing again brings back all 40 rows.
            Assert.Equal("", Search.text);
            gui.Show();
            Assert.Equal(40, Rows.Count);
        }

        [Fact]
        public void WhileTypingThePlayerAndTheInventoryKeysGetNoInput()
        {
            Loader.RunFrames(1);
            var player = Player.m_localPlayer;
            // With the field selected, SetControls leaves movement, attack, jump and dodge unset,
            // the Inventory key leaves the GUI open and the stick-down key selects no recipe.
            EventSystem.current.SetSelectedGameObject(Search.gameObject);
            Assert.False(TakesInput);
            player.SetControls(Vector3.up, true, true, true, true, true, true, true, true, true, false, true);
            Assert.Equal((0f, false, false, false), (player.m_moveDir.y, player.m_attack, player.m_jump, player.m_dodge));
            ZInput.m_buttonsDown.UnionWith(new[] { "Inventory", "JoyLStickDown" });
            Loader.RunFrames(1);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal("", gui.m_recipeName.text);

            // Submitting drops focus, but input stays blocked while Inventory is still held, so
            // that press cannot close the GUI. Once the key is released, input returns and the
            // held stick-down selects the first recipe.
            Search.OnSubmit(null);
            Assert.False(Search.isFocused);
            Assert.False(TakesInput);
            ZInput.m_buttonsDown.Remove("Inventory");
            Loader.RunFrames(1);
            Assert.True(TakesInput);
            Assert.Equal("Bronze 0", gui.m_recipeName.text);
            ZInput.m_buttonsDown.Add("Inventory");
            Loader.RunFrames(1);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void ViewsFollowTheViewportFourNewOnesAFrameAndClicksReachTheirRows()
        {
            // Views are added four per frame (4, 8, 12) and stop at 12 once the viewport's rows
            // are covered.
            for (int frame = 1; frame <= 3; frame++)
            {
                Loader.RunFrames(1);
                Assert.Equal(4 * frame, Views.Length);
            }
            Loader.RunFrames(2);
            Assert.Equal(12, Views.Length);
            var rows = Rows;
            Assert.Equal(new[] { "Bronze 0 x2", "Iron 1", "Iron 11", null }, new[] { Name(rows[0]), Name(rows[1]), Name(rows[11]), Name(rows[12]) });
            var view = rows[1].GetComponentInChildren<Button>();
            Assert.Same(ObjectDB.instance.m_recipes[1].m_item.m_itemData.GetIcon(), view.transform.Find("icon").GetComponent<Image>().sprite);
            Assert.False(view.transform.Find("QualityLevel").gameObject.activeSelf);

            // Ten notches move ten rows: rows 7 and 22 have no view while rows 9 to 21 do, and the
            // view count matches the named rows, so views are reused rather than added.
            for (int row = 0; row < 10; row++) Wheel(-1f);
            Loader.RunFrames(1);
            Assert.Equal(new[] { null, "Bronze 9", "Iron 20", "Bronze 21", null }, new[] { Name(rows[7]), Name(rows[9]), Name(rows[20]), Name(rows[21]), Name(rows[22]) });
            Assert.Equal(rows.Count(row => Name(row) != null), Views.Length);

            // The left click selects the recipe through the view; only the middle click is passed
            // on to the row, so the recorder sees just that.
            var recorder = rows[20].gameObject.AddComponent<ClickRecorder>();
            view = rows[20].GetComponentInChildren<Button>();
            Click(view.gameObject, PointerEventData.InputButton.Left);
            Click(view.gameObject, PointerEventData.InputButton.Middle);
            Loader.RunFrames(1);
            Assert.Equal("Iron 20", gui.m_recipeName.text);
            Assert.True(view.transform.Find("selected").gameObject.activeSelf);
            Assert.Equal(new[] { PointerEventData.InputButton.Middle }, recorder.Clicks);
        }

        [Fact]
        public void TheWheelMovesOneRowARefreshKeepsThePlaceAndASelectionIsCentred()
        {
            Loader.RunFrames(1);
            float top = scroll.content.anchoredPosition.y;
            Wheel(-1f);
            // One notch moves the content by exactly one row spacing, and rebuilding the panel
            // through reflection keeps that offset.
            Assert.Equal(top + gui.m_recipeListSpace, scroll.content.anchoredPosition.y, 3);
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel").Invoke(gui, new object[] { false });
            Assert.Equal(top + gui.m_recipeListSpace, scroll.content.anchoredPosition.y, 3);

            var select = AccessTools.Method(typeof(InventoryGui), "OnSelectedRecipe");
            var row = (RectTransform)Rows[20];
            // Selecting row 20 centres it in the viewport; selecting the first row clamps back to
            // the top position.
            select.Invoke(gui, new object[] { row.gameObject });
            Assert.Equal(scroll.viewport.rect.center.y, scroll.viewport.InverseTransformPoint(row.TransformPoint(row.rect.center)).y, 3);
            select.Invoke(gui, new object[] { Rows[0].gameObject });
            Assert.Equal(1f, scroll.verticalNormalizedPosition, 3);
            Assert.Equal(top, scroll.content.anchoredPosition.y, 3);
        }
    }

    /// <summary>
    /// Records which buttons clicked a row, so a test can check which clicks a view passes on.
    /// </summary>
    public sealed class ClickRecorder : MonoBehaviour, IPointerClickHandler
    {
        public readonly List<PointerEventData.InputButton> Clicks = new List<PointerEventData.InputButton>();
        public void OnPointerClick(PointerEventData eventData) { Clicks.Add(eventData.button); }
    }
}
