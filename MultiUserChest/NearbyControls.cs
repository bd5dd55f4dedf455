/*
 * Handles the local player's keys and inventory screen for stacking items into nearby chests,
 * sorting the open chest and marking favourite slots. Each update checks that input is allowed,
 * then starts a stacking coroutine or a sort. Favourites are saved as sorted "x,y" strings in the
 * player's custom data. A modified left click toggles them, and a border is drawn after every grid
 * refresh. While stacking runs it sets NearbyStorage.Busy, which blocks a second stack and
 * disables the sort button.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MultiUserChest
{
    [HarmonyPatch]
    internal static class NearbyControls
    {
        /// <summary>
        /// Custom data key. The value is the favourite slots joined with ';', for example
        /// "0,2;3,1".
        /// </summary>
        private const string FavoriteData = "MultiUserChest.FavoriteSlots";
        /// <summary>
        /// The cloned sort button. It is recreated when missing or when the take-all button sits
        /// under another parent.
        /// </summary>
        private static Button sortButton;
        private static MethodInfo isSlotCell;
        /// <summary>
        /// The plugin lookup in SpecialSlot runs once, and these fields cache its result.
        /// </summary>
        private static bool slotApiChecked;
        private static bool equipmentModPresent;

        /// <summary>
        /// Returns false while the player is missing, dead or teleporting, or while the console, a
        /// text input, a menu or focused chat is open. It also returns false while a text field of
        /// either UI system is selected, so keys typed into a field don't stack or mark favourites.
        /// </summary>
        internal static bool InputAllowed()
        {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting()
                || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || Chat.instance && Chat.instance.HasFocus())
            {
                return false;
            }

            GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            return !selected
                || !selected.GetComponent<TMPro.TMP_InputField>()
                && !selected.GetComponent<UnityEngine.UI.InputField>();
        }

        internal static void Update()
        {
            if (!InputAllowed())
            {
                return;
            }

            // Stacking works with or without the inventory screen, but sorting needs it open.
            if (NearbySettings.StackKey.Value.IsDown())
            {
                Stack();
            }

            if (InventoryGui.IsVisible() && NearbySettings.SortKey.Value.IsDown())
            {
                NearbyStorage.SortOpen();
            }
        }

        /// <summary>
        /// Builds a fresh set on each call, so changes persist only once they are written back to
        /// custom data.
        /// </summary>
        private static HashSet<string> Favorites(Player player)
        {
            return player.m_customData.TryGetValue(FavoriteData, out string value)
                ? new HashSet<string>(value.Split(';'))
                : new HashSet<string>();
        }

        /// <summary>
        /// Slot key format: position (3,1) becomes "3,1".
        /// </summary>
        private static string Slot(Vector2i position)
        {
            return position.x + "," + position.y;
        }

        /// <summary>
        /// Reports whether a grid cell belongs to the equipment-and-quickslots plugin. If that
        /// plugin exposes a static IsSlotCell method, that method decides. A failing call counts as
        /// special, so stacking leaves the item alone. Without the method, every cell is special
        /// while the plugin is loaded and the player's inventory is not an ExtendedInventory.
        /// </summary>
        internal static bool SpecialSlot(Vector2i position)
        {
            if (!slotApiChecked)
            {
                slotApiChecked = true;
                equipmentModPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    "modauthor.mods.equipmentandquickslots", out BepInEx.PluginInfo info);
                if (equipmentModPresent)
                {
                    isSlotCell = info.Instance.GetType().Assembly
                        .GetType("EquipmentAndQuickSlots.API")?.GetMethod(
                            "IsSlotCell", BindingFlags.Public | BindingFlags.Static);
                }
            }

            if (isSlotCell is not null)
            {
                try
                {
                    return (bool)isSlotCell.Invoke(null, new object[] { position.x, position.y, null });
                }
                catch (Exception e)
                {
                    Log.LogWarning("Equipment slot lookup failed; stacking paused: " + e.Message);
                    return true;
                }
            }

            return equipmentModPresent
                && !ReflectionHelper.IsType(Player.m_localPlayer.GetInventory(), "ExtendedInventory");
        }

        /// <summary>
        /// An item is kept out of stacking when it is null, in row 0, equipped, in a special cell,
        /// favourited or in a blocked slot. Favourites are parsed again on every call.
        /// </summary>
        internal static bool Protected(Player player, ItemDrop.ItemData item)
        {
            return item is null || item.m_gridPos.y == 0 || item.m_equipped
                || SpecialSlot(item.m_gridPos)
                || Favorites(player).Contains(Slot(item.m_gridPos))
                || InventoryBlock.Get(player.GetInventory()).IsSlotBlocked(item.m_gridPos);
        }

        /// <summary>
        /// Runs before the grid's own left click, first among prefixes. It acts only when the
        /// favourite key is held over an occupied cell of the player grid and nothing is being
        /// dragged. Then it toggles that slot and returns false, so the click doesn't pick up the
        /// item. In every other case it returns true and the normal click runs.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftDown)), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool FavoriteClick(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (!player || !gui || __instance != gui.m_playerGrid || gui.m_dragGo
                || !InputAllowed() || NearbySettings.FavoriteKey.Value == KeyCode.None
                || !Input.GetKey(NearbySettings.FavoriteKey.Value))
            {
                return true;
            }

            Vector2i position = __instance.GetButtonPos(clickHandler.gameObject);
            if (__instance.GetInventory().GetItemAt(position.x, position.y) is null)
            {
                return true;
            }

            HashSet<string> favorites = Favorites(player);
            string slot = Slot(position);
            // Remove fails when the slot wasn't a favourite, so one click adds the slot and the
            // next removes it.
            if (!favorites.Remove(slot))
            {
                favorites.Add(slot);
            }

            // Sorting makes the stored string the same for the same set.
            player.m_customData[FavoriteData] = string.Join(";", favorites.OrderBy(x => x));
            // The border is redrawn at once instead of waiting for the next grid refresh.
            DrawFavorites(__instance);
            return false;
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)), HarmonyPostfix]
        private static void DrawFavorites(InventoryGrid __instance)
        {
            Player player = Player.m_localPlayer;
            if (!player || !InventoryGui.instance || __instance != InventoryGui.instance.m_playerGrid)
            {
                return;
            }

            HashSet<string> favorites = Favorites(player);
            foreach (InventoryElement element in __instance.m_elements)
            {
                if (!element.m_button)
                {
                    continue;
                }

                Transform border = element.m_button.transform.Find("MUC_FavoriteBorder");
                bool active = favorites.Contains(Slot(element.Position));
                // A border object is built only the first time a button's slot is a favourite.
                if (!border && active)
                {
                    RectTransform frame = new GameObject("MUC_FavoriteBorder", typeof(RectTransform)).transform as RectTransform;
                    frame.SetParent(element.m_button.transform, false);
                    frame.anchorMin = Vector2.zero;
                    frame.anchorMax = Vector2.one;
                    // The frame sits 2 units inside the button on every side. Each edge below is a
                    // 1.5-unit strip along one side of it.
                    frame.offsetMin = new Vector2(2f, 2f);
                    frame.offsetMax = new Vector2(-2f, -2f);
                    // The top edge is anchored to the frame's top line and reaches 1.5 units
                    // downward. The other edges work the same way from their own sides.
                    Edge(frame, "Top", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -1.5f), Vector2.zero);
                    Edge(frame, "Bottom", Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 1.5f));
                    Edge(frame, "Left", Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(1.5f, 0f));
                    Edge(frame, "Right", new Vector2(1f, 0f), Vector2.one, new Vector2(-1.5f, 0f), Vector2.zero);
                    border = frame;
                }

                if (border)
                {
                    border.gameObject.SetActive(active);
                }
            }
        }

        /// <summary>
        /// Makes one tinted strip with raycasts off, so clicks still reach the slot button
        /// underneath.
        /// </summary>
        private static void Edge(Transform parent, string name, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = gameObject.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            Image image = gameObject.GetComponent<Image>();
            image.color = new Color(1f, 0.65f, 0.15f, 0.55f);
            image.raycastTarget = false;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)), HarmonyPostfix]
        private static void SortButton(InventoryGui __instance)
        {
            if (!__instance.m_takeAllButton || !__instance.m_currentContainer)
            {
                return;
            }

            if (!sortButton || sortButton.transform.parent != __instance.m_takeAllButton.transform.parent)
            {
                sortButton = UnityEngine.Object.Instantiate(__instance.m_takeAllButton,
                    __instance.m_takeAllButton.transform.parent);
                sortButton.name = "MUC_Sort";
                // A new click event means the copy runs only SortOpen. The gamepad hints and
                // tooltips copied from take-all are removed, and every label reads "Sort".
                sortButton.onClick = new Button.ButtonClickedEvent();
                sortButton.onClick.AddListener(NearbyStorage.SortOpen);
                foreach (UIGamePad pad in sortButton.GetComponentsInChildren<UIGamePad>(true))
                {
                    UnityEngine.Object.Destroy(pad);
                }

                foreach (TMPro.TMP_Text label in sortButton.GetComponentsInChildren<TMPro.TMP_Text>(true))
                {
                    label.text = "Sort";
                }

                foreach (UITooltip tooltip in sortButton.GetComponentsInChildren<UITooltip>(true))
                {
                    UnityEngine.Object.Destroy(tooltip);
                }
            }

            RectTransform take = __instance.m_takeAllButton.transform as RectTransform;
            RectTransform sort = sortButton.transform as RectTransform;
            sort.anchorMin = take.anchorMin;
            sort.anchorMax = take.anchorMax;
            sort.pivot = take.pivot;
            sort.sizeDelta = take.sizeDelta;
            sort.localScale = take.localScale;
            // The button goes on the side away from stack-all: if stack-all lies left of take-all,
            // the offset is positive. With a take-all width of 100, sort sits 108 units to one
            // side. Without stack-all it goes left.
            float direction = -1f;
            if (__instance.m_stackAllButton)
            {
                direction = __instance.m_stackAllButton.transform.position.x < take.position.x ? 1f : -1f;
            }

            sort.anchoredPosition = take.anchoredPosition
                + new Vector2(direction * (take.rect.width + 8f), 0f);
            sortButton.gameObject.SetActive(__instance.m_takeAllButton.gameObject.activeSelf);
            // Disabled while a stack runs or an item is being dragged.
            sortButton.interactable = !NearbyStorage.Busy && !__instance.m_dragGo;
        }

        /// <summary>
        /// Does nothing while NearbyStorage.Busy is set or any player slot is blocked. A held drag
        /// is cleared first, because the routine removes and re-adds inventory items.
        /// </summary>
        private static void Stack()
        {
            Player player = Player.m_localPlayer;
            if (NearbyStorage.Busy || !player || InventoryBlock.Get(player.GetInventory()).IsAnySlotBlocked())
            {
                return;
            }

            if (InventoryGui.instance && InventoryGui.instance.m_dragGo)
            {
                InventoryGui.instance.SetupDragItem(null, null, 1);
            }

            Plugin.Instance.StartCoroutine(StackRoutine(player));
        }

        /// <summary>
        /// Each stackable, unprotected item goes through the containers from NearbyStorage.Find,
        /// skipping any that hold no stackable match. For each match, the item is removed from the
        /// inventory and a clone is sent with NearbyStorage.Transfer. The routine then waits for
        /// the callback before trying the next container.
        /// </summary>
        private static IEnumerator StackRoutine(Player player)
        {
            NearbyStorage.Busy = true;
            try
            {
                Inventory inventory = player.GetInventory();
                // A snapshot, because the loop removes and re-adds items in the live list.
                ItemDrop.ItemData[] items = inventory.m_inventory.ToArray();
                foreach (ItemDrop.ItemData original in items)
                {
                    if (Protected(player, original) || original.m_shared.m_maxStackSize <= 1)
                    {
                        continue;
                    }

                    foreach (Container container in NearbyStorage.Find(player, 0))
                    {
                        // Checked again per container, because an earlier transfer may have
                        // removed the item or moved it into a protected cell.
                        if (!inventory.ContainsItem(original) || Protected(player, original))
                        {
                            break;
                        }

                        if (!container.GetInventory().GetAllItems()
                            .Any(i => InventoryHelper.CanStack(i, original) && NearbyStorage.Same(i, original)))
                        {
                            continue;
                        }

                        // The clone is what gets sent. The original is kept so it can be restored
                        // with the count and position from the callback.
                        ItemDrop.ItemData item = original.Clone();
                        if (!inventory.RemoveItem(original))
                        {
                            break;
                        }

                        ItemDrop.ItemData returned = null;
                        yield return NearbyStorage.Transfer(container, 0, ZDOID.None, 0, item,
                            (ok, moved) => returned = moved);
                        // If the callback gives no item, the container loop for this item ends
                        // here.
                        if (returned is null)
                        {
                            break;
                        }

                        original.m_stack = returned.m_stack;
                        original.m_gridPos = returned.m_gridPos;
                        // The original goes back only if its returned cell is free. Otherwise the
                        // returned item goes through ReturnToPlayer and no more containers are
                        // tried.
                        if (inventory.GetItemAt(original.m_gridPos.x, original.m_gridPos.y) is null)
                        {
                            inventory.m_inventory.Add(original);
                            inventory.Changed();
                        }
                        else
                        {
                            ReturnToPlayer(player, returned);
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Cleared in finally, so an exception in the routine doesn't leave stacking and
                // the sort button locked.
                NearbyStorage.Busy = false;
            }
        }

        /// <summary>
        /// Places the item alone at (0,0) in a 1x1 scratch inventory, so the game's move call can
        /// put it into the player's inventory. Anything still in the scratch inventory afterwards
        /// is dropped one unit above the player. A null item, an empty stack or a missing player
        /// does nothing.
        /// </summary>
        internal static void ReturnToPlayer(Player player, ItemDrop.ItemData item)
        {
            if (item is null || item.m_stack <= 0 || !player)
            {
                return;
            }

            Inventory temp = new Inventory("MUC return", null, 1, 1);
            item.m_gridPos = Vector2i.zero;
            temp.m_inventory.Add(item);
            player.GetInventory().MoveItemToThis(temp, item);
            if (item.m_stack > 0 && temp.ContainsItem(item))
            {
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }
}
