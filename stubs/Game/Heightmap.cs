// Stand-in for the game's Heightmap: one terrain tile, a grid of (m_width + 1)² vertices one
// m_scale apart centred on the tile's position. Each vertex height is the generated base height
// plus the level and smoothing deltas its TerrainComp keeps; Regenerate recomputes the heights.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        BiomesMax = 1024
    }

    /// <summary>The untouched terrain of a tile: base heights relative to the tile's Y.</summary>
    public class BuildData
    {
        public List<float> m_baseHeights = new List<float>();
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>The world's generated ground height at an XZ point; a gentle rolling surface.</summary>
    public static Func<float, float, float> s_baseHeight =
        (x, z) => 30f + 2f * (float)Math.Sin(x * 0.05f) * (float)Math.Cos(z * 0.05f);

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public int m_doLateUpdate;
    public Biome m_biome = Biome.Meadows;
    public GameObject m_terrainCompilerPrefab;
    public BuildData m_buildData;
    public float[] m_heights;

    public void Awake()
    {
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
    }

    public void OnDestroy() { s_heightmaps.Remove(this); }

    public static List<Heightmap> GetAllHeightmaps() { return s_heightmaps; }

    /// <summary>Builds the base heights for the tile's current position, then the heights.</summary>
    public void Generate()
    {
        int row = m_width + 1;
        Vector3 origin = transform.position;
        m_buildData = new BuildData();
        for (int y = 0; y < row; y++)
            for (int x = 0; x < row; x++)
            {
                Vector3 world = VertexWorld(x, y);
                m_buildData.m_baseHeights.Add(s_baseHeight(world.x, world.z) - origin.y);
            }
        Regenerate();
    }

    /// <summary>Recomputes every vertex from the base height and the tile's terrain deltas.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_doLateUpdate = 0;
        if (m_buildData == null) return;
        int count = (m_width + 1) * (m_width + 1);
        if (m_heights == null || m_heights.Length != count) m_heights = new float[count];
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null && compiler.m_hmap != this) compiler = null;
        for (int i = 0; i < count; i++)
        {
            float height = m_buildData.m_baseHeights[i];
            if (compiler != null && compiler.m_initialized && compiler.m_modifiedHeight[i])
                height += compiler.m_levelDelta[i] + compiler.m_smoothDelta[i];
            m_heights[i] = height;
        }
    }

    /// <summary>Asks for a rebuild after delay frames; a delay of 0 rebuilds at once.</summary>
    public void Poke(int delay, bool distant)
    {
        if (delay <= 0) Regenerate();
        else m_doLateUpdate = delay;
    }

    public void LateUpdate()
    {
        if (m_doLateUpdate > 0 && --m_doLateUpdate == 0) Regenerate();
    }

    public Vector3 VertexWorld(int x, int y)
    {
        int offset = m_width / 2;
        return transform.position + new Vector3((x - offset) * m_scale, 0f, (y - offset) * m_scale);
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    /// <summary>Height of a vertex relative to the tile's Y.</summary>
    public float GetHeight(int x, int y)
    {
        if (m_heights == null) return 0f;
        return m_heights[VertexIndex(x, y)];
    }

    /// <summary>The array index of a vertex, clamped onto the tile.</summary>
    private int VertexIndex(int x, int y)
    {
        return Math.Max(0, Math.Min(m_width, y)) * (m_width + 1) + Math.Max(0, Math.Min(m_width, x));
    }

    /// <summary>The surface height at the point, interpolated between the four nearest vertices.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        Vector3 local = worldPos - transform.position;
        float fx = local.x / m_scale + m_width / 2, fy = local.z / m_scale + m_width / 2;
        int x0 = Math.Min(m_width - 1, Math.Max(0, (int)Math.Floor(fx)));
        int y0 = Math.Min(m_width - 1, Math.Max(0, (int)Math.Floor(fy)));
        float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
        float bottom = Mathf.Lerp(GetHeight(x0, y0), GetHeight(x0 + 1, y0), tx);
        float top = Mathf.Lerp(GetHeight(x0, y0 + 1), GetHeight(x0 + 1, y0 + 1), tx);
        height = transform.position.y + Mathf.Lerp(bottom, top, ty);
        return true;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 local = point - transform.position;
        return local.x + radius >= -half && local.x - radius <= half && local.z + radius >= -half && local.z - radius <= half;
    }

    /// <summary>The paint of the vertex nearest the point, clear where none was painted.</summary>
    private Color PaintAt(Vector3 point)
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        WorldToVertex(point, out int x, out int y);
        int i = VertexIndex(x, y);
        return compiler == null || compiler.m_hmap != this || !compiler.m_initialized || !compiler.m_modifiedPaint[i]
            ? default : compiler.m_paintMask[i];
    }

    public bool IsCultivated(Vector3 point) { return PaintAt(point).g > 0.5f; }

    /// <summary>Grass grows where nothing was painted.</summary>
    public float GetVegetationMask(Vector3 point) { Color paint = PaintAt(point); return paint.r + paint.g + paint.b > 0f ? 0f : 1f; }

    /// <summary>The stand-in's ground has no snow.</summary>
    public float GetCultivationMask(Vector3 point) { return 0f; }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (waterAlwaysOcean && GetWorldHeight(point, out float height) && height < oceanLevel) return Biome.Ocean;
        return m_biome;
    }

    /// <summary>The tile's terrain compiler, made from m_terrainCompilerPrefab when there is none.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null || m_terrainCompilerPrefab == null) return compiler;
        GameObject made = Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity);
        return made.GetComponent<TerrainComp>();
    }

    /// <summary>The loaded full-detail tile that holds the point.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map != null && !map.m_isDistantLod && map.IsPointInside(point)) return map;
        return null;
    }

    /// <summary>Adds every loaded tile that the circle touches.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map != null && map.IsPointInside(point, radius)) heightmaps.Add(map);
    }
}
