/*
 * Checks a plug-in that reaches chests near the player. It stacks into them, sorts the open chest,
 * marks favourite slots, and pulls missing resources for crafting, building and station use,
 * obeying wards and chest privacy. Tests run in a hosted game with the local player at the origin,
 * and simulated input is fed through the harness's Input and ZInput sets. Chests are built with
 * Chest and Add and compared by the text that Contents produces. The last test drives the
 * server-side request broker directly through two Remote peers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Tests;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MultiUserChest.Tests
{
    public sealed class NearbyChestTests : PluginTest
    {
        private readonly Player player;
        private readonly InventoryGui gui;
        private readonly Inventory inventory;

        /// <summary>A hosted game: the local player at the origin, on the server, owning what it spawns.</summary>
        public NearbyChestTests()
        {
            World.Start(World.Prefabs(), dedicated: false);
            gui = World.Inventory();
            player = World.LocalPlayer();
            inventory = player.GetInventory();
            // Clears simulated keys and buttons so no input from an earlier test is seen.
            Input.pressed.Clear(); Input.held.Clear(); ZInput.m_buttonsDown.Clear();
            Loader.RunFrames(1);
        }

        private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string key)
        {
            return Chainloader.PluginInfos[Plugin.Id].Instance.Config.Bind("Server", key, default(T));
        }

        /// <summary>Rewrites one setting's line in the plug-in's .cfg file.</summary>
        private static void Edit(string key, string value)
        {
            var config = Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");
            // Rewrites only lines that start with "key =" and leaves the rest of the file
            // untouched.
            File.WriteAllLines(config, File.ReadAllLines(config).Select(line => line.StartsWith(key + " =") ? key + " = " + value : line));
        }

        private static IEnumerable<string> Placed(float x)
        {
            // Matches x exactly, so only objects placed at that ghost position count.
            return ZNetScene.instance.m_instances.Values.Where(view => view && view.transform.position.x == x).Select(view => view.name);
        }

        private static ItemDrop.ItemData Add(Inventory inventory, string name, int stack, int x, int y)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            // Clones the prefab's item data and adds it straight to the inventory list at the
            // given slot, which bypasses the inventory's own placement.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_gridPos = new Vector2i(x, y);
            inventory.m_inventory.Add(item);
            return item;
        }

        private static Container Chest(float x, params (string name, int stack)[] items)
        {
            var chest = World.Spawn<Container>("piece_chest_wood", new Vector3(x, 0f, 0f));
            // Fills slots row by row, five per row: the tenth item (i = 9) lands at (4, 1).
            for (int i = 0; i < items.Length; i++) Add(chest.GetInventory(), items[i].name, items[i].stack, i % 5, i / 5);
            return chest;
        }

        private static string Contents(Inventory inventory)
        {
            // Lists items by row, then column, as name:stack@x,y, e.g. "Wood:5@0,0".
            return string.Join(" ", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_dropPrefab.name + ":" + i.m_stack + "@" + i.m_gridPos.x + "," + i.m_gridPos.y));
        }

        private static void Press(KeyCode key)
        {
            // Holds the key for exactly one frame, then gives the plug-in five frames to act.
            Input.pressed.Add(key);
            Loader.RunFrames(1);
            Input.pressed.Clear();
            Loader.RunFrames(5);
        }

        private static void Click(GameObject target)
        {
            ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Loader.RunFrames(5);
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls up to 400 times, 10 ms apart, then asserts, so a reload that never comes fails
            // here.
            for (int i = 0; i < 400 && !done(); i++) { Thread.Sleep(10); Loader.RunFrames(1); }
            Assert.True(done());
        }

        [Fact]
        public void StackKeyFillsNearbyChestsThatHoldTheItemAndReturnsWhatDoesNotFit()
        {
            // The near chest at 3 m holds 40 wood and nine single stones.
            var near = Chest(3f, ("Wood", 40), ("Stone", 1), ("Stone", 1), ("Stone", 1), ("Stone", 1), ("Stone", 1), ("Stone", 1), ("Stone", 1), ("Stone", 1), ("Stone", 1));
            var other = Chest(5f, ("Resin", 1));
            var far = Chest(40f, ("Wood", 10));
            Add(inventory, "Wood", 5, 0, 0);
            Add(inventory, "Wood", 30, 2, 1);
            Add(inventory, "Coal", 20, 3, 2);
            // The equipped resin must stay with the player, even though the chest at 5 m holds
            // resin.
            Add(inventory, "Resin", 7, 4, 2).m_equipped = true;

            Press(KeyCode.G);
            // The wood at (2, 1) tops the near chest up from 40 to 50, so 30 - 10 = 20 stay with
            // the player. The wood at (0, 0), the coal and the resin are expected to stay
            // untouched, and the chest 40 m away is expected to be out of range.
            Assert.Equal("Wood:5@0,0 Wood:20@2,1 Coal:20@3,2 Resin:7@4,2", Contents(inventory));
            Assert.StartsWith("Wood:50@0,0 Stone:1@1,0", Contents(near.GetInventory()));
            Assert.Equal("Resin:1@0,0", Contents(other.GetInventory()));
            Assert.Equal("Wood:10@0,0", Contents(far.GetInventory()));

            var known = (HashSet<Container>)AccessTools.Field(typeof(Plugin).Assembly.GetType("MultiUserChest.NearbyStorage"), "Containers").GetValue(null);
            UnityEngine.Object.Destroy(other.gameObject);
            Loader.RunFrames(1);
            // Destroying a chest must remove it from the plug-in's static Containers set within
            // one frame. Unity's null check marks destroyed entries.
            Assert.DoesNotContain(known, chest => !chest);
        }

        [Fact]
        public void ChestsBehindAnotherPlayersWardOrPrivacyAreLeftAlone()
        {
            // Another player (77) owns a 5 m ward around the chest at z = 8.
            var ward = World.Spawn<PrivateArea>("guard_stone", new Vector3(0f, 0f, 10f));
            ward.m_radius = 5f;
            ward.m_piece.SetCreator(77L);
            ward.SetEnabled(true);
            var warded = World.Spawn<Container>("piece_chest_wood", new Vector3(0f, 0f, 8f));
            Add(warded.GetInventory(), "Wood", 1, 0, 0);
            var locked = Chest(3f, ("Wood", 1));
            // The private chest belongs to 77 as well, so it stays closed to the player
            // throughout.
            locked.m_privacy = Container.PrivacySetting.Private;
            locked.m_piece.SetCreator(77L);
            Add(inventory, "Wood", 30, 2, 1);

            Press(KeyCode.G);
            Assert.Equal("Wood:30@2,1", Contents(inventory));
            ward.AddPermitted(player.GetPlayerID(), player.GetPlayerName());
            Press(KeyCode.G);
            // Once the player is permitted, all 30 wood join the warded chest's 1 to make 31.
            Assert.Equal("", Contents(inventory));
            Assert.Equal("Wood:31@0,0", Contents(warded.GetInventory()));
        }

        [Fact]
        public void SortKeyAndSortButtonSortTheOpenChest()
        {
            // Makes resin a consumable so its sort position differs from wood and stone.
            ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            var chest = Chest(2f, ("Resin", 3), ("Wood", 5), ("Stone", 3), ("Wood", 20));
            gui.Show(chest);
            Loader.RunFrames(1);
            var sort = gui.m_takeAllButton.transform.parent.Find("MUC_Sort").GetComponent<Button>();
            var take = (RectTransform)gui.m_takeAllButton.transform;
            // The Sort button sits 108 units right of Take All, labelled "Sort", with no gamepad
            // hint.
            Assert.Equal(take.anchoredPosition.x + 108f, ((RectTransform)sort.transform).anchoredPosition.x);
            Assert.Equal("Sort", sort.GetComponentInChildren<TMPro.TMP_Text>().text);
            Assert.Null(sort.GetComponentInChildren<UIGamePad>());

            Press(KeyCode.H);
            // Sorting gives this order, writes it to the chest's ZDO items string, and sorts the
            // open chest.
            Assert.Equal("Stone:3@0,0 Wood:20@1,0 Wood:5@2,0 Resin:3@3,0", Contents(chest.GetInventory()));
            Assert.NotEqual("", chest.m_nview.GetZDO().GetString(ZDOVars.s_items));
            chest.GetInventory().GetAllItems()[0].m_gridPos = new Vector2i(4, 1);
            Click(sort.gameObject);
            // After an item is moved by hand, the button restores the same order.
            Assert.Equal("Stone:3@0,0 Wood:20@1,0 Wood:5@2,0 Resin:3@3,0", Contents(chest.GetInventory()));
        }

        [Fact]
        public void AltClickTogglesAFavouriteSlotWithABorderAndStackingSkipsIt()
        {
            var chest = Chest(3f, ("Wood", 1));
            Add(inventory, "Wood", 10, 2, 1);
            gui.Show();
            Loader.RunFrames(1);
            var slot = gui.m_playerGrid.m_elements.Find(e => e.Position == new Vector2i(2, 1)).m_button;
            Input.held.Add(KeyCode.LeftAlt);
            Click(slot.gameObject);
            // Alt-click stores the slot as "x,y" in the player's custom data, shows the border and
            // starts no drag.
            Assert.Equal("2,1", player.m_customData["MultiUserChest.FavoriteSlots"]);
            Assert.True(slot.transform.Find("MUC_FavoriteBorder").gameObject.activeSelf);
            Assert.False(gui.m_dragGo);

            Press(KeyCode.G);
            // The favourite stack is skipped, so the chest keeps its single wood.
            Assert.Equal("Wood:1@0,0", Contents(chest.GetInventory()));
            Click(slot.gameObject);
            Assert.Equal("", player.m_customData["MultiUserChest.FavoriteSlots"]);
            Assert.False(slot.transform.Find("MUC_FavoriteBorder").gameObject.activeSelf);
            Input.held.Clear();
            // Without Alt, a click on the same slot starts a normal drag.
            Click(slot.gameObject);
            Assert.True(gui.m_dragGo);
        }

        [Fact]
        public void CraftingCountsAndFetchesMissingResourcesFromNearbyChests()
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 20 } };
            ObjectDB.instance.m_recipes.Add(recipe);
            var chest = Chest(3f, ("Wood", 12), ("Wood", 18));
            Add(inventory, "Wood", 5, 2, 1);
            gui.Show();
            AccessTools.Method(typeof(InventoryGui), "OnSelectedRecipe").Invoke(gui, new object[] { gui.m_recipeListRoot.Find("RecipeElement(Clone)").gameObject });
            Loader.RunFrames(1);
            // The player's 5 plus the chest's 12 and 18 give 35 available against 20 needed.
            Assert.Equal("35/20", gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().text);

            gui.OnCraftPressed();
            Loader.RunFrames(10);
            Assert.Equal("Coal:1@0,0", Contents(inventory));
            // Crafting uses the player's 5, then 12 from (0, 0) and 3 from (1, 0), leaving 18 - 3
            // = 15 in the chest.
            Assert.Equal("Wood:15@1,0", Contents(chest.GetInventory()));
        }

        [Fact]
        public void BuildingFetchesResourcesAndPlacesWhileTheGhostStaysOtherwiseReturnsThem()
        {
            var chest = Chest(3f, ("Wood", 12));
            player.m_selectedPiece = ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>();
            player.m_placementGhost = new GameObject("ghost");
            player.m_placementGhost.transform.position = new Vector3(2f, 0f, 2f);
            ZInput.m_buttonsDown.Add("Attack");
            Loader.RunFrames(1);
            ZInput.m_buttonsDown.Clear();
            Loader.RunFrames(5);
            // The wall is placed at the ghost position and its wood is fetched from the chest: 12
            // becomes 2, and the player ends empty.
            Assert.Equal(new[] { "wood_wall(Clone)" }, Placed(2f));
            Assert.Equal("Wood:2@0,0", Contents(chest.GetInventory()));
            Assert.Equal("", Contents(inventory));

            Add(chest.GetInventory(), "Wood", 9, 1, 0);
            ZInput.m_buttonsDown.Add("Attack");
            Loader.RunFrames(1);
            ZInput.m_buttonsDown.Clear();
            // The ghost moves before the frames run, so nothing is placed at x = 4. The 10 fetched
            // wood stay with the player instead of going back.
            player.m_placementGhost.transform.position = new Vector3(4f, 0f, 2f);
            Loader.RunFrames(5);
            Assert.Empty(Placed(4f));
            Assert.Equal(10, inventory.CountItems("$item_wood"));
        }

        [Fact]
        public void EmptyHandedStationUseFetchesOneAcceptedItemUnlessTheStationIsExcluded()
        {
            var chest = Chest(3f, ("Wood", 5), ("Coal", 5), ("CopperOre", 5), ("RawMeat", 5), ("Barley", 5), ("Resin", 5));
            // Spawns each station at the same spot, runs the use action with empty hands and gives
            // it five frames to fetch.
            ZDO Spawn<T>(string prefab, Action<T> use) where T : Station
            {
                var station = World.Spawn<T>(prefab, new Vector3(0f, 0f, 2f));
                use(station);
                Loader.RunFrames(5);
                return station.m_nview.GetZDO();
            }
            Assert.Equal(1f, Spawn<Fireplace>("fire_pit", s => s.Interact(player, false, false)).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(1f, Spawn<Smelter>("smelter", s => s.OnAddFuel(null, player, null)).GetFloat(ZDOVars.s_fuel));
            Assert.Equal("$item_copperore", Spawn<Smelter>("smelter", s => s.OnAddOre(null, player, null)).GetString("item0"));
            Assert.Equal("$item_rawmeat", Spawn<CookingStation>("piece_cookingstation", s => s.OnInteract(player)).GetString("slot0"));
            Assert.Equal("$item_barley", Spawn<Fermenter>("fermenter", s => s.Interact(player, false, false)).GetString("Content"));
            Assert.Equal(1f, Spawn<ShieldGenerator>("piece_shieldgenerator", s => s.OnAddFuel(null, player, null)).GetFloat(ZDOVars.s_fuel));
            // Each station takes exactly one of the item it accepts, so every chest stack drops
            // from 5 to 4.
            Assert.Equal("Wood:4@0,0 Coal:4@1,0 CopperOre:4@2,0 RawMeat:4@3,0 Barley:4@4,0 Resin:4@0,1", Contents(chest.GetInventory()));
            Assert.Equal("", Contents(inventory));

            // The names match regardless of letter case and space after the comma: the fire pit
            // gets no fuel and its chest wood stays at 4.
            Setting<string>("ExcludedStations").Value = "smelter, FIRE_PIT";
            Assert.Equal(0f, Spawn<Fireplace>("fire_pit", s => s.Interact(player, false, false)).GetFloat(ZDOVars.s_fuel));
            Assert.StartsWith("Wood:4@0,0", Contents(chest.GetInventory()));
            // Reset so later tests see no excluded stations.
            Setting<string>("ExcludedStations").Value = "";
        }

        [Fact]
        public void EditingTheSettingsFileAppliesLiveAndClampsRadii()
        {
            var chest = Chest(3f, ("Wood", 1));
            Add(inventory, "Wood", 10, 2, 1);
            Edit("StackRadius", "500");
            // A radius of 500 is clamped down to 100.
            WaitFor(() => Setting<float>("StackRadius").Value == 100f);
            Edit("StackRadius", "2");
            WaitFor(() => Setting<float>("StackRadius").Value == 2f);
            Press(KeyCode.G);
            // At 2 m the chest 3 m away is out of reach, so nothing moves. At 15 m the wood goes
            // in: 1 + 10 = 11.
            Assert.Equal("Wood:10@2,1", Contents(inventory));
            Edit("StackRadius", "15");
            WaitFor(() => Setting<float>("StackRadius").Value == 15f);
            Press(KeyCode.G);
            Assert.Equal("Wood:11@0,0", Contents(chest.GetInventory()));
        }

        /// <summary>Another peer, played by the test: its routed calls reach the server here, and what the server
        /// routes to it is kept.</summary>
        private sealed class Remote
        {
            private readonly long uid;
            private readonly ZRpc end;
            public readonly List<(int method, ZPackage parameters)> Received = new List<(int, ZPackage)>();

            public Remote(long uid, Vector3 position)
            {
                this.uid = uid;
                var ends = ZRpc.Pair();
                end = ends[1];
                var character = ZDOMan.instance.CreateNewZDO(position, 0);
                ZNet.instance.Connect(new ZNetPeer { m_rpc = ends[0], m_uid = uid, m_playerID = uid * 10, m_characterID = character.m_uid });
                // Unpacks each routed call to keep its method hash and the inner parameter
                // package.
                end.Register<ZPackage>("RoutedRPC", (rpc, package) =>
                {
                    var data = new ZRoutedRpc.RoutedRPCData();
                    data.Deserialize(package);
                    Received.Add((data.m_methodHash, data.m_parameters.ReadPackage()));
                });
            }

            public void Send(string method, ZPackage parameters)
            {
                // Addresses the call from this peer to the server's UID, the way a client's routed
                // call arrives.
                var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = uid, m_targetPeerID = ZNet.GetUID(), m_methodHash = method.GetStableHashCode() };
                data.m_parameters.Write(parameters);
                var package = new ZPackage();
                data.Serialize(package);
                end.Invoke("RoutedRPC", package);
            }

            /// <summary>
            /// Returns the latest call to the method. Enumerable.Last throws if none arrived.
            /// </summary>
            public ZPackage Last(string method) { return Received.Last(call => call.method == method.GetStableHashCode()).parameters; }
        }

        private static readonly Type Helper = typeof(Plugin).Assembly.GetType("MultiUserChest.InventoryHelper");
        private static void Write(ItemDrop.ItemData item, ZPackage package) { Helper.GetMethod("WriteItemToPackage", AccessTools.all).Invoke(null, new object[] { item, package }); }
        private static ItemDrop.ItemData Read(ZPackage package) { return (ItemDrop.ItemData)Helper.GetMethod("LoadItemFromPackage", AccessTools.all).Invoke(null, new object[] { package }); }

        private static ZPackage Deposit(string id, Container chest, int stack)
        {
            var request = new ZPackage();
            // The request holds the request id and the chest's ZDO ID, then 0, ZDOID.None and 0,
            // and finally the item.
            request.Write(id); request.Write(chest.m_nview.GetZDO().m_uid); request.Write(0); request.Write(ZDOID.None); request.Write(0);
            // A throwaway one-slot inventory that only builds the item to serialize.
            var item = new Inventory("", null, 1, 1);
            Write(Add(item, "Wood", stack, 0, 0), request);
            return request;
        }

        private static string Reply(ZPackage reply)
        {
            var item = (reply.ReadString(), reply.ReadBool(), Read(reply));
            // Reads the request id, the accepted flag and any item handed back, as
            // "id:flag:stack", or "none" when no item came back.
            return item.Item1 + ":" + item.Item2 + ":" + (item.Item3 == null ? "none" : item.Item3.m_stack.ToString());
        }

        [Fact]
        public void TheServerBrokerAppliesAResentRequestOnceForwardsToTheOwnerAndReturnsRefusedDeposits()
        {
            const string ReplyRpc = "MUC_NearbyReply_080";
            // The client stands 2 m from the chest at 3 m. The owner peer stands 50 m away and
            // owns the chest at -3 m.
            var client = new Remote(200L, new Vector3(0f, 0f, 1f));
            var owner = new Remote(300L, new Vector3(50f, 0f, 0f));
            var chest = Chest(3f, ("Wood", 40));
            var far = Chest(40f, ("Wood", 1));
            var foreign = Chest(-3f, ("Wood", 1));
            foreign.m_nview.GetZDO().SetOwner(300L);

            var request = Deposit("r1", chest, 30);
            client.Send("MUC_NearbyRequest_080", request);
            Assert.Equal("r1:True:none", Reply(client.Last(ReplyRpc)));
            // Sending the same bytes again gets the same reply, but the deposit lands once: 40 +
            // 30 = 70, shown as 50 and 20.
            client.Send("MUC_NearbyRequest_080", new ZPackage(request.GetArray()));
            Assert.Equal("r1:True:none", Reply(client.Last(ReplyRpc)));
            Assert.Equal("Wood:50@0,0 Wood:20@1,0", Contents(chest.GetInventory()));

            client.Send("MUC_NearbyRequest_080", Deposit("r2", far, 7));
            // The chest 40 m from the client is refused, and all 7 wood come back.
            Assert.Equal("r2:False:7", Reply(client.Last(ReplyRpc)));
            Assert.Equal("Wood:1@0,0", Contents(far.GetInventory()));

            client.Send("MUC_NearbyRequest_080", Deposit("r3", foreign, 5));
            var envelope = owner.Last("MUC_NearbyOwner_080");
            string key = envelope.ReadString();
            // A chest owned by another peer is forwarded to that owner under the key "sender
            // uid:request id".
            Assert.Equal("200:r3", key);
            // Still three replies (r1, r1 and r2), so the client has not been answered for r3 yet.
            Assert.Equal(3, client.Received.Count);
            var answer = new ZPackage();
            answer.Write(key);
            var inner = new ZPackage();
            inner.Write("r3"); inner.Write(true); Write(null, inner);
            answer.Write(inner.GetArray());
            // The owner's answer wraps the inner reply bytes under the key, and the server passes
            // them on to the client unchanged.
            owner.Send("MUC_NearbyOwnerReply_080", answer);
            Assert.Equal("r3:True:none", Reply(client.Last(ReplyRpc)));
            var ack = new ZPackage();
            ack.Write("r3");
            client.Send("MUC_NearbyAck_080", ack);
            // The client's ack is forwarded to the owner under the same key.
            Assert.Equal(key, owner.Last("MUC_NearbyOwnerAck_080").ReadString());

            var resent = Deposit("r4", foreign, 5);
            client.Send("MUC_NearbyRequest_080", resent);
            // r4 goes out while the owner is connected. The owner then leaves and the server takes
            // the chest.
            ZNet.instance.Disconnect(ZNet.instance.GetPeer(300L));
            foreign.m_nview.GetZDO().SetOwner(ZNet.GetUID());
            client.Send("MUC_NearbyRequest_080", new ZPackage(resent.GetArray()));
            Assert.Equal("r4:True:none", Reply(client.Last(ReplyRpc)));
            // The resent r4 is applied here once: 1 + 5 = 6.
            Assert.Equal("Wood:6@0,0", Contents(foreign.GetInventory()));
        }
    }
}
