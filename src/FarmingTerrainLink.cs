using System;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Farming
{
    /// <summary>
    /// Carries the terrain tool's text requests from a joined client to the host and the host's
    /// replies back, over each connection's ZRpc. The host registers the request handler on every
    /// new connection and announces the link on it; a client counts the link Ready once its
    /// server connection has announced it and is still up; a client also asks for the
    /// announcement when it connects, so the link comes up whichever end connects first. A request
    /// reaches the handler given to Register on the host, with the sender's peer and character
    /// ZDO; a non-null answer goes back to the sender's reply handler.
    /// </summary>
    internal static class FarmingTerrainLink
    {
        private const string HelloRpc = "MW_FarmingTerrainLink";
        private const string AskRpc = "MW_FarmingTerrainAsk";
        private const string RequestRpc = "MW_FarmingTerrainRequest";
        private const string ReplyRpc = "MW_FarmingTerrainReply";

        private static Func<ZNetPeer, ZDO, string, string> _onRequest;
        private static Action<string> _onReply;
        private static Harmony _harmony;
        // The client's server connection, once the host has announced the link on it.
        private static ZRpc _host;

        /// <summary>Sets the host's request handler and the client's reply handler; patches the
        /// connection hook once.</summary>
        internal static void Register(Func<ZNetPeer, ZDO, string, string> onRequest, Action<string> onReply)
        {
            _onRequest = onRequest;
            _onReply = onReply;
            if (_harmony != null) return;
            _harmony = new Harmony(FarmingPlugin.Guid + ".terrain_link");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming terrain link");
            Ledger.Add("farming terrain link state", delegate
            {
                _harmony = null;
                _onRequest = null;
                _onReply = null;
                _host = null;
            });
        }

        /// <summary>A joined client whose connected, ready host has announced the link.</summary>
        internal static bool Ready
        {
            get
            {
                ZNet network = ZNet.instance;
                ZNetPeer server = network == null || network.IsServer() ? null : network.GetServerPeer();
                return _onReply != null && _host != null && server != null && server.m_rpc == _host &&
                       server.IsReady() && _host.IsConnected();
            }
        }

        /// <summary>Sends a request to the host; false when the link is not ready, so nothing was
        /// sent.</summary>
        internal static bool Request(string body)
        {
            if (body == null || !Ready) return false;
            _host.Invoke(RequestRpc, body);
            return true;
        }

        /// <summary>Whether the host's own value of the setting applies to every player, so a
        /// client's request must match it.</summary>
        internal static bool UsesServerValue(Setting setting)
        {
            if (setting == null) return false;
            switch (setting.Policy)
            {
                case SettingPolicy.ServerOwned:
                case SettingPolicy.Synced:
                case SettingPolicy.HostAuthoritative:
                    return true;
                default:
                    return false;
            }
        }

        private static void Connected(ZNet network, ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;
            if (network.IsServer())
            {
                // The handler keeps its peer, so the answer goes back on the connection it came in on.
                peer.m_rpc.Register<string>(RequestRpc, (rpc, body) => Answer(peer, body));
                peer.m_rpc.Register(AskRpc, Announce);
                Announce(peer.m_rpc);
                return;
            }
            // A new server connection starts unannounced.
            _host = null;
            peer.m_rpc.Register(HelloRpc, Announced);
            peer.m_rpc.Register<string>(ReplyRpc, Replied);
            peer.m_rpc.Invoke(AskRpc);
        }

        private static void Announce(ZRpc rpc)
        {
            rpc.Invoke(HelloRpc);
        }

        private static void Announced(ZRpc rpc)
        {
            _host = rpc;
        }

        private static void Replied(ZRpc rpc, string body)
        {
            // Only the announced host's replies count.
            if (rpc != _host || body == null) return;
            _onReply?.Invoke(body);
        }

        /// <summary>Host side: runs the request handler with the sender's peer and character
        /// ZDO, and sends a non-null answer back to the sender.</summary>
        private static void Answer(ZNetPeer peer, string body)
        {
            if (_onRequest == null || body == null) return;
            ZDO character = ZDOMan.instance?.GetZDO(peer.m_characterID);
            string reply = _onRequest(peer, character, body);
            if (reply != null && peer.m_rpc.IsConnected()) peer.m_rpc.Invoke(ReplyRpc, reply);
        }

        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
            private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
            {
                Connected(__instance, peer);
            }
        }
    }
}
