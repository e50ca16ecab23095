// Stand-in for the game's TerrainComp: the terrain compiler of one heightmap tile. It keeps the
// per-vertex modifications (height flag, level and smoothing deltas, paint flag and colour), applies
// terrain operations to them, and saves them into its ZDO (ZDOVars.s_TCData); CheckLoad reads them
// back when the ZDO changed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public const float MaxDelta = 8f;
    public float m_size = 64f;
    public int m_width = 64;
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public bool m_initialized;
    public int m_operations;
    public bool[] m_modifiedHeight;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;
    public bool[] m_snowSettled;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    public int m_lastHash;
    public uint m_lastDataRevision = uint.MaxValue;

    public void Awake()
    {
        s_instances.Add(this);
        m_initialized = false;
        m_lastDataRevision = uint.MaxValue;
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
        Initialize();
    }

    public void OnDestroy() { s_instances.Remove(this); }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_initialized) Initialize();
        else CheckLoad();
    }

    /// <summary>Binds to the tile under the compiler and sizes the vertex arrays; false while no tile is loaded.</summary>
    public bool Initialize()
    {
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return false;
        m_width = m_hmap.m_width;
        m_size = m_width * m_hmap.m_scale;
        int count = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[count];
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        m_snowSettled = new bool[count];
        m_initialized = true;
        CheckLoad();
        return true;
    }

    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }

    /// <summary>Reloads from the ZDO when its data changed since this compiler last saw it.</summary>
    public void CheckLoad()
    {
        ZDO zdo = m_nview?.GetZDO();
        if (zdo == null || !m_initialized || zdo.DataRevision == m_lastDataRevision) return;
        m_lastDataRevision = zdo.DataRevision;
        Load();
        m_hmap.Poke(1, false);
    }

    public void Load()
    {
        Clear();
        byte[] bytes = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
        m_lastHash = Hash(bytes);
        if (bytes == null) return;
        // Save writes these bytes as they are, and they are read back the same way. The game's
        // TerrainComp decompresses this key before reading it, a step this stub leaves out.
        var pkg = new ZPackage(bytes);
        pkg.ReadInt();
        m_operations = pkg.ReadInt();
        m_lastOpPoint = pkg.ReadVector3();
        m_lastOpRadius = pkg.ReadSingle();
        int count = pkg.ReadInt();
        if (count != m_modifiedHeight.Length) return;
        for (int i = 0; i < count; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            if (m_modifiedHeight[i])
            {
                m_levelDelta[i] = pkg.ReadSingle();
                m_smoothDelta[i] = pkg.ReadSingle();
            }
            m_modifiedPaint[i] = pkg.ReadBool();
            if (m_modifiedPaint[i]) m_paintMask[i] = pkg.ReadColor();
        }
    }

    /// <summary>Writes the modifications into the ZDO; poke also rebuilds the tile next frame.</summary>
    public void Save(bool poke)
    {
        ZDO zdo = m_nview?.GetZDO();
        if (zdo == null || !m_initialized) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        pkg.Write(m_modifiedHeight.Length);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i])
            {
                pkg.Write(m_levelDelta[i]);
                pkg.Write(m_smoothDelta[i]);
            }
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) pkg.Write(m_paintMask[i]);
        }
        // This package is stored uncompressed, with each vertex's paint flag and colour placed
        // right after that vertex's height entries. The game's TerrainComp compresses this data.
        // It also writes all height entries first and then gives paint its own count and loop, so
        // the two byte layouts differ.
        byte[] bytes = pkg.GetArray();
        zdo.Set(ZDOVars.s_TCData, bytes);
        m_lastDataRevision = zdo.DataRevision;
        m_lastHash = Hash(bytes);
        if (poke && m_hmap != null) m_hmap.Poke(1, false);
    }

    private void Clear()
    {
        m_operations = 0;
        Array.Clear(m_modifiedHeight, 0, m_modifiedHeight.Length);
        Array.Clear(m_levelDelta, 0, m_levelDelta.Length);
        Array.Clear(m_smoothDelta, 0, m_smoothDelta.Length);
        Array.Clear(m_modifiedPaint, 0, m_modifiedPaint.Length);
        Array.Clear(m_paintMask, 0, m_paintMask.Length);
    }

    private static int Hash(byte[] bytes)
    {
        if (bytes == null) return 0;
        unchecked
        {
            int hash = 17;
            foreach (byte b in bytes) hash = hash * 31 + b;
            return hash;
        }
    }

    /// <summary>Applies the operation here when owned, otherwise hands it to the owner.</summary>
    public void ApplyOperation(TerrainOp modifier)
    {
        if (!m_initialized || m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        modifier.m_settings.Serialize(pkg);
        if (IsOwner()) RPC_ApplyOperation(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
        else m_nview.InvokeRPC("ApplyOperation", pkg);
    }

    public void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (!IsOwner() || !m_initialized) return;
        Vector3 pos = pkg.ReadVector3();
        var settings = new TerrainOp.Settings();
        settings.Deserialize(pkg);
        DoOperation(pos, settings);
    }

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_level) LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square, modifier.m_raisePower);
        if (modifier.m_smooth) SmoothTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
        if (modifier.m_paintCleared) PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType, modifier.m_paintHeightCheck, false);
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
        Save(true);
    }

    /// <summary>Calls visit(index, weight) for each vertex in reach; weight is 1 at the centre and 0 at the edge.</summary>
    private void ForVertices(Vector3 worldPos, float radius, bool square, Action<int, float> visit)
    {
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        int reach = Mathf.CeilToInt(radius / m_hmap.m_scale) + 1;
        for (int y = Math.Max(0, cy - reach); y <= Math.Min(m_width, cy + reach); y++)
            for (int x = Math.Max(0, cx - reach); x <= Math.Min(m_width, cx + reach); x++)
            {
                Vector3 v = m_hmap.VertexWorld(x, y);
                float dx = v.x - worldPos.x, dz = v.z - worldPos.z;
                float distance = square ? Math.Max(Math.Abs(dx), Math.Abs(dz)) : (float)Math.Sqrt(dx * dx + dz * dz);
                if (distance > radius) continue;
                visit(y * (m_width + 1) + x, radius > 0f ? 1f - distance / radius : 1f);
            }
    }

    private float BaseWorldHeight(int index) { return m_hmap.transform.position.y + m_hmap.m_buildData.m_baseHeights[index]; }

    private float CurrentWorldHeight(int index)
    {
        return BaseWorldHeight(index) + (m_modifiedHeight[index] ? m_levelDelta[index] + m_smoothDelta[index] : 0f);
    }

    /// <summary>Sets the vertices in reach to the height of worldPos.</summary>
    public void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        ForVertices(worldPos, radius, square, (i, w) =>
        {
            m_levelDelta[i] = Mathf.Clamp(worldPos.y - BaseWorldHeight(i), -MaxDelta, MaxDelta);
            m_smoothDelta[i] = 0f;
            m_modifiedHeight[i] = true;
        });
    }

    /// <summary>Raises (or with a negative delta lowers) the vertices, scaled by falloff^power.</summary>
    public void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        ForVertices(worldPos, radius, square, (i, w) =>
        {
            float amount = delta * (power > 0f ? (float)Math.Pow(w, power) : 1f);
            float level = (m_modifiedHeight[i] ? m_levelDelta[i] + m_smoothDelta[i] : 0f) + amount;
            m_levelDelta[i] = Mathf.Clamp(level, -MaxDelta, MaxDelta);
            m_smoothDelta[i] = 0f;
            m_modifiedHeight[i] = true;
        });
    }

    /// <summary>Moves each vertex towards the average of its neighbours, weighted by falloff^power.</summary>
    public void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        var targets = new List<(int Index, float Height)>();
        int row = m_width + 1;
        ForVertices(worldPos, radius, square, (i, w) =>
        {
            int x = i % row, y = i / row;
            float sum = 0f;
            int count = 0;
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int nx = x + ox, ny = y + oy;
                    if (nx < 0 || ny < 0 || nx > m_width || ny > m_width) continue;
                    sum += CurrentWorldHeight(ny * row + nx);
                    count++;
                }
            float current = CurrentWorldHeight(i);
            float weight = power > 0f ? (float)Math.Pow(w, power) : 1f;
            targets.Add((i, current + (sum / count - current) * weight));
        });
        foreach ((int i, float height) in targets)
        {
            if (!m_modifiedHeight[i]) { m_levelDelta[i] = 0f; m_smoothDelta[i] = 0f; }
            m_smoothDelta[i] = Mathf.Clamp(height - BaseWorldHeight(i) - m_levelDelta[i], -MaxDelta, MaxDelta);
            m_modifiedHeight[i] = true;
        }
    }

    /// <summary>Paints the vertices: red dirt, green cultivated, blue paved; Reset clears the paint.</summary>
    public void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, bool apply)
    {
        ForVertices(worldPos, radius, false, (i, w) =>
        {
            if (heightCheck && CurrentWorldHeight(i) > worldPos.y) return;
            m_snowSettled[i] = false;
            if (paintType == TerrainModifier.PaintType.Reset)
            {
                m_modifiedPaint[i] = false;
                m_paintMask[i] = default;
                return;
            }
            m_modifiedPaint[i] = true;
            m_paintMask[i] = paintType == TerrainModifier.PaintType.Cultivate ? new Color(0f, 1f, 0f, 1f)
                : paintType == TerrainModifier.PaintType.Paved ? new Color(0f, 0f, 1f, 1f) : new Color(1f, 0f, 0f, 1f);
        });
    }

    /// <summary>Removes all height and paint changes in reach and saves.</summary>
    public void ResetTerrain(Vector3 worldPos, float radius)
    {
        ForVertices(worldPos, radius, false, (i, w) =>
        {
            m_modifiedHeight[i] = false;
            m_levelDelta[i] = 0f;
            m_smoothDelta[i] = 0f;
            m_modifiedPaint[i] = false;
            m_paintMask[i] = default;
        });
        m_operations++;
        Save(true);
    }

    /// <summary>The compiler whose tile holds the point, if any.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp compiler in s_instances)
            if (compiler != null && compiler.Covers(pos)) return compiler;
        return null;
    }

    /// <summary>Every compiler whose tile holds the point; more than one means duplicated terrain.</summary>
    public static List<TerrainComp> FindAllTerrainCompilers(Vector3 pos)
    {
        var found = new List<TerrainComp>();
        foreach (TerrainComp compiler in s_instances)
            if (compiler != null && compiler.Covers(pos)) found.Add(compiler);
        return found;
    }

    private bool Covers(Vector3 pos)
    {
        float half = m_size * 0.5f;
        Vector3 local = pos - transform.position;
        return local.x >= -half && local.x < half && local.z >= -half && local.z < half;
    }
}
