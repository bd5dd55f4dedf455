using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GetOffMyLawn.Tests
{
    /// <summary>A client connected to the server here, played by a test: its character's ZDO, its reference position,
    /// and the routed calls that reach it.</summary>
    public sealed class Peer
    {
        public readonly ZNetPeer Net;
        public readonly ZDO Character;
        private readonly ZRpc end;
        private static uint nextId = 100u;
        public readonly List<ZRoutedRpc.RoutedRPCData> Received = new List<ZRoutedRpc.RoutedRPCData>();
        /// <summary>The settings replies from the server.</summary>
        public readonly List<ZPackage> Settings = new List<ZPackage>();

        public Peer(long uid, long playerID, string name, Vector3 position)
        {
            var ends = ZRpc.Pair();
            end = ends[1];
            Character = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position);
            Net = new ZNetPeer { m_rpc = ends[0], m_uid = uid, m_playerID = playerID, m_playerName = name, m_characterID = Character.m_uid, m_refPos = position };
            ZNet.instance.Connect(Net);
            end.Register<ZPackage>("RoutedRPC", (rpc, package) =>
            {
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(package);
                Received.Add(data);
            });
            end.Register<ZPackage>("GOML_Config_v2", (rpc, package) => Settings.Add(package));
        }

        /// <summary>Asks the server for its settings, as the plug-in on a client does.</summary>
        public void Request()
        {
            var request = new ZPackage();
            request.Write(1);
            end.Invoke("GOML_Config_v2", request);
        }

        public void MoveTo(Vector3 position)
        {
            Character.SetPosition(position);
            Net.m_refPos = position;
        }

        public List<ZRoutedRpc.RoutedRPCData> Calls(string method) { return Received.Where(call => call.m_methodHash == method.GetStableHashCode()).ToList(); }

        /// <summary>Sends a batch of new ZDOs as this client creates them: each its prefab at the position, owned here.</summary>
        public List<ZDOID> Create(params (string prefab, Vector3 position, bool tamed)[] zdos)
        {
            var ids = new List<ZDOID>();
            var batch = new ZPackage();
            batch.Write(zdos.Length);
            for (int i = 0; i < zdos.Length; i++)
            {
                var id = new ZDOID(Net.m_uid, nextId++);
                ids.Add(id);
                batch.Write(id); batch.Write(zdos[i].position); batch.Write(zdos[i].prefab.GetStableHashCode()); batch.Write(Net.m_uid);
                var values = new ZDO();
                if (zdos[i].tamed) values.Set(ZDOVars.s_tamed, true);
                values.Serialize(batch);
            }
            end.Invoke("ZDOData", batch);
            return ids;
        }
    }
}
