/*
 * Lets the local player craft and place pieces using materials held in nearby chests. While one of
 * the game's requirement checks is running, the count, have and get queries on the local player's
 * inventory also see items in allowed chests within the craft radius. When a craft or placement
 * lacks carried materials, the game's call is cancelled. Gather then moves only the shortfall from
 * chests into Escrow, and the action is replayed with Replaying set so that the remove patches
 * spend escrowed stacks. Finish returns escrow leftovers to the player and releases Busy. For
 * builds, the escrow is kept until the next input frame replays the placement or it expires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MultiUserChest
{
    /// <summary>Requests nearby resources before crafting and placing pieces.</summary>
    [HarmonyPatch]
    internal static class NearbyCrafting
    {
        /// <summary>
        /// True only while a prepared action is being replayed; it switches the extra items from
        /// chest contents to Escrow and enables the spending patches.
        /// </summary>
        internal static bool Replaying;
        /// <summary>
        /// Items already pulled from chests for the pending action but not placed in the inventory;
        /// the removal patches decrement their stacks directly, and Finish hands back whatever
        /// remains.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Escrow = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Nesting depth of the patched requirement checks. Each prefix raises it and each
        /// finalizer lowers it, so it returns to zero even when a check throws.
        /// </summary>
        private static int counting;
        /// <summary>
        /// Piece, ghost pose and needs captured when a placement is deferred; BuildValid compares
        /// the live ghost against them.
        /// </summary>
        private static Piece building;
        private static Vector3 buildPosition;
        private static Quaternion buildRotation;
        /// <summary>
        /// Set by the build's ready callback; keeps the escrow alive after Gather ends so
        /// UpdatePlacement can replay the placement.
        /// </summary>
        private static bool buildReady;
        /// <summary>
        /// Set when the replayed TryPlacePiece runs, so the frame finalizer knows to settle the
        /// escrow.
        /// </summary>
        private static bool buildAttempted;
        /// <summary>
        /// Deadline after which ResumeBuild abandons the prepared placement, two seconds after
        /// gathering completed.
        /// </summary>
        private static float buildExpires;
        private static List<Need> buildNeeds;
        /// <summary>
        /// Short-lived chest list for crafting, plus the player, position, radius and expiry it was
        /// built for.
        /// </summary>
        private static List<Container> cachedChests;
        private static float cacheUntil;
        private static Player cachedPlayer;
        private static Vector3 cachePosition;
        private static float cacheRadius;

        /// <summary>
        /// One merged material demand; Quality -1 accepts any quality.
        /// </summary>
        internal sealed class Need { internal string Name; internal int Amount; internal int Quality = -1; }

        private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool world)
        {
            // The world level is checked only when world is true; the item's world level must then
            // be at least the game's.
            return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!world || item.m_worldLevel >= Game.m_worldLevel);
        }
        internal static int Carried(Player player, string name, int quality = -1)
        {
            // Sums GetAllItems directly instead of calling CountItems, so the chest-inclusive
            // count patch never inflates this figure.
            return player.GetInventory().GetAllItems().Where(i => Matches(i, name, quality, true)).Sum(i => i.m_stack);
        }
        private static List<Container> Chests(Player player)
        {
            float radius = NearbySettings.RadiusFor(1);
            // Rebuilds after 0.2 s, on a change of player or radius, or once the player moves more
            // than 0.5 m (0.25 is the squared distance); otherwise repeated count queries reuse
            // the same list.
            if (player != cachedPlayer || cachedChests == null || Time.time >= cacheUntil || cacheRadius != radius ||
                (player.transform.position - cachePosition).sqrMagnitude > 0.25f)
            {
                cachedChests = NearbyStorage.Find(player, 1);
                cachedPlayer = player;
                cacheRadius = radius;
                cachePosition = player.transform.position;
                cacheUntil = Time.time + 0.2f;
            }
            return cachedChests;
        }
        /// <summary>
        /// The four patched checks bracket counting so that only their inner inventory queries see
        /// extra items; finalizers are used so that an exception still decrements.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirementItems"), HarmonyPrefix] private static void RecipeCountEnter() { counting++; }
        [HarmonyPatch(typeof(Player), "HaveRequirementItems"), HarmonyFinalizer] private static void RecipeCountExit() { counting--; }
        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem"), HarmonyPrefix] private static void IngredientCountEnter() { counting++; }
        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem"), HarmonyFinalizer] private static void IngredientCountExit() { counting--; }
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) }), HarmonyPrefix] private static void PieceCountEnter() { counting++; }
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) }), HarmonyFinalizer] private static void PieceCountExit() { counting--; }
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement"), HarmonyPrefix] private static void DisplayCountEnter() { counting++; }
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement"), HarmonyFinalizer] private static void DisplayCountExit() { counting--; }
        private static bool Counting(Inventory inventory)
        {
            // Only the local player's own inventory is augmented, and only inside a counting
            // bracket or a replay.
            return (counting > 0 || Replaying) && Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory();
        }
        private static IEnumerable<ItemDrop.ItemData> ExtraItems()
        {
            // During a replay only escrowed items are added, so the game sees the gathered
            // snapshot plus carried items.
            if (Replaying) return Escrow;
            // Distance is re-checked against the current radius because the cached list may be up
            // to 0.5 m and 0.2 s stale; chests destroyed since caching fail the Unity null check.
            return Chests(Player.m_localPlayer).Where(c => c && NearbyStorage.Allowed(c, Player.m_localPlayer.GetPlayerID()) && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= NearbySettings.RadiusFor(1))
                .SelectMany(c => c.GetInventory().GetAllItems());
        }
        [HarmonyPatch(typeof(Inventory), "CountItems"), HarmonyPostfix]
        private static void Count(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (!Counting(__instance) || name == null) return;
            // Adds matching extra stacks to the game's own total. For example, carrying 3 Wood
            // with 7 in a chest reports 10.
            __result += ExtraItems().Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);
        }
        [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) }), HarmonyPostfix]
        private static void Have(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // Only turns a false result true; a positive answer from carried items stands.
            if (!__result && Counting(__instance)) __result = ExtraItems().Any(i => Matches(i, name, -1, matchWorldLevel));
        }
        [HarmonyPatch(typeof(Inventory), "GetItem", new Type[] { typeof(string), typeof(int), typeof(bool) }), HarmonyPostfix]
        private static void Get(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
        {
            if (__result != null || !Counting(__instance)) return;
            // Falls back to an extra item only when the inventory had none, matching either the
            // prefab name or the display name, and always requiring the world level.
            __result = ExtraItems().FirstOrDefault(i => (isPrefabName ? InventoryHelper.PrefabName(i) == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality) && i.m_worldLevel >= Game.m_worldLevel);
        }
        // Preserve carried-item priority while spending escrowed resources from the same snapshot.
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) }), HarmonyPrefix]
        private static void Spend(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            // Outside a replay, the game's removal proceeds untouched.
            if (!Replaying || !Counting(__instance)) return;
            int local = __instance.GetAllItems().Where(i => Matches(i, name, itemQuality, worldLevelBased)).Sum(i => i.m_stack);
            // Carried items are spent first: escrow covers only the shortfall, and amount is
            // lowered by what escrow paid so that the original removes the rest. Example: need 10,
            // carry 4, escrow stack 8 gives remaining 6, leaving the escrow stack at 2 and amount
            // at 4.
            int remaining = Mathf.Max(0, amount - local);
            // ToArray lets emptied stacks leave Escrow during the loop.
            foreach (var item in Escrow.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToArray())
            {
                int removed = Mathf.Min(remaining, item.m_stack);
                item.m_stack -= removed; remaining -= removed; amount -= removed;
                if (item.m_stack == 0) Escrow.Remove(item);
                if (remaining == 0) break;
            }
        }
        // Crafting consumes the exact snapshot; never spend a duplicate elsewhere in the inventory.
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) }), HarmonyPrefix]
        private static bool SpendItem(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            // Items that are not escrowed go through normal removal.
            if (!Replaying || !Counting(__instance) || !Escrow.Contains(item)) return true;
            // A negative or oversized amount reports failure and leaves the stack unchanged.
            if (amount < 0 || amount > item.m_stack) { __result = false; return false; }
            item.m_stack -= amount;
            if (item.m_stack == 0) Escrow.Remove(item);
            __result = true;
            return false;
        }
        [HarmonyPatch(typeof(Inventory), "RemoveOneItem"), HarmonyPrefix]
        private static bool SpendOne(Inventory __instance, ItemDrop.ItemData item, ref bool __result) { return SpendItem(__instance, item, 1, ref __result); }
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData) }), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool SpendAll(Inventory __instance, ItemDrop.ItemData item, ref bool __result) { return SpendItem(__instance, item, item != null ? item.m_stack : 0, ref __result); }
        [HarmonyPatch(typeof(Inventory), "ItemCheated", new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) }), HarmonyPostfix]
        private static void PreserveCheated(Inventory __instance, Piece.Requirement[] resources, ref bool __result)
        {
            if (!Replaying || !Counting(__instance) || __result) return;
            // If the carried inventory alone reports no cheated material, an escrowed cheated item
            // whose name matches a requirement still counts.
            __result = Escrow.Any(i => i.m_cheated && resources.Any(r => r.m_resItem && r.m_resItem.m_itemData.m_shared.m_name == i.m_shared.m_name));
        }

        /// <summary>
        /// Keeps only requirements whose upgrader flag matches the current station, scales each by
        /// multiplier, drops zero amounts and merges duplicates by name. For example, Wood 2 and
        /// Wood 3 with multiplier 2 become one Need of Wood 10.
        /// </summary>
        internal static List<Need> Requirements(Player player, Piece.Requirement[] resources, int quality, int multiplier = 1)
        {
            var station = player.GetCurrentCraftingStation();
            bool upgrader = station && station.m_upgrader;
            return resources.Where(r => r.m_resItem && r.m_upgraderResource == upgrader)
                .Select(r => new Need { Name = r.m_resItem.m_itemData.m_shared.m_name, Amount = r.GetAmount(quality) * multiplier })
                .Where(r => r.Amount > 0).GroupBy(r => r.Name).Select(g => new Need { Name = g.Key, Amount = g.Sum(r => r.Amount) }).ToList();
        }
        private static List<Need> RecipeNeeds(Player player, Recipe recipe, int quality, int multiplier)
        {
            if (!recipe.m_requireOnlyOneIngredient) return Requirements(player, recipe.m_resources, quality, multiplier);
            // Single-ingredient recipes ask the game which item to use. That call runs inside a
            // counting bracket, so it may choose an item held only in a chest; if no item is
            // found, the result is null, which Missing treats as nothing to gather.
            var item = player.GetFirstRequiredItem(player.GetInventory(), recipe, quality, out int amount, out _, multiplier);
            return item == null ? null : new List<Need> { new Need { Name = item.m_shared.m_name, Amount = amount, Quality = item.m_quality } };
        }
        internal static bool HasAll(Player player, List<Need> needs)
        {
            // Counts carried plus escrowed stacks; null needs are never satisfied.
            return needs != null && needs.All(n => Carried(player, n.Name, n.Quality)
                + Escrow.Where(i => Matches(i, n.Name, n.Quality, true)).Sum(i => i.m_stack) >= n.Amount);
        }
        internal static bool Missing(Player player, List<Need> needs)
        {
            // Checks carried items only, so chest items visible through the count patches still
            // trigger a gather.
            return needs != null && needs.Any(n => Carried(player, n.Name, n.Quality) < n.Amount);
        }
        /// <summary>
        /// Coroutine that fills Escrow up to each need with one transfer per matching chest stack;
        /// Busy blocks new crafts and placements until Finish clears it.
        /// </summary>
        internal static IEnumerator Gather(Player player, List<Need> needs, int purpose, ZDOID station, Func<bool> valid, Action ready)
        {
            NearbyStorage.Busy = true;
            float radius = NearbySettings.RadiusFor(purpose);
            var origin = player.transform.position;
            bool keepForBuild = false;
            try
            {
                foreach (var need in needs)
                {
                    foreach (var chest in NearbyStorage.Find(player, purpose))
                    {
                        // Stops if the caller's check fails, the radius setting changes, or the
                        // player moves more than 1 m from the start; the finally block still
                        // returns what was gathered.
                        if (!valid() || NearbySettings.RadiusFor(purpose) != radius || (player.transform.position - origin).sqrMagnitude > 1f) yield break;
                        foreach (var original in chest.GetInventory().GetAllItems().Where(i => Matches(i, need.Name, need.Quality, true)).ToArray())
                        {
                            // The shortfall is recomputed before every transfer, so earlier
                            // transfers count. For example, need 10, carry 4 and already escrowed
                            // 5 asks for only 1.
                            int count = need.Amount - Carried(player, need.Name, need.Quality)
                                - Escrow.Where(i => Matches(i, need.Name, need.Quality, true)).Sum(i => i.m_stack);
                            if (count <= 0) break;
                            // Requests a clone capped to the shortfall, leaving the chest's item
                            // object as it is.
                            var stack = original.Clone();
                            stack.m_stack = Mathf.Min(stack.m_stack, count);
                            // Only items the transfer reports as delivered enter Escrow.
                            yield return NearbyStorage.Transfer(chest, purpose, station, 1, stack, (ok, item) => { if (ok && item != null) Escrow.Add(item); });
                            // Chest contents changed, so the crafting chest cache must be rebuilt.
                            cacheUntil = 0f;
                        }
                    }
                }
                // Everything is validated again after the last transfer, because the world may
                // have changed while yielding.
                if (!valid() || NearbySettings.RadiusFor(purpose) != radius || (player.transform.position - origin).sqrMagnitude > 1f || !HasAll(player, needs)) yield break;
                ready();
                // A build's ready callback sets buildReady; the escrow then outlives this
                // coroutine, and ResumeBuild or EndBuildFrame calls Finish.
                keepForBuild = buildReady;
            }
            finally { if (!keepForBuild) Finish(player); }
        }
        internal static void RunWithResources(Action action)
        {
            Replaying = true;
            // The flag is cleared even if the action throws.
            try { action(); }
            finally { Replaying = false; }
        }
        /// <summary>
        /// Settles any pending action: leftover escrow goes back to the player, Busy is released
        /// and the chest cache is invalidated.
        /// </summary>
        private static void Finish(Player player)
        {
            Replaying = false;
            building = null;
            buildReady = false;
            buildAttempted = false;
            foreach (var item in Escrow.ToArray()) NearbyControls.ReturnToPlayer(player, item);
            Escrow.Clear();
            NearbyStorage.Busy = false;
            cacheUntil = 0f;
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Craft(InventoryGui __instance, Player player)
        {
            // Leaves the game in charge for replays, other players, missing recipes and cost-free
            // crafting.
            if (Replaying || player != Player.m_localPlayer || !__instance.m_craftRecipe || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
            // A gather is already running, so this craft request is dropped.
            if (NearbyStorage.Busy) return false;
            var recipe = __instance.m_craftRecipe;
            var upgrade = __instance.m_craftUpgradeItem;
            // An upgrade targets one quality above the item; a fresh craft is quality 1.
            int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
            int multiplier = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
            var needs = RecipeNeeds(player, recipe, quality, multiplier);
            // With enough carried materials, the game crafts normally.
            if (!Missing(player, needs)) return true;
            var gui = __instance;
            var station = player.GetCurrentCraftingStation();
            // GUI state is captured now because the player may change the selection while chests
            // are emptied.
            var selected = gui.m_selectedRecipe;
            int variant = gui.m_craftVariant;
            bool multi = gui.m_multiCrafting;
            Plugin.Instance.StartCoroutine(Gather(player, needs, 1, ZDOID.None,
                () => player && !player.IsDead() && gui && InventoryGui.IsVisible() && gui.m_selectedRecipe.Equals(selected)
                    && player.GetCurrentCraftingStation() == station && (upgrade == null || player.GetInventory().ContainsItem(upgrade)),
                () => {
                    // The captured recipe and options are forced into the GUI only for the
                    // replayed call, and the live values are restored afterwards, even on an
                    // exception.
                    var oldRecipe = gui.m_craftRecipe; var oldUpgrade = gui.m_craftUpgradeItem;
                    int oldVariant = gui.m_craftVariant; int oldAmount = gui.m_multiCraftAmount; bool oldMulti = gui.m_multiCrafting;
                    try {
                        gui.m_craftRecipe = recipe; gui.m_craftUpgradeItem = upgrade; gui.m_craftVariant = variant;
                        gui.m_multiCrafting = multi; gui.m_multiCraftAmount = multiplier;
                        // With Replaying set, this prefix passes the call straight to the game
                        // while the count and remove patches use Escrow.
                        RunWithResources(() => gui.DoCrafting(player));
                    } finally {
                        gui.m_craftRecipe = oldRecipe; gui.m_craftUpgradeItem = oldUpgrade;
                        gui.m_craftVariant = oldVariant; gui.m_multiCrafting = oldMulti; gui.m_multiCraftAmount = oldAmount;
                    }
                }));
            // The original craft is skipped here; it runs later from the ready callback.
            return false;
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Build(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || __instance.m_noPlacementCost || __instance.NoCostCheat()) return true;
            // Replayed placement: it is marked as attempted so the frame finalizer calls Finish,
            // and it is allowed only if the ghost still matches and carried plus escrowed items
            // cover the needs.
            if (Replaying && buildReady) { buildAttempted = true; __instance.UpdatePlacementGhost(true); return BuildValid(__instance) && HasAll(__instance, buildNeeds); }
            if (NearbyStorage.Busy) return false;
            var needs = Requirements(__instance, piece.m_resources, 0);
            // With enough carried materials, the game places normally.
            if (!Missing(__instance, needs)) return true;
            __instance.UpdatePlacementGhost(true);
            // An invalid or missing ghost is left for the game to reject.
            if (!__instance.m_placementGhost || __instance.m_placementStatus != Player.PlacementStatus.Valid) return true;
            building = piece; buildPosition = __instance.m_placementGhost.transform.position;
            buildRotation = __instance.m_placementGhost.transform.rotation; buildNeeds = needs;
            var player = __instance;
            // The ready callback only arms the placement for two seconds; the actual placement
            // happens in a later UpdatePlacement frame.
            Plugin.Instance.StartCoroutine(Gather(player, needs, 1, ZDOID.None, () => BuildValid(player),
                () => { buildReady = true; buildExpires = Time.time + 2f; }));
            // Reports no placement and skips the game's attempt.
            __result = false;
            return false;
        }
        private static bool BuildValid(Player player)
        {
            // The pending placement stays valid while the same piece is selected in place mode and
            // the ghost is within 0.2 m (0.04 squared) and 1 degree of the captured pose.
            return player && !player.IsDead() && player.InPlaceMode() && building && player.GetSelectedPiece() == building && player.m_placementGhost
                && (player.m_placementGhost.transform.position - buildPosition).sqrMagnitude < 0.04f
                && Quaternion.Angle(player.m_placementGhost.transform.rotation, buildRotation) < 1f;
        }
        [HarmonyPatch(typeof(Player), "UpdatePlacement"), HarmonyPrefix]
        private static void ResumeBuild(Player __instance, bool takeInput)
        {
            if (__instance != Player.m_localPlayer || !buildReady) return;
            // Drops a prepared placement that drifted or was not replayed within its two seconds.
            if (!BuildValid(__instance) || Time.time > buildExpires) { Finish(__instance); return; }
            // Without input, the escrow waits for a later frame.
            if (!takeInput) return;
            // Only this frame is replayed; a delayed or moved prepared ghost cannot spend materials.
            __instance.m_placePressedTime = Time.time;
            // Replaying lasts only for this UpdatePlacement call; EndBuildFrame clears it.
            Replaying = true;
        }
        [HarmonyPatch(typeof(Player), "UpdatePlacement"), HarmonyFinalizer]
        private static void EndBuildFrame(Player __instance, Exception __exception)
        {
            if (__instance != Player.m_localPlayer || !buildReady) return;
            Replaying = false;
            // Once the placement was tried or the frame threw, the escrow is settled; otherwise it
            // waits for another frame.
            if (buildAttempted || __exception != null) Finish(__instance);
        }
    }
}
