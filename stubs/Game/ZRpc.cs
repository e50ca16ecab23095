// Stand-in for the game's ZRpc, ZNetPeer and ISocket: one end of a peer connection. In this single
// process two ZRpc ends are linked with Connect, and Invoke on one end runs the handler registered
// under that name on the other end, with the receiving end as the rpc argument.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRpc
{
    public ISocket m_socket;
    public ZRpc m_remote;
    public readonly Dictionary<int, Action<ZRpc, object[]>> m_functions = new Dictionary<int, Action<ZRpc, object[]>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    /// <summary>Links two ends so each end's Invoke reaches the other's handlers.</summary>
    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public ISocket GetSocket() { return m_socket; }
    public bool IsConnected() { return m_remote != null && (m_socket == null || m_socket.IsConnected()); }

    public void Close()
    {
        if (m_remote != null) m_remote.m_remote = null;
        m_remote = null;
    }

    public void Register(string name, Action<ZRpc> f) { m_functions[name.GetStableHashCode()] = (rpc, a) => f(rpc); }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = (rpc, a) => f(rpc, (T)a[0]); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { m_functions[name.GetStableHashCode()] = (rpc, a) => f(rpc, (T)a[0], (U)a[1]); }
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) { m_functions[name.GetStableHashCode()] = (rpc, a) => f(rpc, (T)a[0], (U)a[1], (V)a[2]); }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }

    /// <summary>Runs the remote end's handler at once; unknown methods and closed links do nothing.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        if (m_remote.m_functions.TryGetValue(method.GetStableHashCode(), out Action<ZRpc, object[]> handler))
            handler(m_remote, Copy(parameters));
    }

    /// <summary>Packages are handed over as fresh copies, as if sent over a wire.</summary>
    private static object[] Copy(object[] parameters)
    {
        var copy = (object[])parameters.Clone();
        for (int i = 0; i < copy.Length; i++)
            if (copy[i] is ZPackage pkg) copy[i] = new ZPackage(pkg.GetArray());
        return copy;
    }
}

public interface ISocket
{
    bool IsConnected();
    string GetHostName();
}

/// <summary>A socket of the in-process link: it only names the remote host.</summary>
public class ZLoopbackSocket : ISocket
{
    public string m_hostName;
    public bool m_connected = true;

    public ZLoopbackSocket(string hostName) { m_hostName = hostName; }
    public bool IsConnected() { return m_connected; }
    public string GetHostName() { return m_hostName; }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0L; }

    /// <summary>Makes a linked pair: the host's view of a client and the client's view of the host.</summary>
    public static void Link(ZNetPeer hostSide, ZNetPeer clientSide) { ZRpc.Connect(hostSide.m_rpc, clientSide.m_rpc); }
}
