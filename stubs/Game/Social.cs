// Stand-in for the game's chat, talkers, ships and sockets, with the members the plug-ins use. SendText sends a
// "ChatMessage" routed RPC to everybody (the platform's permission check always allows it); a received message is
// put in the world through AddInworldText, which keeps each text shown in m_worldTexts. A socket is a Steam one,
// whose connection status SteamGameServerNetworkingSockets keeps as a run sets it.
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public class UserInfo
{
    public string Name = "";
    public string UserId = "";
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
    public float m_normalDistance = 15f, m_shoutDistance = 70f;
}

public class Ship : MonoBehaviour
{
    /// <summary>The ship the local player is aboard, if any; a run sets it.</summary>
    public static Ship s_localShip;
    public static Ship GetLocalShip() { return s_localShip; }
}

public partial class Chat
{
    public delegate void SendChatMessageRPCHandler(long target, bool privilege);

    /// <summary>A text put in the world: who said it, where, how, and the text.</summary>
    public class WorldText
    {
        public GameObject m_go;
        public long m_talkerID;
        public Vector3 m_position;
        public Talker.Type m_type;
        public string m_text;
    }

    public readonly List<WorldText> m_worldTexts = new List<WorldText>();

    private void Start() { ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage); }

    private void SendText(Talker.Type type, string text)
    {
        CheckPermissionsAndSendChatMessageRPCsAsync((target, privilege) =>
        {
            GetChatMessageData(text, privilege, out UserInfo user, out string message);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "ChatMessage", Player.m_localPlayer.GetHeadPoint(), (int)type, user, message);
        });
    }

    public static void CheckPermissionsAndSendChatMessageRPCsAsync(SendChatMessageRPCHandler handler) { handler(ZRoutedRpc.Everybody, true); }

    public static void GetChatMessageData(string text, bool privilege, out UserInfo user, out string message)
    {
        user = new UserInfo { Name = Player.m_localPlayer.GetPlayerName(), UserId = Player.m_localPlayer.GetPlayerID().ToString() };
        message = text;
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo user, string text)
    {
        AddInworldText(null, sender, position, (Talker.Type)type, user, text);
    }

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        m_worldTexts.Add(new WorldText { m_go = go, m_talkerID = senderID, m_position = position, m_type = type, m_text = text });
    }

    /// <summary>Pings the map at the position for everybody.</summary>
    public void SendPing(Vector3 position)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)Talker.Type.Ping, new UserInfo(), "");
    }
}

public interface ISocket
{
    string GetHostName();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

public class ZSteamSocket : ISocket
{
    private readonly HSteamNetConnection m_con;
    private readonly string m_hostName;

    public ZSteamSocket(HSteamNetConnection connection, string hostName) { m_con = connection; m_hostName = hostName; }
    public string GetHostName() { return m_hostName; }

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        var status = default(SteamNetConnectionRealTimeStatus_t);
        var lane = default(SteamNetConnectionRealTimeLaneStatus_t);
        SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(m_con, ref status, 0, ref lane);
        localQuality = status.m_flConnectionQualityLocal; remoteQuality = status.m_flConnectionQualityRemote; ping = status.m_nPing;
        outByteSec = inByteSec = 0f;
    }
}

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultNoConnection = 3 }
    public struct HSteamNetConnection { public uint m_HSteamNetConnection; public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; } }
    public struct SteamNetConnectionRealTimeStatus_t { public int m_nPing; public float m_flConnectionQualityLocal, m_flConnectionQualityRemote; }
    public struct SteamNetConnectionRealTimeLaneStatus_t { }

    public static class SteamGameServerNetworkingSockets
    {
        /// <summary>Each open connection's status; a run sets it.</summary>
        public static readonly Dictionary<uint, SteamNetConnectionRealTimeStatus_t> s_connections = new Dictionary<uint, SteamNetConnectionRealTimeStatus_t>();

        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            if (!s_connections.TryGetValue(hConn.m_HSteamNetConnection, out pStatus)) return EResult.k_EResultNoConnection;
            return EResult.k_EResultOK;
        }
    }
}
