/*
 * Replaces a terrain tile's water surface with a mesh built from a FloodPage's 65×65 grid of
 * samples, keeping only triangles that touch pond samples. Find pairs a heightmap with the water
 * volume that refers to that same heightmap. On its first call, Show swaps in the generated mesh,
 * turns off the surface's box colliders and adds a mesh collider. Later calls only rebuild the
 * mesh data. Update rebuilds the collider at most once every 1.5 seconds. Restore puts back the
 * original mesh and colliders, and Dispose also destroys the generated mesh. The static buffers
 * are shared by every instance and are cleared at the start of each build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DryPits;

internal sealed class WaterSurfaceView
{
    /// <summary>
    /// Count is S×S = 65×65 = 4225. The triangle buffer's capacity is 64×64 cells × 2 triangles × 3
    /// indices = 24576.
    /// </summary>
    private const int S = 65;
    private const int Count = 4225;
    private static readonly List<Vector3> vertices = new List<Vector3>(4225);
    private static readonly List<Vector3> normals = new List<Vector3>(4225);
    private static readonly List<Vector4> tangents = new List<Vector4>(4225);
    private static readonly List<Vector2> uvs = new List<Vector2>(4225);
    private static readonly List<int> triangles = new List<int>(24576);
    private static readonly int[] kinds = new int[Count];
    private static readonly float[] levels = new float[Count];

    private readonly Transform surface;
    private readonly MeshFilter filter;
    /// <summary>
    /// Kept so Restore can put it back on the filter.
    /// </summary>
    private readonly Mesh original;
    private readonly BoxCollider[] boxes;
    /// <summary>
    /// The enabled state of each box collider when the surface is first shown, which Restore puts
    /// back.
    /// </summary>
    private readonly bool[] boxEnabled;
    private Mesh mesh;
    private MeshCollider collider;
    private bool shown;
    /// <summary>
    /// Together with nextCook, this defers collider rebuilds so repeated calls to Show cause at
    /// most one rebuild per 1.5 seconds.
    /// </summary>
    private bool cookPending;
    private float nextCook;

    internal bool Shown => shown;
    internal int TriangleCount { get; private set; }

    private WaterSurfaceView(Transform surface, MeshFilter filter)
    {
        this.surface = surface;
        this.filter = filter;
        original = filter.sharedMesh;
        boxes = surface.GetComponents<BoxCollider>();
        boxEnabled = new bool[boxes.Length];
    }

    internal static WaterSurfaceView Find(Heightmap hm)
    {
        Transform island = hm.transform.parent;
        if (island == null)
            return null;
        WaterVolume volume = island.GetComponentInChildren<WaterVolume>(true);
        // Null unless the volume's heightmap is exactly this heightmap.
        if (volume == null || volume.m_waterSurface == null || volume.m_heightmap != hm)
            return null;
        MeshFilter filter = volume.m_waterSurface.GetComponent<MeshFilter>();
        return filter == null ? null : new WaterSurfaceView(volume.m_waterSurface.transform, filter);
    }

    internal void Show(FloodPage p, float now)
    {
        if (surface == null)
            return;
        Build(p);
        if (mesh == null)
        {
            mesh = new Mesh { name = "DryPits water" };
            mesh.MarkDynamic();
        }
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTangents(tangents);
        mesh.SetUVs(0, uvs);
        // Bounds are not computed from the vertices. A fixed box around the local origin is set on
        // the next line instead.
        mesh.SetTriangles(triangles, 0, false);
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(2.2f, 44f, 2.2f));
        TriangleCount = triangles.Count / 3;
        // Only the first call swaps the mesh, saves and disables the box colliders, and adds the
        // mesh collider. Later calls reuse all of these.
        if (!shown)
        {
            shown = true;
            filter.sharedMesh = mesh;
            for (int i = 0; i < boxes.Length; i++)
            {
                boxEnabled[i] = boxes[i].enabled;
                boxes[i].enabled = false;
            }
            collider = surface.gameObject.AddComponent<MeshCollider>();
            collider.convex = false;
            // With every bit set, the collider excludes all layers from contact.
            collider.excludeLayers = -1;
            // Zero lets the Update call at the end of Show build the collider right away the first
            // time.
            nextCook = 0f;
        }
        cookPending = true;
        Update(now);
    }

    internal void Update(float now)
    {
        if (!shown || !cookPending || now < nextCook || collider == null)
            return;
        cookPending = false;
        nextCook = now + 1.5f;
        // Clearing the mesh first makes the assignment below rebuild the collider from the changed
        // data, even though it is the same Mesh object.
        collider.sharedMesh = null;
        // With an empty mesh, the collider is left disabled and has no mesh.
        collider.enabled = TriangleCount > 0;
        if (TriangleCount > 0)
            collider.sharedMesh = mesh;
    }

    internal void Restore()
    {
        // Calling this again, or before any Show, does nothing.
        if (!shown)
            return;
        shown = false;
        cookPending = false;
        if (filter != null)
            filter.sharedMesh = original;
        for (int i = 0; i < boxes.Length; i++)
            if (boxes[i] != null)
                boxes[i].enabled = boxEnabled[i];
        if (collider != null)
            Object.Destroy(collider);
        collider = null;
    }

    internal void Dispose()
    {
        Restore();
        if (mesh != null)
            Object.Destroy(mesh);
        mesh = null;
    }

    private void Build(FloodPage p)
    {
        vertices.Clear();
        normals.Clear();
        tangents.Clear();
        uvs.Clear();
        triangles.Clear();
        // Every sample is classified first, because each triangle reads the kind and level of
        // three samples.
        for (int i = 0; i < Count; i++)
            kinds[i] = FloodGrid.Classify(p, i, out levels[i]);
        Matrix4x4 toLocal = surface.worldToLocalMatrix;
        float sea = ZoneSystem.instance.m_waterLevel;
        for (int lz = 0; lz < S - 1; lz++)
        {
            for (int lx = 0; lx < S - 1; lx++)
            {
                // These are the corners of one cell. For lx=0 and lz=0, a=0, b=1, c=65 and d=66.
                // The cell is split into triangles (a,c,b) and (b,c,d).
                int a = lz * S + lx;
                int b = a + 1;
                int c = a + S;
                int d = c + 1;
                Triangle(p, toLocal, sea, a, c, b);
                Triangle(p, toLocal, sea, b, c, d);
            }
        }
    }

    private void Triangle(FloodPage p, Matrix4x4 toLocal, float sea, int a, int b, int c)
    {
        int ka = kinds[a];
        int kb = kinds[b];
        int kc = kinds[c];
        if (ka != KindPond && kb != KindPond && kc != KindPond)
            return;
        // top is the highest level among the pond corners. Corners that are not ponds are raised
        // to it, so the triangle's edge reaches the pond surface.
        float top = float.MinValue;
        if (ka == KindPond) top = Mathf.Max(top, levels[a]);
        if (kb == KindPond) top = Mathf.Max(top, levels[b]);
        if (kc == KindPond) top = Mathf.Max(top, levels[c]);
        // The triangle is dropped if a deep corner's ground is more than 0.25 below top. For
        // example, with top 1.0 and ground 0.7, 0.7 < 0.75, so the triangle is skipped.
        if (Deep(p, a, ka, top) || Deep(p, b, kb, top) || Deep(p, c, kc, top))
            return;
        Vertex(p, toLocal, sea, a, ka == KindPond ? levels[a] : top);
        Vertex(p, toLocal, sea, b, kb == KindPond ? levels[b] : top);
        Vertex(p, toLocal, sea, c, kc == KindPond ? levels[c] : top);
    }

    private static bool Deep(FloodPage p, int i, int kind, float top)
    {
        return kind == KindDeep && p.Ground[i] < top - 0.25f;
    }

    private static void Vertex(FloodPage p, Matrix4x4 toLocal, float sea, int i, float level)
    {
        // Samples are one world unit apart. For example, i=66 lies at OriginX+1 and OriginZ+1. The
        // height is the level added to sea level, and the point is then converted into the
        // surface's local space.
        Vector3 v = toLocal.MultiplyPoint3x4(new Vector3(p.OriginX + i % S, sea + level, p.OriginZ + i / S));
        // Vertices are not shared, so each triangle adds three new vertices whose indices are in
        // order.
        triangles.Add(vertices.Count);
        vertices.Add(v);
        normals.Add(Vector3.up);
        tangents.Add(new Vector4(1f, 0f, 0f, -1f));
        // Maps local x and z from the range -1 to 1 onto texture coordinates from 0 to 1.
        uvs.Add(new Vector2((v.x + 1f) * 0.5f, (v.z + 1f) * 0.5f));
    }

    /// <summary>
    /// These codes are compared with the results of FloodGrid.Classify.
    /// </summary>
    private const int KindPond = 1;
    private const int KindDeep = 2;
}
