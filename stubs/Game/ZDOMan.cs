// Stand-in for the game's ZDOMan: keeps every ZDO by id, hands out new ids under this session's
// user id, finds ZDOs by zone, passes ZDO ownership to peers as ZDOData packages, and snapshots
// the ZDOs for a world save.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    }

    public static ZDOMan instance;
    public static long s_sessionID = 1L + (long)(new System.Random().NextDouble() * int.MaxValue);
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    public List<ZDO> m_saveData;
    public uint m_nextUid = 1u;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_prefab = prefabHash, m_owner = s_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Adds a ZDO made elsewhere (e.g. loaded from a save) under its own id.</summary>
    public void AddZDO(ZDO zdo) { m_objectsByID[zdo.m_uid] = zdo; }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_destroySendList.Add(zdo.m_uid);
    }

    /// <summary>Adds the ZDOs whose position lies in the zone; a zone already in visited is skipped.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited = null)
    {
        if (visited != null && !visited.Add(new ZoneSystem.SectorIndex(sector))) return;
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetSector() == sector) objects.Add(zdo);
    }

    public void AddPeer(ZNetPeer netPeer)
    {
        if (FindPeer(netPeer.m_rpc) != null) return;
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer netPeer) { m_peers.RemoveAll(p => p.m_peer == netPeer); }
    public ZDOPeer FindPeer(ZRpc rpc) { return m_peers.Find(p => p.m_peer.m_rpc == rpc); }

    /// <summary>Sends the ZDO's owner state to every peer now.</summary>
    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) SendZDO(peer, id);
    }

    /// <summary>Sends the ZDO's owner state to one peer now.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_uid == peerID) SendZDO(peer, id);
    }

    private void SendZDO(ZDOPeer peer, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        if (zdo == null) return;
        peer.m_forceSend.Add(id);
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.m_owner);
        pkg.Write(zdo.OwnerRevision);
        pkg.Write(zdo.DataRevision);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        peer.m_forceSend.Remove(id);
    }

    /// <summary>
    /// Receives ZDO states from a peer. ZDOs are shared in this process, so only an owner state
    /// with a newer owner revision is taken over.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            long owner = pkg.ReadLong();
            ushort ownerRevision = pkg.ReadUShort();
            pkg.ReadUInt();
            ZDO zdo = GetZDO(id);
            if (zdo == null || ownerRevision < zdo.OwnerRevision) continue;
            zdo.m_owner = owner;
            zdo.OwnerRevision = ownerRevision;
        }
    }

    /// <summary>Takes the snapshot of persistent ZDOs that a world save writes out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_saveData = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.m_persistent) m_saveData.Add(zdo.Clone());
    }

    /// <summary>Puts the last snapshot back as the live ZDO set, as loading the saved world would.</summary>
    public void LoadSave()
    {
        if (m_saveData == null) return;
        m_objectsByID.Clear();
        foreach (ZDO zdo in m_saveData) m_objectsByID[zdo.m_uid] = zdo.Clone();
    }
}
