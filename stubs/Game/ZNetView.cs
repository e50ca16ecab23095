// Stand-in for the game's ZNetView: ties a scene object to its ZDO. Awake takes the ZDO that
// ZNetScene is creating the object for, or makes a new one for a freshly placed object. RPCs run
// their registered handler at once, since this process is host and client at the same time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    public bool m_persistent = true;
    public bool m_syncInitialScale;
    public ZDO m_zdo;
    public Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public void Awake()
    {
        // A copy made by Instantiate shares the original's containers until it gets its own here.
        m_functions = new Dictionary<int, Action<long, object[]>>();
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.m_persistent = m_persistent;
            m_zdo.m_rotation = transform.rotation;
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public string GetPrefabName() { return ZNetScene.PrefabName(gameObject.name); }
    public ZDO GetZDO() { return m_zdo; }

    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public bool HasOwner() { return IsValid() && m_zdo.HasOwner(); }
    public void ResetZDO() { m_zdo = null; }

    public void ClaimOwnership()
    {
        if (!IsOwner() && m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]); }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }

    /// <summary>Sent to the owner; here the one handler runs at once with this session as sender.</summary>
    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(m_zdo == null ? Everybody : m_zdo.GetOwner(), method, parameters); }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> handler)) return;
        var args = (object[])parameters.Clone();
        for (int i = 0; i < args.Length; i++)
            if (args[i] is ZPackage pkg) args[i] = new ZPackage(pkg.GetArray());
        handler(ZDOMan.GetSessionID(), args);
    }
}
