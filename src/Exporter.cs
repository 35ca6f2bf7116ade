/*
 * Turns parts into world-space triangle lists and writes them in four formats. World applies each
 * part's rotation and position to its stored triangles, and every writer consumes that output, so
 * no vertex is shared between triangles in any format. OBJ is written as text with a companion
 * material file and one PNG per material type. STL, PLY and GLB are written with BinaryWriter,
 * which writes little-endian values. Each writer creates its file anew, replacing any file already
 * at the path.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TeldeTec;

/// <summary>Writes parts as world-space triangles: OBJ (+MTL, textures), binary glTF, binary STL, PLY with colors.</summary>
public static class Exporter
{
    /// <summary>
    /// Invariant culture, so numbers always use a dot whatever the user's locale.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>World-space triangles of a part: 3 positions then 3 normals (then uvs where the part has them).</summary>
    public static IEnumerable<V3[]> World(Part p) => p.Tris.Select(t => t.Select((v, i) => i < 3 ? M3.Apply(p.R, v) + p.Pos : i < 6 ? M3.Apply(p.R, v).Normalized : v).ToArray());

    /// <summary>
    /// The "R" format keeps full float precision when a number is written as text.
    /// </summary>
    static string F(V3 v) => string.Format(C, "{0:R} {1:R} {2:R}", v.X, v.Y, v.Z);
    /// <summary>
    /// Every character that is not a letter or digit becomes an underscore, so "Door #2" becomes
    /// "Door__2" and fits the single-token g and usemtl lines.
    /// </summary>
    static string Safe(string s) => string.Concat(s.Select(c => char.IsLetterOrDigit(c) ? c : '_'));

    public static void Obj(string path, List<Part> ps)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path)), mtl = Path.ChangeExtension(path, ".mtl");
        var o = new StringBuilder($"mtllib {Path.GetFileName(mtl)}\n");
        var m = new StringBuilder();
        // n is OBJ's 1-based running vertex index, shared by v, vt and vn. k makes each material
        // name unique, so two parts with the same name still get separate colors.
        int n = 1, k = 0;
        foreach (var p in ps)
        {
            string tex = "mat-" + p.Material.ToString().ToLowerInvariant() + ".png", mn = $"m{k++}_{Safe(p.Name)}";
            // One texture per material type is written beside the OBJ, and only if no file of that
            // name is there yet. Parts sharing a material reuse it, and an existing file is kept.
            if (!File.Exists(Path.Combine(dir, tex))) using (var b = Materials.Tinted(p.Material, Color.White, 128)) b.Save(Path.Combine(dir, tex), System.Drawing.Imaging.ImageFormat.Png);
            m.Append(string.Format(C, "newmtl {0}\nKd {1:0.###} {2:0.###} {3:0.###}\nd {4:0.###}\nmap_Kd {5}\n\n", mn, p.Color.R / 255f, p.Color.G / 255f, p.Color.B / 255f, p.Alpha, tex));
            o.Append($"g {Safe(p.Name)}\nusemtl {mn}\n");
            foreach (var t in World(p))
            {
                // Each triangle writes its own three vertices. Parts without uvs get 0 0 0 texture
                // coordinates.
                for (int i = 0; i < 3; i++) o.Append($"v {F(t[i])}\nvt {F(t.Length > 6 ? t[6 + i] : V3.Zero)}\nvn {F(t[3 + i])}\n");
                // Every vertex wrote exactly one v, one vt and one vn, so the same index addresses
                // all three. Example: the second triangle is 4/4/4 5/5/5 6/6/6.
                o.Append($"f {n}/{n}/{n} {n + 1}/{n + 1}/{n + 1} {n + 2}/{n + 2}/{n + 2}\n");
                n += 3;
            }
        }
        File.WriteAllText(path, o.ToString());
        File.WriteAllText(mtl, m.ToString());
    }

    public static void Stl(string path, List<Part> ps)
    {
        var tris = ps.SelectMany(World).ToList();
        using var w = new BinaryWriter(File.Create(path));
        // An 80-byte zero header, followed by the triangle count.
        w.Write(new byte[80]);
        w.Write(tris.Count);
        foreach (var t in tris)
        {
            // The facet normal is recomputed from the winding of the world positions rather than
            // taken from the stored normals. Each triangle ends with a zero 2-byte attribute.
            foreach (var v in new[] { V3.Cross(t[1] - t[0], t[2] - t[0]).Normalized, t[0], t[1], t[2] }) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
            w.Write((ushort)0);
        }
    }

    public static void Ply(string path, List<Part> ps)
    {
        var tris = ps.SelectMany(p => World(p).Select(t => (t, p.Color))).ToList();
        using var w = new BinaryWriter(File.Create(path));
        // The header is ASCII text. The vertex count is three per triangle because nothing is
        // shared.
        w.Write(Encoding.ASCII.GetBytes($"ply\nformat binary_little_endian 1.0\nelement vertex {tris.Count * 3}\nproperty float x\nproperty float y\nproperty float z\n" +
            $"property uchar red\nproperty uchar green\nproperty uchar blue\nelement face {tris.Count}\nproperty list uchar int vertex_indices\nend_header\n"));
        foreach (var (t, c) in tris)
            for (int i = 0; i < 3; i++) { w.Write(t[i].X); w.Write(t[i].Y); w.Write(t[i].Z); w.Write(c.R); w.Write(c.G); w.Write(c.B); }
        // Face i lists vertices 3i, 3i+1 and 3i+2, which matches the order the vertices were
        // written above.
        for (int i = 0; i < tris.Count; i++) { w.Write((byte)3); w.Write(3 * i); w.Write(3 * i + 1); w.Write(3 * i + 2); }
    }

    public static void Glb(string path, List<Part> ps)
    {
        var bin = new MemoryStream();
        var bw = new BinaryWriter(bin);
        var views = new List<object>(); var accs = new List<object>(); var meshes = new List<object>(); var mats = new List<object>(); var nodes = new List<object>();
        foreach (var p in ps)
        {
            var tris = World(p).ToList();
            // A part without triangles gets no mesh, node or material.
            if (tris.Count == 0) continue;
            var all = tris.SelectMany(t => t.Take(3)).ToList();
            // Position bounds, which glTF requires on position accessors.
            V3 mn = all.Aggregate(V3.Min), mx = all.Aggregate(V3.Max);
            // Pass 0 writes positions (elements 0–2) and pass 1 writes normals (elements 3–5).
            // Each pass gets its own buffer view starting at the current end of the binary data,
            // with 12 bytes per vertex for three floats.
            for (int a = 0; a < 2; a++)
            {
                views.Add(new { buffer = 0, byteOffset = bin.Length, byteLength = all.Count * 12 });
                foreach (var t in tris) for (int i = 0; i < 3; i++) { var v = t[3 * a + i]; bw.Write(v.X); bw.Write(v.Y); bw.Write(v.Z); }
                accs.Add(a == 0 ? new { bufferView = views.Count - 1, componentType = 5126, count = all.Count, type = "VEC3", min = new[] { mn.X, mn.Y, mn.Z }, max = new[] { mx.X, mx.Y, mx.Z } }
                                : new { bufferView = views.Count - 1, componentType = 5126, count = all.Count, type = "VEC3" });
            }
            mats.Add(new { name = p.Name, pbrMetallicRoughness = new { baseColorFactor = new[] { p.Color.R / 255f, p.Color.G / 255f, p.Color.B / 255f, p.Alpha } } });
            // The two accessors just added are this part's positions and normals.
            meshes.Add(new { name = p.Name, primitives = new[] { new { attributes = new { POSITION = accs.Count - 2, NORMAL = accs.Count - 1 }, material = mats.Count - 1 } } });
            nodes.Add(new { name = p.Name, mesh = meshes.Count - 1 });
        }
        var json = JsonSerializer.Serialize(new { asset = new { version = "2.0", generator = "TeldeTec 4" }, scene = 0, scenes = new[] { new { nodes = Enumerable.Range(0, nodes.Count) } },
            nodes, meshes, materials = mats, accessors = accs, bufferViews = views, buffers = new[] { new { byteLength = bin.Length } } });
        // GLB chunks must be 4-byte multiples, so the JSON is padded with spaces here and the
        // binary with zeros on the next line.
        var jb = Encoding.UTF8.GetBytes(json + new string(' ', (4 - json.Length % 4) % 4)); // ASCII json: bytes = chars
        while (bin.Length % 4 != 0) bin.WriteByte(0);
        using var w = new BinaryWriter(File.Create(path));
        // A 12-byte file header (magic, version 2, total length), then two chunks, each behind an
        // 8-byte length-and-type header. The total length is computed after padding.
        w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + jb.Length + 8 + (int)bin.Length);
        w.Write(jb.Length); w.Write(0x4E4F534A); w.Write(jb);
        w.Write((int)bin.Length); w.Write(0x004E4942); w.Write(bin.ToArray());
    }
}
