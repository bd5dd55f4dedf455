/*
 * Reports a socket's round-trip ping as an invariant-culture string, or "null" when it cannot be
 * read or looks invalid.
 */
using Steamworks;
using System;
using System.Globalization;
using System.Reflection;
using System.Security;
namespace SyncedWebMap {
 internal static class ConnectionPing {
  private static readonly FieldInfo SteamConnection=typeof(ZSteamSocket).GetField("m_con",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
  /// <summary>
  /// Steam sockets are queried through Steamworks with their private connection handle, which is
  /// read by reflection. Other sockets report through GetConnectionQuality.
  /// </summary>
  public static string Read(ISocket socket){try{if(socket==null)return "null";if(socket is ZSteamSocket){if(SteamConnection==null)return "null";var connection=(HSteamNetConnection)SteamConnection.GetValue(socket);SteamNetConnectionRealTimeStatus_t status=default(SteamNetConnectionRealTimeStatus_t);SteamNetConnectionRealTimeLaneStatus_t lane=default(SteamNetConnectionRealTimeLaneStatus_t);if(SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(connection,ref status,0,ref lane)!=EResult.k_EResultOK)return "null";return Format(status.m_nPing,status.m_flConnectionQualityLocal,status.m_flConnectionQualityRemote);}float local,remote,outBytesPerSecond,inBytesPerSecond;int ping;socket.GetConnectionQuality(out local,out remote,out ping,out outBytesPerSecond,out inBytesPerSecond);return Format(ping,local,remote);}catch(InvalidOperationException){return "null";}}
  /// <summary>
  /// A negative ping, or neither quality above zero (NaN included), yields "null". For example,
  /// ping 45 with local quality 0.9 gives "45".
  /// </summary>
  private static string Format(int ping,float localQuality,float remoteQuality){return ping<0||(!(localQuality>0f)&&!(remoteQuality>0f))?"null":ping.ToString(CultureInfo.InvariantCulture);}
 }
}
