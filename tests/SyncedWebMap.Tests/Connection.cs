using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace SyncedWebMap.Tests
{
    /// <summary>The other end of a peer's connection, played by a test: it sends the map's messages and keeps those
    /// it receives.</summary>
    public sealed class Connection
    {
        private const string Rpc = "local.syncedwebmap.v1";
        private readonly ZRpc end;
        public readonly List<byte[]> Received = new List<byte[]>();

        private Connection(ZRpc end)
        {
            this.end = end;
            end.Register<ZPackage>(Rpc, (rpc, package) => Received.Add(package.GetArray()));
        }

        /// <summary>A client that joins the server here, with its character at the position and a Steam socket.</summary>
        public static Connection Client(long uid, string name, Vector3 position)
        {
            var ends = ZRpc.Pair();
            var character = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position);
            SteamGameServerNetworkingSockets.s_connections[(uint)uid] = new SteamNetConnectionRealTimeStatus_t { m_nPing = 42, m_flConnectionQualityLocal = 1f, m_flConnectionQualityRemote = 1f };
            ZNet.instance.Connect(new ZNetPeer { m_rpc = ends[0], m_uid = uid, m_playerName = name, m_characterID = character.m_uid, m_socket = new ZSteamSocket(new HSteamNetConnection((uint)uid), "Steam_7656119800000000" + uid % 10) });
            return new Connection(ends[1]);
        }

        /// <summary>The server that this client is connected to.</summary>
        public static Connection Server()
        {
            var ends = ZRpc.Pair();
            ZNet.instance.Connect(new ZNetPeer { m_rpc = ends[0], m_uid = 99L, m_server = true });
            return new Connection(ends[1]);
        }

        public void Send(byte kind, Action<BinaryWriter> body) { end.Invoke(Rpc, new ZPackage(Wire.Message(kind, body))); }

        public void Hello(int size = 256) { Send(Wire.Hello, w => { w.Write(1); w.Write(size); w.Write(64f); }); }

        /// <summary>Each received message of the kind, read past its kind byte.</summary>
        public List<BinaryReader> Of(byte kind)
        {
            return Received.Where(bytes => bytes[0] == kind).Select(bytes => { var reader = new BinaryReader(new MemoryStream(bytes)); reader.ReadByte(); return reader; }).ToList();
        }

        /// <summary>The received pages by number.</summary>
        public Dictionary<int, byte[]> Pages()
        {
            var pages = new Dictionary<int, byte[]>();
            foreach (var reader in Of(Wire.Exploration)) { int page = reader.ReadInt32(); pages[page] = reader.ReadBytes(reader.ReadInt32()); }
            return pages;
        }

        public static MapPin Pin(string name, long revision, string id = null)
        {
            return new MapPin { Id = id ?? Guid.NewGuid().ToString("N"), Name = name, Type = (int)Minimap.PinType.Icon0, X = 100f, Z = 200f, Revision = revision };
        }
    }
}
