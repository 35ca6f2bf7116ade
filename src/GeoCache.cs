/*
 * Builds and caches triangle meshes for parts. Get turns a part's shape, mesh, size, rounding and
 * deformation settings into a key, and builds a Geo only when that key is missing. Build makes a
 * rounded box, a rounded cylinder or scaled base triangles, then subdivides them when bend, twist
 * or taper is active. It adds triplanar UVs, deforms the positions and recomputes the normals by
 * finite differences, then takes the bounds. Callers advance Frame so that Get can stamp LastUsed,
 * and Trim later evicts stale entries through a delete callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldeTec;

/// <summary>Mesh cache keyed by deformation parameters, shared across parts.</summary>
public static class GeoCache
{
    /// <summary>
    /// Record equality compares every field, so parts share one Geo only when all parameters match.
    /// M is null for non-mesh shapes, so a leftover mesh reference cannot split entries.
    /// </summary>
    readonly record struct Key(Shape S, MeshData? M, V3 Size, float Round, float Bend, BendAxis Axis, float Twist, float Taper);
    static readonly Dictionary<Key, Geo> cache = [];

    public static int Frame;
    public const float UvScale = 0.25f; // 1 UV unit = 4 studs

    public static Geo Get(Part p)
    {
        var k = new Key(p.Shape,
            p.Shape == Shape.Mesh ? p.Mesh : null,
            p.Size, p.Round,
            p.Bend, p.BendAxis, p.Twist, p.Taper);
        // A built Geo is shared by every part with an equal key, so a change to its triangles
        // shows on all of them.
        if (!cache.TryGetValue(k, out var g)) cache[k] = g = Build(k);
        // Trim reads this stamp to find entries that have gone stale.
        g.LastUsed = Frame;
        return g;
    }

    /// <summary>Drops entries unused for 120 frames once 500 or more are cached; deleteList frees their GL lists.</summary>
    public static void Trim(Action<uint> deleteList)
    {
        // Below 500 entries nothing is evicted, however old the entries are.
        if (cache.Count < 500) return;
        // ToList snapshots the matches before any removal, because changing a Dictionary while
        // enumerating it throws. For example, at Frame 1000 the entries with LastUsed below 880
        // are dropped.
        foreach (var kv in cache.Where(kv => kv.Value.LastUsed < Frame - 120).ToList())
        {
            // Zero means no list was made, or Forget cleared it, so there is nothing to free.
            if (kv.Value.List != 0) deleteList(kv.Value.List);
            if (kv.Value.EdgeList != 0) deleteList(kv.Value.EdgeList);
            cache.Remove(kv.Key);
        }
    }

    /// <summary>Forgets every GL list: they belonged to a context that is gone.</summary>
    public static void Forget() { foreach (var g in cache.Values) g.List = g.EdgeList = 0; }

    /// <summary>
    /// Positions are scaled per axis, and normals are divided by the scale and renormalized so they
    /// stay perpendicular to the stretched surface. For example, normal (0.707, 0.707, 0) with s =
    /// (2, 1, 1) becomes (0.354, 0.707, 0), which normalizes to about (0.447, 0.894, 0).
    /// </summary>
    static V3[] Scale(V3[] t, V3 s)
    {
        var o = new V3[6];
        for (int i = 0; i < 3; i++)
        {
            o[i] = V3.Mul(t[i], s);
            o[3 + i] = new V3(t[3 + i].X / s.X, t[3 + i].Y / s.Y, t[3 + i].Z / s.Z).Normalized;
        }
        return o;
    }

    static Geo Build(Key k)
    {
        var s = k.Size;
        // Text parts are built as blocks.
        var shape = k.S == Shape.Text ? Shape.Block : k.S;
        List<V3[]> tris;
        // Half the thinnest side caps the block rounding radius, so opposite rounded edges cannot
        // cross.
        float minh = MathF.Min(s.X, MathF.Min(s.Y, s.Z)) / 2;
        if (k.Round > 0.0001f && shape == Shape.Block)
            tris = RoundedBox(s, MathF.Min(k.Round, minh));
        else if (k.Round > 0.0001f && shape == Shape.Cylinder)
            tris = RoundedCylinder(s, k.Round);
        else
        {
            // A Mesh part with no mesh data falls back to block triangles.
            IReadOnlyList<V3[]> baseTris = shape == Shape.Mesh ? k.M?.Tris ?? Meshes.Get(Shape.Block) : Meshes.Get(shape);
            tris = [.. baseTris.Select(t => Scale(t, s))];
        }

        // A taper of 100 gives a factor of 1 in Deform, so only values away from 100 count as
        // deforming.
        bool needs = MathF.Abs(k.Bend) > 0.01f || MathF.Abs(k.Twist) > 0.01f || MathF.Abs(k.Taper - 100) > 0.01f;
        float maxdim = MathF.Max(s.X, MathF.Max(s.Y, s.Z));
        // The target edge length is maxdim/36, so a 36-stud part aims for 1-stud edges. The
        // triangle count is kept near 120,000.
        if (needs) tris = Subdivide(tris, maxdim / 36, 120_000);

        // per-triangle UVs
        var out3 = new List<V3[]>(tris.Count);
        foreach (var t in tris)
        {
            var fn = V3.Cross(t[1] - t[0], t[2] - t[0]);
            // The geometric normal is flipped to agree with the summed vertex normals, so the sign
            // tests in Uv follow the outward side.
            if (V3.Dot(fn, t[3] + t[4] + t[5]) < 0) fn = -fn;
            float ax = MathF.Abs(fn.X), ay = MathF.Abs(fn.Y), az = MathF.Abs(fn.Z);
            // dominant axis 0=X 1=Y 2=Z, triplanar u,v mapping
            int axis = ax >= ay && ax >= az ? 0 : ay >= az ? 1 : 2;
            V3 Uv(V3 dc)
            {
                switch (axis)
                {
                    // The signs mirror u on opposite faces so that textures are not reversed. A
                    // zero component counts as positive.
                    case 0: return new V3(dc.Z * Math.Sign(fn.X == 0 ? 1 : fn.X), -dc.Y, 0) * UvScale;
                    case 1: return new V3(dc.X, dc.Z * Math.Sign(fn.Y == 0 ? 1 : fn.Y), 0) * UvScale;
                    default: return new V3(-dc.X * Math.Sign(fn.Z == 0 ? 1 : fn.Z), -dc.Y, 0) * UvScale;
                }
            }
            // Each entry holds 9 values: three positions, three normals and three UVs. Z of each
            // UV is 0.
            out3.Add([t[0], t[1], t[2], t[3], t[4], t[5], Uv(t[0]), Uv(t[1]), Uv(t[2])]);
        }
        // The UVs were taken from the undeformed positions, so the texture follows the surface
        // through the deformation.
        if (needs)
        {
            // normals by finite differences through the deformation; step scaled with size
            float H = 1e-3f * maxdim;
            V3 ha(V3 p) => Deform(p, s, k);
            foreach (var t in out3)
                for (int i = 0; i < 3; i++)
                {
                    var p = t[i]; var nrm = t[3 + i];
                    // Tangent a is crossed with Up, or with the X axis when the normal is nearly
                    // vertical, so the cross product never degenerates.
                    var a = V3.Cross(nrm, MathF.Abs(nrm.Y) < 0.9f ? V3.Up : V3.Axis(0)).Normalized;
                    var b = V3.Cross(nrm, a);
                    var o = ha(p);
                    // Because b = n×a, a×b equals n, so the cross of the two deformed tangent
                    // steps keeps the outward orientation.
                    var g = V3.Cross(ha(p + a * H) - o, ha(p + b * H) - o);
                    t[i] = o;
                    // A degenerate result keeps the undeformed normal.
                    t[3 + i] = g.Length > 1e-12f ? g.Normalized : nrm;
                }
        }
        // The bounds start inverted so that the first vertex sets both of them.
        var mn = new V3(float.MaxValue, float.MaxValue, float.MaxValue);
        var mx = -mn;
        foreach (var t in out3)
            for (int i = 0; i < 3; i++) { mn = V3.Min(mn, t[i]); mx = V3.Max(mx, t[i]); }
        return new Geo { Tris = out3, Min = mn, Max = mx };
    }

    /// <summary>Taper → twist → bend chain, per vertex.</summary>
    static V3 Deform(V3 p, V3 s, Key k)
    {
        // h is half the height. The taper factor runs from 1 at the bottom to Taper/100 at the
        // top: with Taper 50 it is 0.75 at mid-height and 0.5 at the top. The clamp holds points
        // outside the height at the end values.
        float h = s.Y / 2;
        if (MathF.Abs(k.Taper - 100) > 0.01f)
        {
            float f = 1 + (k.Taper / 100 - 1) * Math.Clamp((p.Y + h) / (2 * h), 0, 1);
            p.X *= f; p.Z *= f;
        }
        if (MathF.Abs(k.Twist) > 0.01f)
        {
            // The twist angle is zero at y = 0 and ±Twist/2 at the top and bottom faces. With
            // Twist 90, y = h turns by 45°.
            float th = k.Twist * MathF.PI / 180 * (p.Y / (2 * h));
            float co = MathF.Cos(th), si = MathF.Sin(th);
            p = new V3(co * p.X + si * p.Z, p.Y, -si * p.X + co * p.Z);
        }
        if (MathF.Abs(k.Bend) > 0.01f)
        {
            bool ax = k.Axis == BendAxis.X;
            float L = ax ? s.X : s.Z;
            float th = k.Bend * MathF.PI / 180;
            // The arc radius makes length L span the bend angle. For Bend 90 and L = 4, rmid =
            // 4/(π/2) ≈ 2.55. The earlier check rules out a zero angle here.
            float rmid = L / th;
            float v = ax ? p.X : p.Z;
            float ang = v / rmid, rad = rmid - p.Y;
            // At ang 0, sz = rmid - rad = p.Y, so the centre line stays where it is. Points with
            // lower Y get a larger radius.
            float sx = MathF.Sin(ang) * rad, sz = rmid - MathF.Cos(ang) * rad;
            p = ax ? new V3(sx, sz, p.Z) : new V3(p.X, sz, sx);
        }
        return p;
    }

    static List<V3[]> Subdivide(List<V3[]> tris, float step, int cap)
    {
        // Est sums n² per triangle, because splitting each edge into n parts yields n² triangles.
        // n is clamped to the range 1–40.
        float Est(float st) => tris.Sum(k =>
        {
            int n = Math.Clamp((int)MathF.Ceiling(Math.Max((k[1] - k[0]).Length,
                Math.Max((k[2] - k[1]).Length, (k[0] - k[2]).Length)) / st), 1, 40);
            return (float)n * n;
        });
        float est = Est(step);
        // Growing the step by sqrt(est/cap) scales the count by about cap/est. For example, est
        // 480,000 with cap 120,000 doubles the step. Ceiling and the clamp make this approximate.
        if (est > cap) step *= MathF.Sqrt(est / cap);
        var outTris = new List<V3[]>();
        foreach (var t in tris)
        {
            float md = Math.Max((t[1] - t[0]).Length, Math.Max((t[2] - t[1]).Length, (t[0] - t[2]).Length));
            int n = Math.Clamp((int)MathF.Ceiling(md / step), 1, 40);
            V3 P(int i, int j) => t[0] + (t[1] - t[0]) * ((float)i / n) + (t[2] - t[0]) * ((float)j / n);
            // Normals are interpolated linearly across the triangle, then renormalized.
            V3 N(int i, int j) => (t[3] + (t[4] - t[3]) * ((float)i / n) + (t[5] - t[3]) * ((float)j / n)).Normalized;
            // Triangles that need no split keep their original array.
            if (n == 1) { outTris.Add(t); continue; }
            // Row j of the barycentric grid holds n-j upright triangles and n-j-1 inverted ones,
            // which adds up to n².
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n - j; i++)
                {
                    outTris.Add([P(i, j), P(i + 1, j), P(i, j + 1), N(i, j), N(i + 1, j), N(i, j + 1)]);
                    if (i + j < n - 1)
                        outTris.Add([P(i + 1, j), P(i + 1, j + 1), P(i, j + 1), N(i + 1, j), N(i + 1, j + 1), N(i, j + 1)]);
                }
        }
        return outTris;
    }

    /// <summary>Grid coordinates along one axis, spanning each rounded edge arc.</summary>
    static List<float> RoundCoords(float h, float r)
    {
        var raw = new List<float>();
        float inner = h - r;
        // Offsets r·tan(θ) for θ from 0 to 45° put the points at evenly spaced angles once SurfPt
        // pushes them radially; the adjacent face covers the other 45°. The list runs from -h to
        // -inner, then from inner to h.
        for (int i = 6; i >= 0; i--) raw.Add(-inner - r * MathF.Tan(MathF.PI / 4 * i / 6));
        for (int i = 0; i <= 6; i++) raw.Add(inner + r * MathF.Tan(MathF.PI / 4 * i / 6));
        var u = new List<float>();
        foreach (var v in raw)
            if (u.Count == 0 || v - u[^1] > 1e-6f) u.Add(v);
        return u;
    }

    static List<V3[]> RoundedBox(V3 s, float r)
    {
        var h = s / 2;
        var innerAll = new V3(h.X - r, h.Y - r, h.Z - r);

        // snap surface points to the inner body, push radially by r (face-normal fallback inside the body)
        (V3, V3) SurfPt(V3 p, V3 faceN)
        {
            var body = new V3(Math.Clamp(p.X, -innerAll.X, innerAll.X),
                              Math.Clamp(p.Y, -innerAll.Y, innerAll.Y),
                              Math.Clamp(p.Z, -innerAll.Z, innerAll.Z));
            var d = p - body;
            float dl = d.Length;
            // Points over the flat part of a face keep their position and the face normal.
            if (dl < 1e-7f) return (p, faceN);
            var nrm = d / dl;
            return (body + nrm * r, nrm);
        }

        var tris = new List<V3[]>();
        for (int axis = 0; axis < 3; axis++)
            for (int sg = -1; sg <= 1; sg += 2)
            {
                // a and b are the two other axes, in cyclic order.
                int a = (axis + 1) % 3, b = (axis + 2) % 3;
                var la = RoundCoords(h[a], r);
                var lb = RoundCoords(h[b], r);
                var faceN = V3.Axis(axis) * sg;
                V3 Pt(int i, int j) { var v = new V3(); v[axis] = sg * h[axis]; v[a] = la[i]; v[b] = lb[j]; return v; }
                for (int i = 0; i + 1 < la.Count; i++)
                    for (int j = 0; j + 1 < lb.Count; j++)
                    {
                        var p00 = SurfPt(Pt(i, j), faceN);
                        var p10 = SurfPt(Pt(i + 1, j), faceN);
                        var p11 = SurfPt(Pt(i + 1, j + 1), faceN);
                        var p01 = SurfPt(Pt(i, j + 1), faceN);
                        // Winding is tested against the face normal because the cyclic axis order
                        // gives opposite orientation on some faces.
                        if (V3.Dot(V3.Cross(p10.Item1 - p00.Item1, p11.Item1 - p00.Item1), faceN) >= 0)
                        {
                            tris.Add([p00.Item1, p10.Item1, p11.Item1, p00.Item2, p10.Item2, p11.Item2]);
                            tris.Add([p00.Item1, p11.Item1, p01.Item1, p00.Item2, p11.Item2, p01.Item2]);
                        }
                        else // mirrored grid flips winding: emit the reversed order
                        {
                            tris.Add([p00.Item1, p11.Item1, p10.Item1, p00.Item2, p11.Item2, p10.Item2]);
                            tris.Add([p00.Item1, p01.Item1, p11.Item1, p00.Item2, p01.Item2, p11.Item2]);
                        }
                    }
            }
        return tris;
    }

    /// <summary>
    /// Maps a profile point (radial distance, y, radial normal, y normal) at angle th onto an
    /// ellipse. The position is scaled by rx/Rm and rz/Rm, and the normal inversely.
    /// </summary>
    static (V3, V3) D((float, float, float, float) q, float th, float rx, float rz, float Rm) =>
        (new V3(q.Item1 / Rm * rx * MathF.Cos(th), q.Item2, q.Item1 / Rm * rz * MathF.Sin(th)),
         new V3(q.Item3 * MathF.Cos(th) * Rm / rx, q.Item4, q.Item3 * MathF.Sin(th) * Rm / rz).Normalized);

    static List<V3[]> RoundedCylinder(V3 s, float r)
    {
        // The profile is built with the mean radius Rm, and D stretches it to the elliptical
        // section.
        float rx = s.X / 2, rz = s.Z / 2, Rm = (rx + rz) / 2;
        float h = s.Y / 2;
        // r stays just below both the mean radius and the half height, so the arcs stay within the
        // part's extents.
        r = Math.Min(r, Math.Min(Rm, h) * 0.999f);
        var prof = new List<(float rm, float y, float dr, float dy)>();
        // The profile runs from the bottom centre, through the bottom arc (-90° to 0) and the top
        // arc (0 to 90°), to the top centre: 20 points in all.
        prof.Add((0, -h, 0, -1));
        for (int k = 0; k <= 8; k++)
        {
            float ph = -MathF.PI / 2 + MathF.PI / 2 * k / 8;
            prof.Add((Rm - r + r * MathF.Cos(ph), -h + r + r * MathF.Sin(ph), MathF.Cos(ph), MathF.Sin(ph)));
        }
        for (int k = 0; k <= 8; k++)
        {
            float ph = MathF.PI / 2 * k / 8;
            prof.Add((Rm - r + r * MathF.Cos(ph), h - r + r * MathF.Sin(ph), MathF.Cos(ph), MathF.Sin(ph)));
        }
        prof.Add((0, h, 0, 1));
        var tris = new List<V3[]>();
        int seg = 48;
        for (int j = 0; j + 1 < prof.Count; j++)
        {
            var q0 = prof[j]; var q1 = prof[j + 1];
            // Coincident profile points would give zero-length bands, so they are skipped.
            if (Math.Abs(q0.rm - q1.rm) < 1e-7f && Math.Abs(q0.y - q1.y) < 1e-7f) continue;
            for (int si = 0; si < seg; si++)
            {
                float t0 = MathF.PI * 2 * si / seg, t1 = MathF.PI * 2 * (si + 1) / seg;
                var (p00, n00) = D(q0, t0, rx, rz, Rm); var (p10, n10) = D(q1, t0, rx, rz, Rm);
                var (p11, n11) = D(q1, t1, rx, rz, Rm); var (p01, n01) = D(q0, t1, rx, rz, Rm);
                var face = n10 + n11 + n00 + n01; // quad-average face normal for orientation
                foreach (var tri in new[] { new[] { p00, p10, p11, n00, n10, n11 },
                                             new[] { p00, p11, p01, n00, n11, n01 } })
                {
                    var fn = V3.Cross(tri[1] - tri[0], tri[2] - tri[0]);
                    // Triangles at the axis collapse to zero area, because rm = 0 maps every angle
                    // to one point, so they are dropped.
                    if (fn.Length < 1e-12f) continue;
                    // Normals are swapped together with positions so that each stays paired with
                    // its vertex.
                    if (V3.Dot(fn, face) < 0) { (tri[1], tri[2]) = (tri[2], tri[1]); (tri[4], tri[5]) = (tri[5], tri[4]); }
                    tris.Add(tri);
                }
            }
        }
        return tris;
    }
}

/// <summary>A part's final triangles (pos×3, normal×3, uv×3) with bounds and their GL lists.</summary>
public class Geo
{
    /// <summary>
    /// Build fills each entry with 9 values: positions, normals, then UVs.
    /// </summary>
    public List<V3[]> Tris = null!;
    public V3 Min, Max;
    public int LastUsed;
    /// <summary>
    /// Zero means no GL list exists yet for this geometry.
    /// </summary>
    public uint List, EdgeList;
}
