/*
 * Builds triangle meshes for each Shape on demand, memoizes them, and derives wireframe crease
 * edges from those meshes. Each triangle is one array: three positions at indices 0..2, their
 * normals at 3..5, and optionally texture coordinates at 6..8, which Compile reads. Get builds and
 * caches a mesh. GetEdges goes through Get and then FeatureEdges, keeping a separate cache.
 * Compile and CompileLines turn either result into a GL display list. Both caches are static and
 * hand out the stored list itself, so a caller that edits a returned list changes what every later
 * caller receives.
 */
using System;
using System.Collections.Generic;

namespace TeldeTec
{
    /// <summary>
    /// Procedural mesh generator. Every primitive is built as unit triangles spanning
    /// -0.5..0.5 on each axis (so Size maps directly onto bounding-box dimensions),
    /// with per-vertex normals derived from the winding so each face can be forced
    /// outward.
    /// </summary>
    static class Meshes
    {
        /// <summary>
        /// Half-extent used for every coordinate in Build, so each primitive fits inside a box that
        /// is 1 unit wide on each axis.
        /// </summary>
        const float H = 0.5f;
        static V3 P(float x, float y, float z) => new V3(x, y, z);

        /// <summary>
        /// Block, Text and Mesh build identical geometry but are still cached under separate keys.
        /// </summary>
        static readonly Dictionary<Shape, List<V3[]>> cache = new Dictionary<Shape, List<V3[]>>();
        /// <summary>
        /// On a miss, the assignment expression stores Build's result and returns it, so later
        /// calls return the same list instance.
        /// </summary>
        public static List<V3[]> Get(Shape s) => cache.TryGetValue(s, out var m) ? m : cache[s] = Build(s);

        static readonly Dictionary<Shape, List<V3>> edgeCache = new Dictionary<Shape, List<V3>>();
        /// <summary>
        /// Because this goes through Get, requesting edges first also fills the mesh cache.
        /// </summary>
        public static List<V3> GetEdges(Shape s) => edgeCache.TryGetValue(s, out var e) ? e : edgeCache[s] = FeatureEdges(Get(s));

        /// <summary>
        /// Any shape not listed here defaults to 2×2×2.
        /// </summary>
        public static V3 DefaultSize(Shape s) => s switch
        {
            Shape.Torus => new V3(4, 1.5f, 4),
            Shape.Stairs => new V3(4, 4, 4),
            Shape.Text => new V3(6, 2, 0.4f),
            _ => new V3(2, 2, 2),
        };

        // ---- triangle builders ----
        static void Tri(List<V3[]> m, V3 inner, V3 a, V3 b, V3 c)
        {
            var n = V3.Cross(b - a, c - a).Normalized;
            // Tests the normal against the vector from the interior point to the centroid. For the
            // unit box's bottom face, the centroid is (0,-0.5,0); a +Y cross product gives a
            // negative dot and is flipped to -Y. Only the normal is flipped, never the vertex
            // order, so the winding stays as passed in.
            if (V3.Dot(n, (a + b + c) / 3 - inner) < 0) n = -n;
            m.Add(new[] { a, b, c, n, n, n });
        }

        static void Quad(List<V3[]> m, V3 inner, V3 a, V3 b, V3 c, V3 d)
        {
            // Splits along the a–c diagonal, so a, b, c and d must go around the quad's perimeter
            // in order, or the two triangles overlap.
            Tri(m, inner, a, b, c);
            Tri(m, inner, a, c, d);
        }

        static void QuadN(List<V3[]> m, V3 a, V3 b, V3 c, V3 d, V3 n)
        {
            // The normal is used exactly as given, with no orientation check against an interior
            // point.
            m.Add(new[] { a, b, c, n, n, n });
            m.Add(new[] { a, c, d, n, n, n });
        }

        static void Box(List<V3[]> m, V3 mn, V3 mx)
        {
            // Bits 0, 1 and 2 of i pick max X, Y and Z respectively, so V(3) = (mx.X, mx.Y, mn.Z).
            V3 V(int i) => new V3((i & 1) != 0 ? mx.X : mn.X, (i & 2) != 0 ? mx.Y : mn.Y, (i & 4) != 0 ? mx.Z : mn.Z);
            var inner = (mn + mx) / 2;
            // Each face lists its four corners in perimeter order for Quad. The order is: min Z,
            // max Z, min X, max X, min Y, max Y.
            Quad(m, inner, V(0), V(1), V(3), V(2));
            Quad(m, inner, V(4), V(5), V(7), V(6));
            Quad(m, inner, V(0), V(2), V(6), V(4));
            Quad(m, inner, V(1), V(3), V(7), V(5));
            Quad(m, inner, V(0), V(1), V(5), V(4));
            Quad(m, inner, V(2), V(3), V(7), V(6));
        }

        /// <summary>
        /// Builds an n-sided prism around the Y axis with radius H, rotated by angleOffset. Both
        /// caps are fanned from their centre points.
        /// </summary>
        static void Prism(List<V3[]> m, int n, bool smooth, float angleOffset)
        {
            var inner = new V3(0, 0, 0);
            for (int i = 0; i < n; i++)
            {
                float a0 = (float)(i * 2 * Math.PI / n) + angleOffset;
                float a1 = (float)((i + 1) * 2 * Math.PI / n) + angleOffset;
                var t0 = P(H * MathF.Cos(a0), -H, H * MathF.Sin(a0));
                var t1 = P(H * MathF.Cos(a1), -H, H * MathF.Sin(a1));
                // Raising by one full unit moves the ring from y = -H to y = +H.
                var b0 = t0 + P(0, 1, 0);
                var b1 = t1 + P(0, 1, 0);
                Tri(m, inner, P(0, -H, 0), t0, t1);
                Tri(m, inner, P(0, H, 0), b0, b1);
                if (smooth)
                {
                    // Smooth sides use the horizontal radial direction at each vertex as its
                    // normal, so shading blends around the circumference instead of showing
                    // facets.
                    var o0 = P(MathF.Cos(a0), 0, MathF.Sin(a0));
                    var o1 = P(MathF.Cos(a1), 0, MathF.Sin(a1));
                    m.Add(new[] { t0, b0, b1, o0, o0, o1 });
                    m.Add(new[] { t0, b1, t1, o0, o1, o1 });
                }
                else
                {
                    // Flat sides get a single outward normal per face from Tri.
                    Quad(m, inner, t0, b0, b1, t1);
                }
            }
        }

        public static List<V3[]> Build(Shape s)
        {
            var m = new List<V3[]>();
            var inner = new V3(0, 0, 0);
            switch (s)
            {
                case Shape.Block:
                case Shape.Text:
                case Shape.Mesh:
                    Box(m, P(-H, -H, -H), P(H, H, H));
                    break;

                case Shape.Wedge:
                {
                    // The origin lies exactly on the slope plane y = z, which would make Tri's dot
                    // product zero, so a point strictly inside the solid is used instead.
                    var inn = new V3(0, -0.25f, 0.2f); // star-convex: compact base + cheap sloped top
                    Quad(m, inn, P(-H, -H, -H), P(H, -H, -H), P(H, -H, H), P(-H, -H, H));   // bottom
                    Quad(m, inn, P(-H, -H, H), P(H, -H, H), P(H, H, H), P(-H, H, H));       // back
                    Quad(m, inn, P(-H, -H, -H), P(H, -H, -H), P(H, H, H), P(-H, H, H));     // slope
                    Tri(m, inn, P(-H, -H, -H), P(-H, -H, H), P(-H, H, H));
                    Tri(m, inn, P(H, -H, -H), P(H, -H, H), P(H, H, H));
                    break;
                }

                case Shape.CornerWedge:
                {
                    // The origin lies on both the y = z and y = x sloped faces, so it cannot serve
                    // as the interior reference.
                    var inn = new V3(0.15f, -0.3f, 0.15f); // near the ramp's own volume centroid
                    var a = P(-H, -H, -H); var b = P(H, -H, -H); var c = P(H, -H, H); var d = P(-H, -H, H);
                    var e = P(H, H, H); // only the +X/+Z corner is raised
                    Quad(m, inn, a, b, c, d);     // bottom
                    Tri(m, inn, b, c, e);         // triangular end (X = H)
                    Tri(m, inn, c, d, e);
                    Tri(m, inn, a, b, e);
                    Tri(m, inn, d, a, e);
                    break;
                }

                case Shape.Sphere:
                {
                    // i walks the polar angle down from +Y and j walks the azimuth. The
                    // unit-sphere point is scaled by H for the position and reused unscaled as the
                    // normal. At j = slices the point repeats j = 0. Triangles at the poles
                    // collapse to zero area, and FeatureEdges skips them.
                    const int slices = 32, stacks = 20;
                    V3 pt(int i, int j)
                    {
                        float th = MathF.PI * i / stacks, ph = 2 * MathF.PI * j / slices;
                        return new V3(MathF.Sin(th) * MathF.Cos(ph), MathF.Cos(th), MathF.Sin(th) * MathF.Sin(ph));
                    }
                    for (int i = 0; i < stacks; i++)
                    for (int j = 0; j < slices; j++)
                    {
                        var a = pt(i, j); var b = pt(i, j + 1); var c = pt(i + 1, j); var d = pt(i + 1, j + 1);
                        m.Add(new[] { a * H, c * H, d * H, a, c, d });
                        m.Add(new[] { a * H, d * H, b * H, a, d, b });
                    }
                    break;
                }
                case Shape.Dome:
                {
                    const int sl = 32, st = 12;
                    // The surface is half an ellipsoid, with radius H horizontally and height 1.
                    // It runs from y = +0.5 at the crown down to y = -0.5 at the rim.
                    V3 pt(int i, int j, float scale)
                    {
                        float th = MathF.PI * 0.5f * i / st, ph = 2 * MathF.PI * j / sl;
                        return P(scale * MathF.Sin(th) * MathF.Cos(ph), -H + MathF.Cos(th), scale * MathF.Sin(th) * MathF.Sin(ph));
                    }
                    V3 nrm(int i, int j)
                    {
                        float th = MathF.PI * 0.5f * i / st, ph = 2 * MathF.PI * j / sl;
                        // These are ellipsoid gradient normals (x/0.25, y/1, z/0.25), not the
                        // positions themselves, so lighting matches the stretched shape.
                        return P(2 * MathF.Sin(th) * MathF.Cos(ph), MathF.Cos(th), 2 * MathF.Sin(th) * MathF.Sin(ph)).Normalized;
                    }
                    for (int i = 0; i < st; i++)
                    for (int j = 0; j < sl; j++)
                    {
                        var p00 = pt(i, j, H); var p10 = pt(i + 1, j, H); var p11 = pt(i + 1, j + 1, H); var p01 = pt(i, j + 1, H);
                        m.Add(new[] { p00, p10, p11, nrm(i, j), nrm(i + 1, j), nrm(i + 1, j + 1) });
                        m.Add(new[] { p00, p11, p01, nrm(i, j), nrm(i + 1, j + 1), nrm(i, j + 1) });
                    }
                    // Closes the open rim at i = st with a flat base fan at y = -H.
                    for (int j = 0; j < sl; j++)
                        Tri(m, inner, P(0, -H, 0), pt(st, j, H), pt(st, j + 1, H));
                    break;
                }

                case Shape.Cylinder:
                    Prism(m, 40, true, 0);
                    break;
                case Shape.Hexagon:
                    // An offset of π/6 puts vertices at 30°, 90° and so on, so one flat side is
                    // centred on 0° and faces +X.
                    Prism(m, 6, false, (float)(Math.PI / 6));
                    break;

                case Shape.Cone:
                {
                    int n = 40; var top = P(0, H, 0);
                    for (int i = 0; i < n; i++)
                    {
                        float a0 = (float)(i * 2 * Math.PI / n), a1 = (float)((i + 1) * 2 * Math.PI / n), am = (a0 + a1) / 2;
                        var t0 = P(H * MathF.Cos(a0), -H, H * MathF.Sin(a0));
                        var t1 = P(H * MathF.Cos(a1), -H, H * MathF.Sin(a1));
                        Tri(m, inner, P(0, -H, 0), t0, t1);
                        // For radius 0.5 over height 1, the slope normal is proportional to (cos
                        // a, 0.5, sin a).
                        var n0 = P(MathF.Cos(a0), H, MathF.Sin(a0)).Normalized;
                        var n1 = P(MathF.Cos(a1), H, MathF.Sin(a1)).Normalized;
                        // The apex takes the normal at each side's mid-angle, because no single
                        // normal is correct at the tip.
                        m.Add(new[] { top, t0, t1, P(MathF.Cos(am), H, MathF.Sin(am)).Normalized, n0, n1 });
                    }
                    break;
                }

                case Shape.Pyramid:
                {
                    var apex = P(0, H, 0);
                    var a = P(-H, -H, -H); var b = P(H, -H, -H); var c = P(H, -H, H); var d = P(-H, -H, H);
                    Quad(m, inner, a, b, c, d);
                    Tri(m, inner, a, b, apex);
                    Tri(m, inner, b, c, apex);
                    Tri(m, inner, c, d, apex);
                    Tri(m, inner, d, a, apex);
                    break;
                }

                case Shape.Torus:
                {
                    // R + r = 0.5 fills the X/Z span exactly. The vertical radius is H instead of
                    // r, so the tube's cross-section is stretched to reach y = ±0.5.
                    int nu = 48, nv = 36; float R = 0.3125f, r = 0.1875f;
                    V3 pt(int i, int j)
                    {
                        float u = 2 * MathF.PI * i / nu, v = 2 * MathF.PI * j / nv;
                        float c = R + r * MathF.Cos(v);
                        return P(c * MathF.Cos(u), H * MathF.Sin(v), c * MathF.Sin(u));
                    }
                    V3 nrm(int i, int j)
                    {
                        float u = 2 * MathF.PI * i / nu, v = 2 * MathF.PI * j / nv;
                        // This is the normal of that stretched elliptic cross-section,
                        // proportional to (H cos v, r sin v) in radial and vertical terms.
                        return P(H * MathF.Cos(v) * MathF.Cos(u), r * MathF.Sin(v), H * MathF.Cos(v) * MathF.Sin(u)).Normalized;
                    }
                    for (int i = 0; i < nu; i++)
                    for (int j = 0; j < nv; j++)
                    {
                        var a = pt(i, j); var b = pt(i + 1, j); var c = pt(i + 1, j + 1); var d = pt(i, j + 1);
                        m.Add(new[] { a, b, c, nrm(i, j), nrm(i + 1, j), nrm(i + 1, j + 1) });
                        m.Add(new[] { a, c, d, nrm(i, j), nrm(i + 1, j + 1), nrm(i, j + 1) });
                    }
                    break;
                }

                case Shape.Tube:
                {
                    // The outer radius is 0.5 and the inner radius 0.3. The walls run the full
                    // height from -ro to +ro.
                    int n = 40; float ro = H, ri = H * 0.6f;
                    for (int i = 0; i < n; i++)
                    {
                        float a0 = (float)(i * 2 * Math.PI / n), a1 = (float)((i + 1) * 2 * Math.PI / n);
                        var d0 = P(MathF.Cos(a0), 0, MathF.Sin(a0)); var d1 = P(MathF.Cos(a1), 0, MathF.Sin(a1));
                        var op0 = d0 * ro + P(0, -ro, 0); var op1 = d1 * ro + P(0, -ro, 0);
                        var ot0 = d0 * ro + P(0, ro, 0); var ot1 = d1 * ro + P(0, ro, 0);
                        var ip0 = d0 * ri + P(0, -ro, 0); var ip1 = d1 * ri + P(0, -ro, 0);
                        var it0 = d0 * ri + P(0, ro, 0); var it1 = d1 * ri + P(0, ro, 0);
                        // outer wall
                        m.Add(new[] { op0, ot0, ot1, d0, d0, d1 });
                        m.Add(new[] { op0, ot1, op1, d0, d1, d1 });
                        // inner wall (flipped)
                        m.Add(new[] { ip0, it1, it0, -d0, -d1, -d0 });
                        m.Add(new[] { ip0, ip1, it1, -d0, -d1, -d1 });
                        // top and bottom rings
                        QuadN(m, ot0, it0, it1, ot1, V3.Up);
                        QuadN(m, op0, op1, ip1, ip0, -V3.Up);
                    }
                    break;
                }

                case Shape.Stairs:
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Each step is 0.25 tall and starts 0.25 further back in Z. Each step
                        // still extends to z = +H, so lower steps sit fully under the higher ones,
                        // and their touching faces stay in the mesh as coincident pairs.
                        float y1 = -H + i * 0.25f, y2 = -H + (i + 1) * 0.25f;
                        Box(m, P(-H, y1, -H + i * 0.25f), P(H, y2, H));
                    }
                    break;
                }
            }
            // A Shape with no case above yields an empty list, which Get still caches.
            return m;
        }

        /// <summary>
        /// Crease detection: keep an edge where it bounds only one face, or where two
        /// faces sharing it meet at a genuine angle (dot &lt; 0.82, roughly ~35°+ apart).
        /// Smooth curves (dot near 1) are dropped, leaving just boundary edges, sharp
        /// edges and visible polygon seams on the wireframe.
        /// </summary>
        public static List<V3> FeatureEdges(List<V3[]> tris)
        {
            // Keys are the two quantized endpoints, in canonical order. Each value keeps the
            // original endpoints and one face normal per triangle that uses the edge.
            var map = new Dictionary<(long, long, long, long, long, long), (V3 p, V3 q, List<V3> nrms)>();
            // Rounding to 1/20000 of a unit merges vertices that differ only by float error, such
            // as the sphere's j = slices seam repeating j = 0.
            const int SCALE = 20000;
            (long, long, long) K(V3 v) => ((long)MathF.Round(v.X * SCALE), (long)MathF.Round(v.Y * SCALE), (long)MathF.Round(v.Z * SCALE));
            foreach (var t in tris)
            {
                var fn = V3.Cross(t[1] - t[0], t[2] - t[0]);
                // Zero-area triangles, such as those at the sphere's poles, have no usable face
                // normal and would spoil the crease test.
                if (fn.Length < 1e-12f) continue;
                fn = fn.Normalized;
                if (V3.Dot(fn, t[3] + t[4] + t[5]) < 0) fn = -fn; // don't trust vertex shading for orientation
                for (int i = 0; i < 3; i++)
                {
                    var p = t[i]; var q = t[(i + 1) % 3];
                    var kp = K(p); var kq = K(q);
                    // store each edge under one canonical direction only, so a
                    // mesh whose triangles all wind the same way doesn't count
                    // an edge once per adjacent triangle and trip the seam check
                    if (kp.CompareTo(kq) > 0) { (kp, kq) = (kq, kp); (p, q) = (q, p); }
                    // An edge whose ends round to the same key is a collapsed edge and is ignored.
                    if (kp.Equals(kq)) continue;
                    var key = (kp.Item1, kp.Item2, kp.Item3, kq.Item1, kq.Item2, kq.Item3);
                    if (!map.TryGetValue(key, out var e)) map[key] = e = (p, q, new List<V3>());
                    e.nrms.Add(fn);
                }
            }
            var edges = new List<V3>();
            foreach (var e in map.Values)
            {
                // An edge used by only one triangle is a boundary and is always kept.
                bool creased = e.nrms.Count == 1;
                for (int i = 0; i < e.nrms.Count && !creased; i++)
                    for (int j = i + 1; j < e.nrms.Count; j++)
                        if (V3.Dot(e.nrms[i], e.nrms[j]) < 0.82f) { creased = true; break; }
                // The output is a flat list where every two consecutive points form one segment,
                // which is the format CompileLines expects.
                if (creased) { edges.Add(e.p); edges.Add(e.q); }
            }
            return edges;
        }

        /// <summary>Uploads a triangle list as immediate-mode GL_TRIANGLES in a display list.
        /// Must be called on the GL thread with a current context.</summary>
        public static uint Compile(List<V3[]> tris)
        {
            uint list = GL.glGenLists(1);
            GL.glNewList(list, GL.COMPILE);
            GL.glBegin(GL.TRIANGLES);
            foreach (var t in tris)
                for (int i = 0; i < 3; i++)
                {
                    // In immediate mode the current normal and texture coordinate are attached to
                    // the next vertex, so both must be set before the position call.
                    GL.glNormal3f(t[3 + i].X, t[3 + i].Y, t[3 + i].Z);
                    // Texture coordinates are sent only for arrays longer than six entries, and
                    // only their X and Y are used.
                    if (t.Length > 6) GL.glTexCoord2f(t[6 + i].X, t[6 + i].Y);
                    GL.V(t[i]);
                }
            GL.glEnd();
            GL.glEndList();
            return list;
        }

        /// <summary>Same, but as a plain GL_LINES segment list (pairs of points) — used
        /// for the pre-extracted feature-edge overlay. Must be called on the GL thread.</summary>
        public static uint CompileLines(List<V3> pts)
        {
            // The returned list id belongs to the caller, and it can be replayed only on the same
            // GL context.
            uint list = GL.glGenLists(1);
            GL.glNewList(list, GL.COMPILE);
            GL.glBegin(GL.LINES);
            foreach (var p in pts) GL.V(p);
            GL.glEnd();
            GL.glEndList();
            return list;
        }
    }
}
