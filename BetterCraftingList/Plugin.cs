/*
 * Adds a search field above the crafting recipe list and replaces the list's scrolling. LateUpdate
 * attaches the field while the inventory is visible; each keystroke only schedules a query, which
 * is applied about 75 ms after the last edit by calling the game's UpdateCraftingPanel. That
 * rebuild runs through the UpdateRecipeList and AddRecipeToList patches, which filter recipes by
 * localized name and keep the scroll offset. While the field has focus, or during the frame it
 * gained or lost focus, inventory hotkeys, gamepad handling and player input are suppressed.
 * Detach restores the saved ScrollRect and viewport settings, and hiding the inventory empties the
 * search.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterCraftingList;

[BepInPlugin(Id, "Better Crafting List", "0.1.2")]
public sealed class Plugin : BaseUnityPlugin {
	public const string Id = "local.bettercraftinglist";
	/// <summary>
	/// Delegate to the private UpdateCraftingPanel, bound once; LateUpdate calls it with false to
	/// rebuild the list.
	/// </summary>
	private static readonly Action<InventoryGui, bool> Refresh = AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
	private static Plugin instance;
	private Harmony harmony;
	private InventoryGui gui;
	private ScrollRect scroll;
	private RectTransform viewport;
	private RectTransform originalViewport;
	private TMP_InputField search;
	/// <summary>
	/// originalMax through originalMovement are captured in Attach and written back in Detach.
	/// </summary>
	private Vector2 originalMax;
	private int originalSteps;
	private bool originalInertia;
	private ScrollRect.MovementType originalMovement;
	private string query = "";
	/// <summary>
	/// pendingQuery is the trimmed text the user typed; query is only updated from it once the
	/// debounce delay has passed.
	/// </summary>
	private string pendingQuery = "";
	private bool searchPending;
	private float searchAfter;
	private readonly Dictionary<string, string> localizedNames = new Dictionary<string, string>();
	/// <summary>
	/// Frame number of the last select, deselect or submit; Editing stays true through that frame,
	/// so a key that changes focus is not also read by the game. With a submit at frame 500, input
	/// is blocked for the rest of frame 500.
	/// </summary>
	private int suppressFrame = -1;

	[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
	private static class FilterRecipes {
		/// <summary>
		/// Skipping the original hides a recipe that does not match. For a matching one, the
		/// original runs only when RecipeRows.Add returns false.
		/// </summary>
		private static bool Prefix(InventoryGui __instance, Recipe __1, ItemDrop.ItemData __2, bool __3) {
			if (!Matches(__1)) return false;
			return !RecipeRows.Add(__instance, __1, __2, __3);
		}
	}

	[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
	private static class KeepScrollPosition {
		/// <summary>
		/// Stores the distance from the top in viewport units: a normalized position of 0.75 with
		/// 400 units of travel saves (1 - 0.75) * 400 = 100, which the postfix turns back into a
		/// position after the rebuild.
		/// </summary>
		private static void Prefix(InventoryGui __instance, ref List<Recipe> __0, out float __state) {
			ScrollRect scroll = __instance.m_recipeListRoot.GetComponentInParent<ScrollRect>();
			__state = IsCraftingScroll(scroll) ? (1f - Mathf.Clamp01(scroll.verticalNormalizedPosition)) * Travel(scroll) : 0f;
			RecipeRows.Begin(__instance);
			// Filtering here as well as in FilterRecipes means the list the original builds from
			// holds only matches.
			if (instance != null && instance.query.Length > 0) __0 = __0.FindAll(Matches);
		}
		/// <summary>
		/// Redirects the single Object.Destroy(Object) call in UpdateRecipeList to
		/// RecipeRows.Release. Any other count throws, which makes the patch fail instead of
		/// redirecting the wrong call.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
			MethodInfo destroy = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Destroy), new[] { typeof(UnityEngine.Object) });
			int count = 0;
			foreach (CodeInstruction instruction in instructions) {
				if (instruction.Calls(destroy)) {
					instruction.operand = AccessTools.Method(typeof(RecipeRows), nameof(RecipeRows.Release));
					count++;
				}
				yield return instruction;
			}
			if (count != 1) throw new InvalidOperationException("Recipe row release call changed.");
		}
		private static void Postfix(InventoryGui __instance, float __state) {
			ScrollRect scroll = __instance.m_recipeListRoot.GetComponentInParent<ScrollRect>();
			if (!IsCraftingScroll(scroll)) return;
			scroll.StopMovement();
			float travel = Travel(scroll);
			// Keeps the same pixel offset: 100 saved with a new travel of 200 gives 1 - 100/200 =
			// 0.5; if the content now fits, it snaps to the top.
			scroll.verticalNormalizedPosition = travel > 0f ? Mathf.Clamp01(1f - __state / travel) : 1f;
			// Zero steps lets the scrollbar move freely instead of snapping to discrete positions.
			__instance.m_recipeListScroll.numberOfSteps = 0;
		}
	}

	[HarmonyPatch(typeof(ScrollRect), nameof(ScrollRect.OnScroll))]
	private static class ScrollOneRow {
		/// <summary>
		/// Takes over wheel scrolling for the crafting list only. Each notch moves one row:
		/// m_recipeListSpace is converted from content space into viewport units and divided by
		/// travel, so a 32-unit row with 320 of travel moves 0.1, with positive wheel values moving
		/// toward the top (1). The event is used and the original never runs, even when the list is
		/// inactive.
		/// </summary>
		private static bool Prefix(ScrollRect __instance, PointerEventData __0) {
			if (!IsCraftingScroll(__instance)) return true;
			if (!__instance.IsActive() || __0 == null) return false;
			float wheel = __0.scrollDelta.y;
			float dir = wheel == 0f ? 0f : Mathf.Sign(wheel);
			float travel = Travel(__instance);
			__instance.StopMovement();
			if (travel > 0f && dir != 0f) {
				RectTransform viewport = __instance.viewport != null ? __instance.viewport : __instance.transform as RectTransform;
				Vector3 step = __instance.content.TransformVector(Vector3.up * InventoryGui.instance.m_recipeListSpace);
				float rowHeight = Mathf.Abs(viewport.InverseTransformVector(step).y);
				__instance.verticalNormalizedPosition = Mathf.Clamp01(__instance.verticalNormalizedPosition + dir * rowHeight / travel);
			}
			__0.Use();
			return false;
		}
	}

	[HarmonyPatch(typeof(ScrollRectEnsureVisible), nameof(ScrollRectEnsureVisible.CenterOnItem))]
	private static class CenterRecipe {
		/// <summary>
		/// Applies only to the inventory's recipe ScrollRectEnsureVisible. Shifts the position by
		/// the vertical gap between the item's center and the viewport's center in viewport space,
		/// divided by travel; when nothing can scroll, it snaps to the top.
		/// </summary>
		private static bool Prefix(ScrollRectEnsureVisible __instance, RectTransform __0) {
			InventoryGui inventory = InventoryGui.instance;
			if (inventory == null || inventory.m_recipeEnsureVisible != __instance || __0 == null) return true;
			ScrollRect scroll = inventory.m_recipeListRoot.GetComponentInParent<ScrollRect>();
			if (!IsCraftingScroll(scroll)) return true;
			RectTransform viewport = scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;
			float travel = Travel(scroll);
			scroll.StopMovement();
			if (travel <= 0f) {
				scroll.verticalNormalizedPosition = 1f;
				return false;
			}
			Vector3 point = viewport.InverseTransformPoint(__0.TransformPoint(__0.rect.center));
			scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + (point.y - viewport.rect.center.y) / travel);
			return false;
		}
	}

	[HarmonyPatch(typeof(InventoryGui), "Update")]
	private static class TypingKeys {
		/// <summary>
		/// Replaces every GetButtonDown(string) and GetKeyDown(KeyCode, bool) call in
		/// InventoryGui.Update with static wrappers that take the same arguments, so typed letters
		/// cannot trigger inventory actions.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
			MethodInfo button = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) });
			MethodInfo key = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKeyDown), new[] { typeof(KeyCode), typeof(bool) });
			foreach (CodeInstruction instruction in instructions) {
				if (instruction.Calls(button)) instruction.operand = AccessTools.Method(typeof(Plugin), nameof(Plugin.InventoryButtonDown));
				if (instruction.Calls(key)) instruction.operand = AccessTools.Method(typeof(Plugin), nameof(Plugin.InventoryKeyDown));
				yield return instruction;
			}
		}
	}

	[HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
	private static class TypingGamepad {
		private static bool Prefix() => !Editing();
	}

	[HarmonyPatch(typeof(Player), "TakeInput")]
	private static class TypingPlayerInput {
		private static void Postfix(Player __instance, ref bool __result) {
			if (__instance == Player.m_localPlayer && Editing()) __result = false;
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
	private static class TypingPlayerControls {
		/// <summary>
		/// Priority.Last runs this prefix after other prefixes, so its cleared values are the ones
		/// the method receives; ___m_autoRun is the player's private field, reset so an active
		/// auto-run also stops.
		/// </summary>
		[HarmonyPriority(Priority.Last)]
		private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
			ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
			ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge, ref bool ___m_autoRun) {
			if (__instance != Player.m_localPlayer || !Editing()) return;
			movedir = Vector3.zero;
			attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
			jump = crouch = run = autoRun = dodge = false;
			___m_autoRun = false;
		}
	}

	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
	private static class ClearSearch {
		/// <summary>
		/// SetTextWithoutNotify empties the field without firing onValueChanged, so OnSearch does
		/// not schedule a new query.
		/// </summary>
		private static void Postfix() {
			if (instance == null) return;
			instance.query = "";
			instance.pendingQuery = "";
			instance.searchPending = false;
			instance.localizedNames.Clear();
			if (instance.search != null) {
				instance.search.DeactivateInputField();
				instance.search.SetTextWithoutNotify("");
			}
		}
	}

	private void Awake() {
		instance = this;
		harmony = new Harmony(Id);
		harmony.PatchAll(typeof(Plugin).Assembly);
	}

	/// <summary>
	/// Re-attaches when the inventory instance changed or the field was destroyed. A due query is
	/// applied only when a local player exists, and the list jumps to the top. RecipeRows.Render
	/// runs on every frame the inventory is visible, even when scroll is null.
	/// </summary>
	private void LateUpdate() {
		if (InventoryGui.instance == null || !InventoryGui.IsVisible()) return;
		if (gui != InventoryGui.instance || search == null) Attach(InventoryGui.instance);
		if (searchPending && Time.unscaledTime >= searchAfter && gui != null && Player.m_localPlayer != null) {
			query = pendingQuery;
			searchPending = false;
			Refresh(gui, false);
			if (scroll != null) {
				scroll.StopMovement();
				scroll.verticalNormalizedPosition = 1f;
			}
		}
		RecipeRows.Render(scroll);
	}

	/// <summary>
	/// Detaches first, then requires a ScrollRect whose content is the recipe root. When it has no
	/// viewport, the bounds fall back to a Mask or RectMask2D rect, which becomes the viewport; the
	/// bounds need a parent to hold the search row. Inertia is turned off and movement clamped for
	/// the row-based scrolling.
	/// </summary>
	private void Attach(InventoryGui source) {
		Detach();
		ScrollRect parent = source.m_recipeListRoot.GetComponentInParent<ScrollRect>();
		if (parent == null || parent.content != source.m_recipeListRoot) return;
		RectTransform bounds = parent.viewport;
		if (bounds == null) {
			Mask mask = source.m_recipeListRoot.GetComponentInParent<Mask>();
			RectMask2D clip = source.m_recipeListRoot.GetComponentInParent<RectMask2D>();
			bounds = mask != null ? mask.rectTransform : clip != null ? clip.rectTransform : null;
		}
		if (bounds == null || bounds.parent == null) return;
		gui = source; scroll = parent; viewport = bounds; originalViewport = parent.viewport; parent.viewport = bounds;
		originalMax = bounds.offsetMax; originalSteps = gui.m_recipeListScroll.numberOfSteps;
		originalInertia = scroll.inertia; originalMovement = scroll.movementType;
		scroll.inertia = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.StopMovement();
		gui.m_recipeListScroll.numberOfSteps = 0;
		RectTransform searchRow = NewRect("CraftingSearch", bounds.parent);
		searchRow.anchorMin = new Vector2(bounds.anchorMin.x, bounds.anchorMax.y);
		searchRow.anchorMax = bounds.anchorMax;
		searchRow.pivot = new Vector2(.5f, 1f);
		// The row spans the top 34 units of the original bounds; the viewport top is later lowered
		// by 40, which leaves a 6-unit gap.
		searchRow.offsetMin = new Vector2(bounds.offsetMin.x, originalMax.y - 34f);
		searchRow.offsetMax = originalMax;
		Image image = searchRow.gameObject.AddComponent<Image>();
		image.color = new Color(.08f, .08f, .08f, 1f);

		RectTransform textArea = NewRect("TextArea", searchRow);
		Stretch(textArea, 8f, 4f);
		textArea.gameObject.AddComponent<RectMask2D>();
		TMP_Text text = NewText("Text", textArea);
		TMP_Text placeholder = NewText("Search", textArea);
		placeholder.text = "Search";
		placeholder.color = new Color(.7f, .7f, .7f, 1f);

		search = searchRow.gameObject.AddComponent<TMP_InputField>();
		search.textViewport = textArea;
		search.textComponent = text;
		search.placeholder = placeholder;
		search.targetGraphic = image;
		search.lineType = TMP_InputField.LineType.SingleLine;
		search.characterLimit = 100;
		search.richText = false;
		search.transition = Selectable.Transition.None;
		search.navigation = new Navigation { mode = Navigation.Mode.None };
		search.onValueChanged.AddListener(OnSearch);
		search.onSelect.AddListener(_ => suppressFrame = Time.frameCount);
		search.onDeselect.AddListener(_ => suppressFrame = Time.frameCount);
		// Enter releases focus and clears the UI selection; setting suppressFrame keeps that same
		// key press away from the game.
		search.onSubmit.AddListener(_ => {
			search.DeactivateInputField();
			if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
			suppressFrame = Time.frameCount;
		});

		viewport.offsetMax = new Vector2(originalMax.x, originalMax.y - 40f);
		// The last sibling is drawn over the list.
		searchRow.SetAsLastSibling();
	}

	private TMP_Text NewText(string name, Transform parent) {
		RectTransform rect = NewRect(name, parent);
		Stretch(rect, 0f, 0f);
		TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
		text.font = gui.m_recipeName.font;
		text.fontSize = 18f;
		text.color = Color.white;
		text.alignment = TextAlignmentOptions.MidlineLeft;
		text.textWrappingMode = TextWrappingModes.NoWrap;
		text.richText = false;
		text.raycastTarget = false;
		return text;
	}

	private static RectTransform NewRect(string name, Transform parent) {
		RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
		rect.SetParent(parent, false);
		return rect;
	}

	private static void Stretch(RectTransform rect, float x, float y) {
		rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
		rect.offsetMin = new Vector2(x, y); rect.offsetMax = new Vector2(-x, -y);
	}

	/// <summary>
	/// Each keystroke pushes the deadline out: edits at 10.00 s and 10.05 s apply at 10.125 s or
	/// later. Nothing is pending when the trimmed text equals the applied query.
	/// </summary>
	private void OnSearch(string value) {
		pendingQuery = value.Trim();
		searchPending = query != pendingQuery;
		searchAfter = Time.unscaledTime + .075f;
	}

	/// <summary>
	/// With no query, or a recipe or item that is null, everything matches. Otherwise a match is a
	/// case-insensitive substring of the localized name, cached by raw name; without a Localization
	/// instance, the raw name is used.
	/// </summary>
	private static bool Matches(Recipe recipe) {
		if (instance == null || instance.query.Length == 0 || recipe == null || recipe.m_item == null) return true;
		string name = recipe.m_item.m_itemData.m_shared.m_name;
		if (!instance.localizedNames.TryGetValue(name, out string localized)) {
			localized = Localization.instance != null ? Localization.instance.Localize(name) : name;
			instance.localizedNames[name] = localized;
		}
		return localized.IndexOf(instance.query, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	private static bool Editing() => instance != null && instance.search != null && (instance.search.isFocused || instance.suppressFrame >= Time.frameCount);
	private static bool InventoryButtonDown(string name) => !Editing() && ZInput.GetButtonDown(name);
	private static bool InventoryKeyDown(KeyCode key, bool logWarning) => !Editing() && ZInput.GetKeyDown(key, logWarning);

	private static bool IsCraftingScroll(ScrollRect target) => InventoryGui.instance != null && target != null && target.content == InventoryGui.instance.m_recipeListRoot;

	/// <summary>
	/// Returns content height minus viewport height, measured in viewport space from the content's
	/// bottom-left and top-left corners and never below zero: 900 of content in a 500-unit viewport
	/// gives 400.
	/// </summary>
	private static float Travel(ScrollRect target) {
		RectTransform viewport = target.viewport;
		if (viewport == null) viewport = target.transform as RectTransform;
		Vector3[] corners = new Vector3[4];
		target.content.GetWorldCorners(corners);
		float contentHeight = Mathf.Abs(viewport.InverseTransformPoint(corners[1]).y - viewport.InverseTransformPoint(corners[0]).y);
		return Mathf.Max(0f, contentHeight - viewport.rect.height);
	}

	/// <summary>
	/// Restores the saved viewport, scroll and scrollbar settings, then removes the field. It is
	/// deactivated first because Destroy only takes effect later, and this keeps a stale field from
	/// showing or receiving input in between.
	/// </summary>
	private void Detach() {
		if (viewport != null) viewport.offsetMax = originalMax;
		if (scroll != null) scroll.viewport = originalViewport;
		if (scroll != null) { scroll.inertia = originalInertia; scroll.movementType = originalMovement; }
		if (gui != null && gui.m_recipeListScroll != null) gui.m_recipeListScroll.numberOfSteps = originalSteps;
		if (search != null) {
			search.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(search.gameObject);
		}
		search = null; viewport = null; scroll = null; gui = null; query = ""; pendingQuery = ""; searchPending = false; localizedNames.Clear();
	}
	/// <summary>
	/// Unpatches, restores the UI, clears RecipeRows, then releases the static instance that the
	/// patches check.
	/// </summary>
	private void OnDestroy() { harmony?.UnpatchSelf(); Detach(); RecipeRows.Clear(); instance = null; }
}
