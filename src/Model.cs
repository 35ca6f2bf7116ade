/*
 * Defines a scene part: shape, size, position, a row-major rotation R, appearance and text
 * settings. MeshData lazily derives feature edges from its triangles. Each part's geometry comes
 * from GeoCache. ModelMatrix turns R and Pos into an OpenGL matrix, and Raycast intersects a world
 * ray first with the local bounding box, then with each triangle.
 */
using System.Drawing;

namespace TeldeTec;

public class MeshData
{
    /// <summary>Triangles in scaled local space (Size = 1).</summary>
    public List<V3[]> Tris = null!;
    private List<V3>? edges;
    /// <summary>
    /// Computed on first read and then cached; later changes to Tris leave it stale.
    /// </summary>
    public List<V3> Edges => edges ??= Meshes.FeatureEdges(Tris);
    public uint GlList, GlEdges;
}

public class Part
{
    public Shape Shape;
    public V3 Size = new(2f, 2f, 2f);
    public V3 Pos;
    public float[] R = M3.Identity();
    public Color Color = Color.FromArgb(163, 162, 165);
    public Material Material;
    public float Transparency;
    public bool Locked;
    public string Name = "Part";
    public MeshData? Mesh;
    public float Round, Bend, Twist;
    public float Taper = 100f;
    public BendAxis BendAxis;

    // Text
    public string Text = "Hello!";
    public string Font = "Segoe UI";
    public Color TextColor = Color.FromArgb(28, 30, 36);
    public bool Bold = true, Italic;
    public float TextSize = 70f;

    /// <summary>
    /// Shallow copy: value fields are copied and Mesh stays shared, while R gets its own array so
    /// rotating the copy leaves this part unchanged.
    /// </summary>
    public Part Clone()
    {
        var p = (Part)MemberwiseClone();          // keeps Mesh reference
        return Fix(p);
    }

    private Part Fix(Part c) { c.R = (float[])R.Clone(); return c; }

    /// <summary>
    /// E.g. Transparency 0.3 under a material cap of 1 gives 0.7; a lower cap wins.
    /// </summary>
    public float Alpha => MathF.Min(Materials.Info[Material].MaxAlpha, 1f - Transparency);

    public Geo Geo => GeoCache.Get(this);
    public List<V3[]> Tris => Geo.Tris;

    /// <summary>Column-major affine model matrix for OpenGL (scale is in mesh, not here).</summary>
    public float[] ModelMatrix()
    {
        var m = new float[16];
        for (int c = 0; c < 3; c++)
        {
            // Transposes row-major R into columns 0-2, and Pos fills m[12..14]; e.g. Pos (1,2,3)
            // puts 1, 2, 3 there.
            for (int r = 0; r < 3; r++) m[c * 4 + r] = R[r * 3 + c];
            m[12 + c] = Pos[c];
        }
        m[15] = 1;
        return m;
    }

    /// <summary>Half extent of the rotated box along a world axis (for snapping/collision).</summary>
    public float HalfExtentWorld(int axis)
    {
        float e = 0;
        // Sums |R[axis,i]|·Size_i/2. A part of Size (2,4,6) turned 90° about Z has row 1 =
        // (1,0,0), so axis 1 gives 1.
        for (int i = 0; i < 3; i++) e += MathF.Abs(R[axis * 3 + i]) * Size[i] * 0.5f;
        return e;
    }

    /// <summary>Ray cast against the part's OBB. Returns hit distance and world-space normal.</summary>
    public bool Raycast(V3 o, V3 d, out float t, out V3 normal)
    {
        t = 0; normal = V3.Up;
        var geo = Geo;
        // Transform ray into local space.
        var lo = M3.ApplyT(R, o - Pos);
        var ld = M3.ApplyT(R, d);

        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float o_i = lo[i], d_i = ld[i];
            // Slab test against padded bounds; the 1e-3 margin keeps rays running along a face
            // from slipping past.
            float min = geo.Min[i] - 1e-3f, max = geo.Max[i] + 1e-3f;
            // A ray parallel to a slab misses unless its origin lies within that slab.
            if (MathF.Abs(d_i) < 1e-12f) { if (o_i < min || o_i > max) return false; continue; }
            float t1 = (min - o_i) / d_i, t2 = (max - o_i) / d_i;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tmin = Math.Max(tmin, t1);
            tmax = Math.Min(tmax, t2);
            if (tmin > tmax) return false;
        }
        // The whole box lies behind the ray origin.
        if (tmax < 0) return false;

        // Resolve exact triangle hit + normal in local space.
        float tBest = float.MaxValue; var nBest = V3.Zero;
        foreach (var tri in geo.Tris)
        {
            // Möller–Trumbore test, where u and v are barycentric coordinates.
            var v0 = tri[0]; var e1 = tri[1] - v0; var e2 = tri[2] - v0;
            var p = V3.Cross(ld, e2);
            float det = V3.Dot(e1, p);
            if (MathF.Abs(det) < 1e-14f) continue;
            float inv = 1 / det;
            var s = lo - v0;
            float u = V3.Dot(s, p) * inv; if (u < 0 || u > 1) continue;
            var q = V3.Cross(s, e1);
            float v = V3.Dot(ld, q) * inv; if (v < 0 || u + v > 1) continue;
            // Hits at or behind the origin are skipped, and only the nearest hit is kept.
            float tt = V3.Dot(e2, q) * inv; if (tt <= 1e-6f || tt >= tBest) continue;
            tBest = tt; nBest = V3.Cross(e1, e2);
        }
        if (tBest == float.MaxValue) return false;
        t = tBest;
        normal = M3.Apply(R, nBest).Normalized;
        // Flips the normal so it faces the ray, whatever the triangle's winding.
        if (V3.Dot(normal, d) > 0) normal = -normal;
        return true;
    }
}

public enum Shape { Block, Sphere, Cylinder, Wedge, Cone, Pyramid, CornerWedge, Hexagon, Dome, Torus, Tube, Stairs, Text, Mesh }
public enum BendAxis { X, Z }
