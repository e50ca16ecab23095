// Stand-in for the game's ZDO: the networked data of one world object. Typed values are kept by
// key hash (string keys are hashed), every change raises DataRevision, and an owner change raises
// OwnerRevision.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_persistent = true;
    public uint DataRevision;
    public ushort OwnerRevision;
    /// <summary>
    /// The game keeps these values in shared tables keyed by the ZDO's id. Here each ZDO holds its
    /// own dictionaries, which is what lets Clone copy them one by one.
    /// </summary>
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }
    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }
    public Vector2s GetSector() { return ZoneSystem.GetZone(m_position); }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    private void Put<T>(Dictionary<int, T> store, int hash, T value)
    {
        if (store.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        store[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, int value, bool okForNotOwner = false) { Put(m_ints, hash, value); }
    public void Set(int hash, float value) { Put(m_floats, hash, value); }
    public void Set(int hash, long value) { Put(m_longs, hash, value); }
    public void Set(int hash, string value) { Put(m_strings, hash, value); }
    public void Set(int hash, bool value) { Put(m_ints, hash, value ? 1 : 0); }
    public void Set(int hash, Vector3 value) { Put(m_vec3, hash, value); }
    public void Set(int hash, Quaternion value) { Put(m_quats, hash, value); }

    public void Set(int hash, byte[] bytes)
    {
        // Byte arrays are not compared; every write counts as a change, as the game does.
        m_byteArrays[hash] = bytes;
        DataRevision++;
    }

    public void Set(int hash, ZDOID id)
    {
        GetZDOIDKeys(hash, out int user, out int index);
        Set(user, id.UserID);
        Set(index, (long)id.ID);
    }

    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID value) { Set(name.GetStableHashCode(), value); }

    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public float GetFloat(int hash, float defaultValue = 0f) { return m_floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { return m_longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue; }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue; }

    public ZDOID GetZDOID(int hash)
    {
        GetZDOIDKeys(hash, out int user, out int index);
        return new ZDOID(GetLong(user), (uint)GetLong(index));
    }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return GetZDOID(name.GetStableHashCode()); }

    public bool RemoveInt(int hash) { return Removed(m_ints.Remove(hash)); }
    public bool RemoveFloat(int hash) { return Removed(m_floats.Remove(hash)); }
    public bool RemoveLong(int hash) { return Removed(m_longs.Remove(hash)); }
    public bool RemoveVec3(int hash) { return Removed(m_vec3.Remove(hash)); }
    public bool RemoveByteArray(int hash) { return Removed(m_byteArrays.Remove(hash)); }

    private bool Removed(bool removed)
    {
        if (removed) DataRevision++;
        return removed;
    }

    /// <summary>A ZDOID value is kept as two long values under keys derived from its key.</summary>
    public static void GetZDOIDKeys(int hash, out int user, out int index)
    {
        // Each key here is the sum of two hashes. The game instead hashes the key name with _u or
        // _i appended. A ZDOID set through the string overloads therefore lands under keys other
        // than the ones the game uses.
        user = unchecked(hash + "_u".GetStableHashCode());
        index = unchecked(hash + "_i".GetStableHashCode());
    }

    /// <summary>A deep copy holding the same id, place, owner, revisions and values.</summary>
    public ZDO Clone()
    {
        var copy = new ZDO(m_uid, m_position)
        {
            m_prefab = m_prefab, m_rotation = m_rotation, m_owner = m_owner, m_persistent = m_persistent,
            DataRevision = DataRevision, OwnerRevision = OwnerRevision
        };
        foreach (var p in m_ints) copy.m_ints[p.Key] = p.Value;
        foreach (var p in m_floats) copy.m_floats[p.Key] = p.Value;
        foreach (var p in m_longs) copy.m_longs[p.Key] = p.Value;
        foreach (var p in m_strings) copy.m_strings[p.Key] = p.Value;
        foreach (var p in m_vec3) copy.m_vec3[p.Key] = p.Value;
        foreach (var p in m_quats) copy.m_quats[p.Key] = p.Value;
        foreach (var p in m_byteArrays) copy.m_byteArrays[p.Key] = p.Value?.ToArray();
        return copy;
    }

    public override string ToString() { return "ZDO " + m_uid + " prefab " + m_prefab; }
}
