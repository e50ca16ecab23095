// Stand-in for the game's SoftReferenceableAssets: a reference to an asset that is loaded on
// demand. Load state is kept per asset id, so every copy of a reference sees the same state;
// LoadAsync completes at once.
using System;
using System.Collections.Generic;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public readonly Guid m_guid;
        public AssetID(Guid guid) { m_guid = guid; }
        public bool IsValid => m_guid != Guid.Empty;
        public bool Equals(AssetID other) { return m_guid == other.m_guid; }
        public override bool Equals(object obj) { return obj is AssetID other && Equals(other); }
        public override int GetHashCode() { return m_guid.GetHashCode(); }
        public override string ToString() { return m_guid.ToString("N"); }
    }

    public struct SoftReference<T> where T : class
    {
        private static readonly Dictionary<AssetID, int> Loads = new Dictionary<AssetID, int>();
        public AssetID m_assetID;
        public T m_asset;

        public SoftReference(AssetID id, T asset)
        {
            m_assetID = id;
            m_asset = asset;
        }

        public bool IsValid => m_assetID.IsValid && m_asset != null;
        public bool IsLoaded => IsValid && Loads.TryGetValue(m_assetID, out int count) && count > 0;
        public T Asset => IsLoaded ? m_asset : null;

        public void Load() { LoadAsync(); }

        public void LoadAsync()
        {
            if (!IsValid) return;
            Loads.TryGetValue(m_assetID, out int count);
            Loads[m_assetID] = count + 1;
        }

        public void Release()
        {
            if (!Loads.TryGetValue(m_assetID, out int count)) return;
            if (count <= 1) Loads.Remove(m_assetID);
            else Loads[m_assetID] = count - 1;
        }
    }
}
