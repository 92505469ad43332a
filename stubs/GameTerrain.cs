// Stand-in for the game's terrain (Heightmap, HeightmapBuilder, TerrainComp, TerrainModifier,
// ZoneSystem, ClutterSystem): square tiles whose heights are their base plus their terrain
// component's level and smooth deltas, so what the plugin writes is what the world shows next.
// Meshes and the paint texture are rebuilt from them on Regenerate; grass is one point a metre.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public List<float> m_baseHeights = new();
        public Color[] m_baseMask;
    }
}

public class Heightmap : MonoBehaviour
{
    public static readonly List<Heightmap> Instances = new();
    public static Color m_paintMaskDirt = new(1f, 0f, 0f, 1f);
    public static Color m_paintMaskPaved = new(0f, 0f, 1f, 1f);
    public static Color BaseColour = new(0f, 0f, 0f, 1f);
    public int m_width = 64;
    public float m_scale = 1f;
    public bool IsDistantLod { get; set; }
    int m_doLateUpdate;
    HeightmapBuilder.HMBuildData m_buildData;
    Mesh m_renderMesh, m_collisionMesh;
    Texture2D m_paintMask;
    TerrainComp comp;

    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);

    // Fills the base heights (relative to the tile's y) from a function of world x and z.
    public void Build(Func<float, float, float> ground)
    {
        int count = m_width + 1;
        Vector3 o = transform.position;
        m_buildData = new HeightmapBuilder.HMBuildData { m_baseMask = Enumerable.Repeat(BaseColour, count * count).ToArray() };
        for (int row = 0; row < count; row++)
            for (int col = 0; col < count; col++)
                m_buildData.m_baseHeights.Add(ground(o.x + (col - m_width / 2) * m_scale, o.z + (row - m_width / 2) * m_scale) - o.y);
        m_renderMesh = new Mesh { name = "render" };
        m_collisionMesh = new Mesh { name = "collision" };
        m_paintMask = new Texture2D(count, count);
        Regenerate();
    }

    public bool Covers(Vector3 p, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 o = transform.position;
        return Math.Abs(p.x - o.x) <= half && Math.Abs(p.z - o.z) <= half;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in Instances)
            if (h && h.Covers(point, radius)) heightmaps.Add(h);
    }

    public static Heightmap FindHeightmap(Vector3 point) => Instances.FirstOrDefault(h => h && !h.IsDistantLod && h.Covers(point));

    public float GetHeight(int x, int y)
    {
        int i = y * (m_width + 1) + x;
        return m_buildData.m_baseHeights[i] + (comp ? comp.Delta(i) : 0f);
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!Covers(worldPos)) return false;
        Vector3 o = transform.position;
        float fx = (worldPos.x - o.x) / m_scale + m_width / 2, fz = (worldPos.z - o.z) / m_scale + m_width / 2;
        int x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), z = Mathf.Clamp(Mathf.FloorToInt(fz), 0, m_width - 1);
        float tx = Mathf.Clamp01(fx - x), tz = Mathf.Clamp01(fz - z);
        float a = Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), tx);
        float b = Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), tx);
        height = Mathf.Lerp(a, b, tz) + o.y;
        return true;
    }

    // The paint shown at a vertex: the component's where it painted, else the base mask.
    public Color GetPaint(int i) => comp && comp.PaintAt(i) is { } c ? c : m_buildData.m_baseMask[i];

    // What is drawn at a vertex (render mesh, paint texture) beside what is walked on (collision).
    public (float render, float collision, Color paint) Shown(int i) =>
        (m_renderMesh.vertices[i].y + transform.position.y, m_collisionMesh.vertices[i].y + transform.position.y,
         m_paintMask.GetPixel(i % (m_width + 1), i / (m_width + 1)));

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (comp) return comp;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        comp = go.AddComponent<TerrainComp>();
        comp.Init(this);
        return comp;
    }

    /// <summary>
    /// The rebuild happens at once, and both arguments are ignored. The game's Poke can put the
    /// rebuild off to a later update.
    /// </summary>
    public void Poke(int delay, bool refreshCollision)
    {
        m_doLateUpdate = 0;
        Regenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        int count = m_width + 1;
        var vertices = new List<Vector3>(count * count);
        var paint = new Color[count * count];
        for (int row = 0; row < count; row++)
            for (int col = 0; col < count; col++)
            {
                vertices.Add(new Vector3((col - m_width / 2) * m_scale, GetHeight(col, row), (row - m_width / 2) * m_scale));
                paint[row * count + col] = GetPaint(row * count + col);
            }
        m_collisionMesh.SetVertices(vertices);
        m_renderMesh.SetVertices(vertices);
        m_paintMask.SetPixels(paint);
    }
}

public class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> instances = new();
    float[] m_levelDelta, m_smoothDelta;
    bool[] m_modifiedHeight, m_modifiedPaint;
    Color[] m_paintMask;
    bool m_initialized;
    int m_operations;
    Vector3 m_lastOpPoint;
    float m_lastOpRadius;
    ZNetView m_nview;
    Heightmap m_hmap;

    void Awake() { instances.Add(this); m_nview = GetComponent<ZNetView>(); }
    void OnDestroy() => instances.Remove(this);

    internal void Init(Heightmap hmap)
    {
        m_hmap = hmap;
        int n = (hmap.m_width + 1) * (hmap.m_width + 1);
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = Enumerable.Repeat(Heightmap.BaseColour, n).ToArray();
        m_initialized = true;
    }

    internal float Delta(int i) => m_levelDelta[i] + m_smoothDelta[i];
    internal Color? PaintAt(int i) => m_modifiedPaint[i] ? m_paintMask[i] : null;

    // The game's own terrain op: level to the point, raise, or reset, and paint, over its radius.
    internal void Operate(Heightmap h, Vector3 pos, TerrainOp op)
    {
        int count = h.m_width + 1;
        Vector3 o = h.transform.position;
        for (int row = 0; row < count; row++)
            for (int col = 0; col < count; col++)
            {
                Vector3 cell = new(o.x + (col - h.m_width / 2) * h.m_scale, 0f, o.z + (row - h.m_width / 2) * h.m_scale);
                // Only a round area is taken. The game's terrain op can also work over a square.
                if (new Vector2(cell.x - pos.x, cell.z - pos.z).magnitude > op.m_radius) continue;
                int i = row * count + col;
                if (op.m_reset) { m_levelDelta[i] = m_smoothDelta[i] = 0f; m_modifiedHeight[i] = m_modifiedPaint[i] = false; continue; }
                if (op.m_level) m_levelDelta[i] += pos.y - o.y - h.GetHeight(col, row);
                // No smoothing is done, so m_smoothDelta stays zero after an op here. The game's
                // op can also smooth.
                m_levelDelta[i] += op.m_raise;
                m_modifiedHeight[i] |= op.m_level || op.m_raise != 0f;
                if (op.m_paint is { } c) { m_paintMask[i] = c; m_modifiedPaint[i] = true; }
            }
        m_operations++;
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos) => instances.FirstOrDefault(c => c && c.m_hmap && c.m_hmap.Covers(pos));

    // The game writes the arrays into the component's ZDO here; they are kept in memory instead.
    void Save(bool force) { }
}

public class TerrainModifier : MonoBehaviour
{
    static readonly List<TerrainModifier> instances = new();
    public bool m_playerModifiction;
    public float m_radius = 2f;
    void Awake() => instances.Add(this);
    void OnDestroy() => instances.Remove(this);
    public static List<TerrainModifier> GetAllInstances() => instances;
    public float GetRadius() => m_radius;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    void Awake() => instance = this;
    public float GetGroundHeight(Vector3 p) => Heightmap.FindHeightmap(p) is { } h && h.GetWorldHeight(p, out float y) ? y : 0f;
}

// Grass is kept as the whole-metre points its last generation accepted.
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }
    public readonly HashSet<(int, int)> Grass = new();
    readonly List<(Vector3, float)> reset = new();
    void Awake() => instance = this;

    // As in the game, the grass is regrown on a later frame.
    public void ResetGrass(Vector3 center, float radius) => reset.Add((center, radius));

    void Update()
    {
        foreach ((Vector3 center, float radius) in reset)
        {
            Grass.RemoveWhere(g => new Vector2(g.Item1 - center.x, g.Item2 - center.z).magnitude <= radius);
            GenerateVegPatch(center, radius);
        }
        reset.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GenerateVegPatch(Vector3 center, float radius)
    {
        for (int x = Mathf.CeilToInt(center.x - radius); x <= center.x + radius; x++)
            for (int z = Mathf.CeilToInt(center.z - radius); z <= center.z + radius; z++)
                if (new Vector2(x - center.x, z - center.z).magnitude <= radius && GetGroundInfo(new Vector3(x, 0f, z), out Vector3 point))
                    Grass.Add((x, z));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool GetGroundInfo(Vector3 p, out Vector3 point)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        point = p;
        if (!h || !h.GetWorldHeight(p, out float y)) return false;
        point.y = y;
        return true;
    }
}
