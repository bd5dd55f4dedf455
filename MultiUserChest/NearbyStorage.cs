/*
 * Moves items between the local player and nearby chests through a server-brokered RPC exchange,
 * and sorts open chests. Transfer resends its request to the server every 2 seconds until
 * ReceiveReply marks it done. The server checks Policy, records the request in Broker under
 * "sender:id" and forwards it to the chest's owner, whose ReceiveOwner applies it and caches its
 * reply in OwnerReplies. The client's ack clears both caches, and resent requests are answered
 * from them rather than applied twice. Action 0 deposits an item, 1 takes one from a grid
 * position, 2 sorts.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MultiUserChest
{
    [HarmonyPatch]
    internal static class NearbyStorage
    {
        private const string RequestRpc = "MUC_NearbyRequest_080";
        private const string OwnerRpc = "MUC_NearbyOwner_080";
        private const string OwnerReplyRpc = "MUC_NearbyOwnerReply_080";
        private const string ReplyRpc = "MUC_NearbyReply_080";
        private const string AckRpc = "MUC_NearbyAck_080";
        private const string OwnerAckRpc = "MUC_NearbyOwnerAck_080";
        /// <summary>
        /// The single request this client has in flight; Transfer refuses to start another while it
        /// is set.
        /// </summary>
        private static Pending pending;
        /// <summary>
        /// Set by SortRoutine for its whole run and read by other code to block new storage work.
        /// </summary>
        internal static bool Busy;
        /// <summary>
        /// Peer id of the server: the local id when hosting, otherwise the server peer's id, or 0
        /// when there is none.
        /// </summary>
        private static long Server => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
        /// <summary>
        /// Filled by the Container.Awake postfix and emptied when the chest's ContainerExtend is
        /// destroyed.
        /// </summary>
        internal static readonly HashSet<Container> Containers = new();
        /// <summary>
        /// Server-side state per request, keyed by "sender:id".
        /// </summary>
        private static readonly Dictionary<string, BrokerRequest> Broker = new();
        /// <summary>
        /// Owner-side cached replies, keyed by the broker key.
        /// </summary>
        private static readonly Dictionary<string, byte[]> OwnerReplies = new();

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void Register()
        {
            // State from an earlier session is dropped before the handlers are registered again.
            Broker.Clear();
            OwnerReplies.Clear();
            pending = null;
            Busy = false;
            ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, ReceiveRequest);
            ZRoutedRpc.instance.Register<ZPackage>(OwnerRpc, ReceiveOwner);
            ZRoutedRpc.instance.Register<ZPackage>(OwnerReplyRpc, ReceiveOwnerReply);
            ZRoutedRpc.instance.Register<ZPackage>(ReplyRpc, ReceiveReply);
            ZRoutedRpc.instance.Register<ZPackage>(AckRpc, ReceiveAck);
            ZRoutedRpc.instance.Register<ZPackage>(OwnerAckRpc, ReceiveOwnerAck);
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void AddContainer(Container __instance) { Containers.Add(__instance); }

        [HarmonyPatch(typeof(ContainerExtend), "OnDestroy")]
        [HarmonyPrefix]
        private static void RemoveContainer(ContainerExtend __instance)
        {
            Containers.Remove(__instance.GetComponent<Container>());
        }

        internal static bool Allowed(Container chest, long playerId)
        {
            // Chests with no valid view or owner, ignored inventories, tombstones, incinerators,
            // auto-destroying containers, and chests failing CheckAccess are all rejected.
            if (!chest || !chest.m_nview || !chest.m_nview.IsValid() || !chest.m_nview.HasOwner() || chest.GetInventory() == null ||
                InventoryIgnore.IgnoreInventory(chest) || chest.GetComponent<TombStone>() || chest.GetComponent<Incinerator>() || chest.m_autoDestroyEmpty || !chest.CheckAccess(playerId)) return false;
            // The ward check applies only to chests that respect guard stones.
            return !chest.m_checkGuardStone || WardAccess(chest.transform.position, playerId);
        }

        /// <summary>
        /// True when no enabled ward covers the position, or when any covering ward was created by
        /// the player or permits them. For example, with two overlapping wards where only one
        /// permits the player, the result is true.
        /// </summary>
        private static bool WardAccess(Vector3 position, long playerId)
        {
            bool covered = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (!area || !area.IsEnabled() || !area.IsInside(position, 0)) continue;
                covered = true;
                if (area.m_piece.GetCreator() == playerId || area.IsPermitted(playerId)) return true;
            }
            return !covered;
        }

        internal static List<Container> Find(Player player, int purpose)
        {
            float range = NearbySettings.RadiusFor(purpose);
            if (!player || range <= 0) return new List<Container>();
            // Chests are filtered by true distance, then ordered nearest first by squared
            // distance, which gives the same order.
            var chests = Containers.Where(c => Allowed(c, player.GetPlayerID()) &&
                Vector3.Distance(c.transform.position, player.transform.position) <= range)
                .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude).ToList();
            // CheckForChanges runs on each result so its inventory matches the synced data before
            // callers read it.
            foreach (Container chest in chests) chest.CheckForChanges();
            return chests;
        }

        /// <summary>
        /// Serializes a clone with stack 1, grid position zero and custom data in ordinal key
        /// order. Items that differ only in count, slot or key order therefore give the same
        /// string. A null item gives an empty string.
        /// </summary>
        internal static string Fingerprint(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            ItemDrop.ItemData copy = item.Clone(); copy.m_stack = 1; copy.m_gridPos = Vector2i.zero;
            copy.m_customData = copy.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value);
            ZPackage package = new(); InventoryHelper.WriteItemToPackage(copy, package);
            return Convert.ToBase64String(package.GetArray());
        }
        internal static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != null && b != null && Fingerprint(a) == Fingerprint(b);

        private static void Send(long peer, string name, ZPackage package) { ZRoutedRpc.instance.InvokeRoutedRPC(peer, name, package); }
        /// <summary>
        /// Server-side check of a request. The player comes from the local player when the client
        /// is the host, otherwise from a ready peer. The chest must lie within 5 units for sorting
        /// or within the purpose's radius otherwise. For purpose 2, the station must be an allowed
        /// prefab within 6 units of the player.
        /// </summary>
        private static bool Policy(long client, ZDOID chestId, int purpose, ZDOID stationId, int action, out long playerId, out Vector3 position)
        {
            playerId = 0; position = Vector3.zero;
            ZDO player; if (client == ZNet.GetUID() && Player.m_localPlayer) { playerId = Player.m_localPlayer.GetPlayerID(); player = Player.m_localPlayer.m_nview.GetZDO(); }
            else { ZNetPeer peer = ZNet.instance.GetPeer(client); if (peer == null || !peer.IsReady()) return false; playerId = peer.m_playerID; player = ZDOMan.instance.GetZDO(peer.m_characterID); }
            ZDO chest = ZDOMan.instance.GetZDO(chestId);
            // Purpose and action must both be 0 to 2.
            if (player == null || chest == null || playerId == 0 || purpose is < 0 or > 2 || action is < 0 or > 2) return false;
            position = player.GetPosition();
            float range = action == 2 ? 5f : NearbySettings.RadiusFor(purpose);
            if (range <= 0 || Vector3.Distance(position, chest.GetPosition()) > range) return false;
            if (purpose == 2)
            {
                ZDO station = ZDOMan.instance.GetZDO(stationId);
                GameObject prefab = station == null ? null : ZNetScene.instance.GetPrefab(station.GetPrefab());
                if (!prefab || !NearbySettings.StationAllowed(prefab.name) || Vector3.Distance(position, station.GetPosition()) > 6) return false;
            }
            return true;
        }

        private static void ReceiveRequest(long sender, ZPackage package)
        {
            if (!ZNet.instance.IsServer()) return;
            // The whole request is kept as bytes before reading, so the owner receives exactly
            // what the client sent.
            byte[] request = package.GetArray(); string id = package.ReadString();
            string key = sender + ":" + id;
            // A resent request gets the cached response, or is forwarded to the owner again while
            // the owner hasn't answered and is still here; one whose owner has left is checked anew.
            if (Broker.TryGetValue(key, out BrokerRequest previous) && (previous.Response != null || previous.Owner == ZNet.GetUID() || ZNet.instance.GetPeer(previous.Owner) != null))
            {
                if (previous.Response != null) Send(sender, ReplyRpc, new(previous.Response));
                else Send(previous.Owner, OwnerRpc, new(previous.Request));
                return;
            }
            ZDOID chestId = package.ReadZDOID(); int purpose = package.ReadInt(); ZDOID stationId = package.ReadZDOID(); int action = package.ReadInt();
            // Oversized requests or ids are dropped without a reply or a broker entry.
            if (request.Length > 65536 || id.Length > 40) return;
            bool valid = Policy(sender, chestId, purpose, stationId, action, out long playerId, out Vector3 position);
            ZDO chest = ZDOMan.instance.GetZDO(chestId);
            // Rejected requests still get an entry with Owner 0, so retries receive the same
            // failure.
            BrokerRequest entry = new() { Client = sender, Owner = valid ? chest.GetOwner() : 0 }; Broker[key] = entry;
            // The envelope holds the key, sender, player id, player position and request bytes,
            // which is the order ReceiveOwner reads.
            ZPackage envelope = new(); envelope.Write(key); envelope.Write(sender); envelope.Write(playerId);
            envelope.Write(position); envelope.Write(request); entry.Request = envelope.GetArray();
            if (!valid || entry.Owner == 0)
            {
                // On rejection a deposited item is sent back so the client keeps it.
                ItemDrop.ItemData item = InventoryHelper.LoadItemFromPackage(package);
                entry.Response = Reply(id, false, action == 0 ? item : null).GetArray();
                Send(sender, ReplyRpc, new(entry.Response));
                return;
            }
            Send(entry.Owner, OwnerRpc, envelope);
        }

        /// <summary>
        /// The reply holds the id, a success flag and an item, which may be null.
        /// </summary>
        private static ZPackage Reply(string id, bool success, ItemDrop.ItemData item)
        {
            ZPackage package = new();
            package.Write(id); package.Write(success); InventoryHelper.WriteItemToPackage(item, package);
            return package;
        }

        private static void ReceiveOwner(long sender, ZPackage envelope)
        {
            // Only envelopes from the server are handled.
            if (sender != Server) return;
            string key = envelope.ReadString(); envelope.ReadLong(); long playerId = envelope.ReadLong(); Vector3 position = envelope.ReadVector3();
            ZPackage package = new(envelope.ReadByteArray());
            // When the server re-forwards a request already handled, the cached reply is resent
            // and the change is not applied again.
            if (OwnerReplies.TryGetValue(key, out byte[] previous))
            {
                Send(Server, OwnerReplyRpc, new(previous));
                return;
            }
            string id = package.ReadString(); ZDOID chestId = package.ReadZDOID(); int purpose = package.ReadInt();
            ZDOID stationId = package.ReadZDOID(); int action = package.ReadInt(); ItemDrop.ItemData item = InventoryHelper.LoadItemFromPackage(package);
            ZNetView view = ZNetScene.instance.FindInstance(chestId)?.GetComponent<ZNetView>(); Container chest = view ? view.GetComponentInChildren<Container>() : null;
            // The owner repeats the access, ownership, range and station checks against its own
            // live objects.
            bool ok = Allowed(chest, playerId) && view.IsOwner();
            float range = action == 2 ? 5f : NearbySettings.RadiusFor(purpose);
            ok &= range > 0 && chest && Vector3.Distance(position, chest.transform.position) <= range;
            if (purpose == 2)
            {
                ZDO stationZdo = ZDOMan.instance.GetZDO(stationId); GameObject stationPrefab = stationZdo == null ? null : ZNetScene.instance.GetPrefab(stationZdo.GetPrefab());
                ok &= stationPrefab && NearbySettings.StationAllowed(stationPrefab.name);
            }
            // By default a deposit comes back unchanged and a take returns nothing.
            ItemDrop.ItemData returned = action == 0 ? item : null; bool changed = false;
            if (ok)
            {
                Inventory inventory = chest.GetInventory();
                // Sorting always counts as a change. The other actions need a stack between 1 and
                // the item's maximum stack size.
                if (action == 2) { SortInventory(inventory); changed = true; }
                else if (item != null && item.m_stack > 0 && item.m_stack <= item.m_shared.m_maxStackSize)
                {
                    if (action == 0)
                    {
                        // A deposit happens only when the chest already holds a stackable,
                        // identical item; otherwise the item is returned as is.
                        if (inventory.GetAllItems().Any(i => InventoryHelper.CanStack(i, item) && Same(i, item)))
                        {
                            int before = item.m_stack;
                            foreach (ItemDrop.ItemData existing in inventory.GetAllItems().ToArray())
                            {
                                if (!InventoryHelper.CanStack(existing, item) || !Same(existing, item)) continue;
                                // Example: depositing 30 onto a stack of 40 with maximum 50 moves
                                // 10 and leaves 20 for the next matching stack.
                                int move = Mathf.Min(item.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
                                existing.m_stack += move; item.m_stack -= move;
                                if (item.m_stack == 0) break;
                            }
                            // Any remainder goes whole into an empty slot as a clone.
                            if (item.m_stack > 0 && inventory.HaveEmptySlot())
                            {
                                ItemDrop.ItemData copy = item.Clone();
                                if (inventory.AddItem(copy)) item.m_stack = 0;
                            }
                            // Changed is true only if some of the stack moved, and any remainder
                            // is sent back.
                            changed = before != item.m_stack;
                            returned = item.m_stack > 0 ? item : null;
                            if (changed) inventory.Changed(false, false);
                        }
                    }
                    else
                    {
                        // A take succeeds only if the item at the given slot matches by
                        // Fingerprint. It removes the smaller of the requested and present counts,
                        // so asking for 5 from a stack of 3 returns 3.
                        ItemDrop.ItemData existing = inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
                        if (Same(existing, item)) { returned = existing.Clone(); returned.m_stack = Mathf.Min(existing.m_stack, item.m_stack); changed = inventory.RemoveItem(existing, returned.m_stack); if (!changed) returned = null; }
                    }
                }
                if (changed)
                {
                    // Persists the changed inventory.
                    chest.Save();
                }
            }
            // The reply carries the key plus the Reply bytes and is cached before it is sent.
            ZPackage reply = new(); reply.Write(key); reply.Write(Reply(id, changed, returned).GetArray());
            OwnerReplies[key] = reply.GetArray(); Send(Server, OwnerReplyRpc, reply);
        }

        private static void ReceiveOwnerReply(long sender, ZPackage package)
        {
            if (!ZNet.instance.IsServer()) return;
            string key = package.ReadString();
            // Only the owner recorded for this key is accepted.
            if (!Broker.TryGetValue(key, out BrokerRequest entry) || entry.Owner != sender) return;
            // The first response is kept, and later ones resend that same stored response.
            if (entry.Response == null) entry.Response = package.ReadByteArray();
            Send(entry.Client, ReplyRpc, new(entry.Response));
        }

        private static void ReceiveAck(long sender, ZPackage package)
        {
            if (!ZNet.instance.IsServer()) return;
            // The key is rebuilt from the sender, so a client can only acknowledge its own
            // requests.
            string id = package.ReadString(), key = sender + ":" + id;
            // Acks arriving before a response exists are ignored.
            if (!Broker.TryGetValue(key, out BrokerRequest entry) || entry.Response == null) return;
            ZPackage envelope = new(); envelope.Write(key);
            // The owner is told to drop its cached reply only if an owner was involved.
            if (entry.Owner != 0) Send(entry.Owner, OwnerAckRpc, envelope);
            Broker.Remove(key);
        }

        private static void ReceiveOwnerAck(long sender, ZPackage package)
        {
            if (sender == Server) OwnerReplies.Remove(package.ReadString());
        }

        private static void ReceiveReply(long sender, ZPackage package)
        {
            if (sender != Server || pending == null) return;
            string id = package.ReadString();
            // Stale or repeated replies are ignored.
            if (pending.Id != id || pending.Done) return;
            pending.Success = package.ReadBool(); pending.Item = InventoryHelper.LoadItemFromPackage(package); pending.Done = true;
        }

        internal static IEnumerator Transfer(Container chest, int purpose, ZDOID station, int action, ItemDrop.ItemData item, System.Action<bool, ItemDrop.ItemData> complete)
        {
            // Fails at once if a request is already pending or the chest is invalid, handing a
            // deposited item back.
            if (pending != null || !chest || !chest.m_nview || !chest.m_nview.IsValid()) { complete(false, action == 0 ? item : null); yield break; }
            Pending request = new() { Id = Guid.NewGuid().ToString("N") };
            // The layout is id, chest ZDOID, purpose, station, action and item, which is the order
            // ReceiveRequest reads.
            ZPackage envelope = new(); envelope.Write(request.Id); envelope.Write(chest.m_nview.GetZDO().m_uid); envelope.Write(purpose); envelope.Write(station); envelope.Write(action);
            InventoryHelper.WriteItemToPackage(item, envelope); request.Request = envelope.GetArray();
            pending = request;
            // With next starting at 0, the first send is immediate and later resends come every 2
            // seconds of real time.
            for (float next = 0; !request.Done; )
            {
                // Ends the coroutine when networking or the server peer is gone.
                if (!ZNet.instance || ZRoutedRpc.instance == null || Server == 0) yield break;
                if (Time.realtimeSinceStartup >= next)
                {
                    next = Time.realtimeSinceStartup + 2;
                    Send(Server, RequestRpc, new(request.Request));
                }
                yield return null;
            }
            // Pending is cleared before the callback runs, and the ack follows it.
            pending = null; complete(request.Success, request.Item);
            ZPackage ack = new(); ack.Write(request.Id); Send(Server, AckRpc, ack);
        }

        /// <summary>
        /// Orders items by type, then name, then quality descending, then variant, then stack
        /// descending, and lays them out row by row. With width 8, the tenth item (index 9) lands
        /// at (1, 1). Nothing moves if there are more items than slots.
        /// </summary>
        internal static void SortInventory(Inventory inventory)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems()
                .OrderBy(i => i.m_shared.m_itemType)
                .ThenBy(i => i.m_shared.m_name, StringComparer.Ordinal)
                .ThenByDescending(i => i.m_quality)
                .ThenBy(i => i.m_variant)
                .ThenByDescending(i => i.m_stack)
                .ToList();
            if (items.Count > inventory.GetWidth() * inventory.GetHeight()) return;
            for (int i = 0; i < items.Count; i++) items[i].m_gridPos = new Vector2i(i % inventory.GetWidth(), i / inventory.GetWidth());
            inventory.Changed(false, false);
        }
        internal static void SortOpen()
        {
            InventoryGui inventory = InventoryGui.instance;
            // Sorting is skipped while busy, with no open chest, while dragging, or when any
            // player inventory slot is blocked.
            if (Busy || !inventory || !inventory.m_currentContainer || inventory.m_dragGo || !Player.m_localPlayer || InventoryBlock.Get(Player.m_localPlayer.GetInventory()).IsAnySlotBlocked()) return;
            Plugin.Instance.StartCoroutine(SortRoutine(inventory.m_currentContainer));
        }

        /// <summary>
        /// The finally block clears Busy when the iterator finishes or is disposed.
        /// </summary>
        private static IEnumerator SortRoutine(Container chest)
        {
            Busy = true;
            // Sorting uses action 2 with no item, and its outcome is ignored.
            try { yield return Transfer(chest, 0, ZDOID.None, 2, null, (_, _) => { }); }
            finally { Busy = false; }
        }

        private sealed class Pending { internal string Id; internal byte[] Request; internal bool Done; internal ItemDrop.ItemData Item; internal bool Success; }
        private sealed class BrokerRequest { internal long Client; internal long Owner; internal byte[] Request; internal byte[] Response; }
    }

    /// <summary>
    /// Keeps IPackage objects under random int ids. The out-parameter GetPackage reports whether
    /// the id exists, and the other overload returns default when it doesn't.
    /// </summary>
    public static class PackageHandler
    {
        private static readonly Dictionary<int, IPackage> Packages = new();
        private static readonly System.Random Random = new();
        public static int AddPackage(IPackage package) { int id = GetRandomId(); Packages.Add(id, package); return id; }
        public static void RemovePackage(int id) { Packages.Remove(id); }
        private static int GetRandomId() { return Random.Next(int.MinValue, int.MaxValue); }
        public static bool GetPackage<T>(int id, out T package) where T : IPackage { if (Packages.TryGetValue(id, out IPackage container)) { package = (T)container; return true; } else { package = default; return false; } }
        public static T GetPackage<T>(int id) where T : IPackage { return Packages.TryGetValue(id, out IPackage container) ? (T)container : default; }
    }
}
