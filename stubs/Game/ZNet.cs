// Stand-in for the game's ZNet: the network session. This process is the host unless m_isServer
// is cleared; peers are added through OnNewConnection; network time is a clock the host advances;
// SaveWorld snapshots the ZDOs through ZDOMan.PrepareSave.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public long m_worldUID = 1L;
    public double m_netTime = 2040.0;
    public Vector3 m_referencePosition = Vector3.zero;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public int m_saveCount;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public long GetWorldUID() { return m_worldUID; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }
    public ZNetPeer GetPeer(ZRpc rpc) { return m_peers.Find(p => p.m_rpc == rpc); }

    /// <summary>The peer standing for the host, on a client; null on the host.</summary>
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.Find(p => p.m_server); }

    public DateTime GetTime() { return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond)); }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double seconds) { m_netTime = seconds; }
    public void AdvanceTime(double seconds) { m_netTime += seconds; }

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    }

    /// <summary>A newly connected peer joins the peer list and ZDOMan's peers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        ZDOMan.instance?.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZDOMan.instance?.RemovePeer(peer);
        peer.m_rpc.Close();
    }

    public void SaveWorld(bool sync)
    {
        if (!m_isServer || ZDOMan.instance == null) return;
        ZDOMan.instance.PrepareSave();
        m_saveCount++;
    }
}
