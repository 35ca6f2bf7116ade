/*
 * Turns model files into lists of triangle corners grouped by name and colour, and then turns
 * those lists into Mesh parts. Load picks a reader by file extension. Each reader fills
 * ImportGroup.Tri with points, three in a row per triangle, splits polygons into fans, and throws
 * InvalidDataException with a readable message when the input is bad. ToParts then scales the
 * whole model as one piece. It stores each group's triangles in the unit space of that group's own
 * box and places the part so that the model stands on a chosen point.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TeldeTec;

/// <summary>Reads models into triangle groups (OBJ+MTL, STL, GLB/glTF, PLY, VALNEVO) and turns them into Mesh parts.</summary>
public static class Importer
{
    /// <summary>
    /// Invariant culture makes "1.5" parse the same way whatever the user's regional settings are.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    static float Fl(string s) => float.Parse(s, NumberStyles.Float, C);
    static Exception Bad(string why) => new InvalidDataException(why);
    /// <summary>
    /// Maps a 0..1 colour channel to 0..255, clamping first: 0.5 gives round(127.5) = 128, and 1.3
    /// gives 255.
    /// </summary>
    static int B(float f) => (int)MathF.Round(Math.Clamp(f, 0, 1) * 255);

    /// <summary>
    /// The extension is lower-cased, so ".OBJ" also works. Only the first three entries of each
    /// triangle array from Exporter.World are kept for a VALNEVO build. Any other extension throws.
    /// </summary>
    public static List<ImportGroup> Load(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".obj" => Obj(path),
        ".stl" => Stl(File.ReadAllBytes(path)),
        ".glb" or ".gltf" => Gltf(path),
        ".ply" => Ply(File.ReadAllBytes(path)),
        ".valnevo" => [.. MainForm.Deserialize(File.ReadAllLines(path)).Select(p => new ImportGroup { Name = p.Name, Color = p.Color, Tri = [.. Exporter.World(p).SelectMany(t => t.Take(3))] })],
        var e => throw Bad($"Unknown model type \"{e}\""),
    };

    static List<ImportGroup> Obj(string path)
    {
        // vs holds every vertex in file order and is shared by all groups, because OBJ faces index
        // the whole file. cols maps material names to their Kd colours. gs keeps the groups in the
        // order they appear.
        var vs = new List<V3>(); var cols = new Dictionary<string, Color>(); var gs = new List<ImportGroup>();
        ImportGroup g = null;
        int ln = 0;
        foreach (var raw in File.ReadLines(path))
        {
            ln++;
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps, so
            // tabs and repeated spaces are harmless.
            var w = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            try
            {
                // Keywords not listed here, such as vn, vt or s, fall through the switch and are
                // ignored.
                switch (w[0])
                {
                    case "v": vs.Add(new V3(Fl(w[1]), Fl(w[2]), Fl(w[3]))); break;
                    case "mtllib":
                        // The MTL name is the rest of the line after "mtllib", so a name with
                        // spaces survives. It is resolved against the OBJ's own folder. If that
                        // file is missing, it is skipped and the faces keep the default colour.
                        var mp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), raw.Trim().Substring(7).Trim());
                        // cur is the material being read; any Kd line that comes before the first
                        // newmtl is ignored.
                        string cur = null;
                        if (File.Exists(mp))
                            foreach (var m in File.ReadLines(mp).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(m => m.Length > 1))
                                if (m[0] == "newmtl") cur = m[1];
                                else if (m[0] == "Kd" && cur != null && m.Length > 3) cols[cur] = Color.FromArgb(B(Fl(m[1])), B(Fl(m[2])), B(Fl(m[3])));
                        break;
                    // Both g and o start a new group; a bare "g" gets the name "Model".
                    case "g" or "o": gs.Add(g = new ImportGroup { Name = w.Length > 1 ? w[1] : "Model" }); break;
                    case "usemtl":
                        // One group has one colour, so a usemtl after triangles opens a new group
                        // with the same name. A group that is still empty just takes the colour.
                        if (g == null || g.Tri.Count > 0) gs.Add(g = new ImportGroup { Name = g?.Name ?? "Model" });
                        if (cols.TryGetValue(w[1], out var c)) g.Color = c;
                        break;
                    case "f":
                        // Faces that come before any g, o or usemtl go into an unnamed group.
                        if (g == null) gs.Add(g = new ImportGroup());
                        // OBJ indices are 1-based, and negative ones count back from the last
                        // vertex read. With 10 vertices, "3" gives 2 and "-1" gives 9. Only the
                        // part before the first slash is used, so texture and normal indices are
                        // dropped.
                        var ix = w.Skip(1).Select(s => { int i = int.Parse(s.Split('/')[0], C); i = i < 0 ? vs.Count + i : i - 1;
                            return i >= 0 && i < vs.Count ? i : throw Bad($"face refers to vertex {s.Split('/')[0]} of {vs.Count}"); }).ToList();
                        // The polygon is split into a fan around its first corner: quad a b c d
                        // gives abc and acd. Fewer than three corners add nothing.
                        for (int k = 1; k + 1 < ix.Count; k++) g.Tri.AddRange([vs[ix[0]], vs[ix[k]], vs[ix[k + 1]]]);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidDataException) { throw Bad($"OBJ line {ln}: {(e is InvalidDataException ? e.Message : "can't read \"" + raw.Trim() + "\"")}"); }
        }
        // Groups that got no triangles are dropped, for example a "g" line followed only by
        // usemtl.
        return [.. gs.Where(x => x.Tri.Count > 0)];
    }

    /// <summary>
    /// A file is binary STL only if its length is exactly 84 bytes plus 50 per triangle, using the
    /// count stored at byte 80. Anything else must be ASCII starting with "solid".
    /// </summary>
    static List<ImportGroup> Stl(byte[] b)
    {
        var g = new ImportGroup();
        // The count is widened to long so that a huge count cannot wrap round to a matching
        // length. Two triangles need exactly 84 + 100 = 184 bytes.
        if (b.Length >= 84 && b.Length == 84 + 50 * (long)BitConverter.ToUInt32(b, 80))
        {
            // Each 50-byte record holds a normal, three 12-byte vertices and 2 extra bytes. The
            // normal is skipped, so vertex k of triangle i starts at 84 + 50i + 12 + 12k; for
            // triangle 0, vertex 1 starts at byte 108.
            for (int i = 0; i < BitConverter.ToInt32(b, 80); i++)
                for (int k = 0; k < 3; k++) { int o = 84 + 50 * i + 12 + 12 * k; g.Tri.Add(new V3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8))); }
        }
        else
        {
            var txt = Encoding.ASCII.GetString(b);
            if (!txt.TrimStart().StartsWith("solid")) throw Bad("STL: neither ASCII (\"solid\") nor a binary STL of the right length");
            // Only "vertex" lines carry data; facet, normal and loop lines are skipped.
            foreach (var l in txt.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("vertex")))
            {
                var w = l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 4 || !float.TryParse(w[1], NumberStyles.Float, C, out var x) || !float.TryParse(w[2], NumberStyles.Float, C, out var y) || !float.TryParse(w[3], NumberStyles.Float, C, out var z))
                    throw Bad($"STL: bad vertex \"{l}\"");
                g.Tri.Add(new V3(x, y, z));
            }
            // Vertices are taken as consecutive triples, so a total that is not a multiple of
            // three means a broken facet.
            if (g.Tri.Count % 3 != 0) throw Bad("STL: a facet without three vertices");
        }
        // STL has no names or colours, so the whole file becomes one default group.
        return [g];
    }

    static List<ImportGroup> Ply(byte[] b)
    {
        // "end_header\n" is searched for only in the first 64 KiB; its index is the length of the
        // header text.
        int end = Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 65536)).IndexOf("end_header\n", StringComparison.Ordinal);
        if (!Encoding.ASCII.GetString(b, 0, Math.Min(4, b.Length)).StartsWith("ply") || end < 0) throw Bad("PLY: no \"ply\" header ending in end_header");
        var head = Encoding.ASCII.GetString(b, 0, end).Split('\n').Select(l => l.Trim().Split(' ')).ToList();
        // Only little-endian binary and ascii are accepted; any other format line throws just
        // below.
        bool bin = head.Any(h => h[0] == "format" && h[1] == "binary_little_endian");
        if (!bin && !head.Any(h => h[0] == "format" && h[1] == "ascii")) throw Bad("PLY: only ascii and binary_little_endian are read");
        // elements with their properties: (name, count, [(type, listCountType or null, name)])
        var els = new List<(string n, int c, List<(string t, string lc, string n)> ps)>();
        // Each property belongs to the element declared last before it. A list property stores its
        // count type in lc and its item type in t.
        foreach (var h in head)
            if (h[0] == "element") els.Add((h[1], int.Parse(h[2], C), []));
            else if (h[0] == "property" && els.Count > 0) els[^1].ps.Add(h[1] == "list" ? (h[3], h[2], h[4]) : (h[1], null, h[2]));
        // The data starts right after "end_header\n", which is 11 characters long.
        int pos = end + 11;
        // ASCII data becomes whitespace-separated tokens read in order. Binary data is read from
        // pos, which Read advances.
        var toks = bin ? null : Encoding.ASCII.GetString(b, pos, b.Length - pos).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        int ti = 0;
        // Reads one value of type t. ASCII ignores the type; binary uses 1, 2 or 8 bytes for the
        // named types and 4 for all the others.
        double Read(string t)
        {
            if (!bin) return ti < toks.Length ? double.Parse(toks[ti++], C) : throw Bad("PLY: the data ends early");
            int sz = t switch { "char" or "uchar" or "int8" or "uint8" => 1, "short" or "ushort" or "int16" or "uint16" => 2, "double" or "float64" => 8, _ => 4 };
            if (pos + sz > b.Length) throw Bad("PLY: the data ends early");
            double v = t switch
            {
                "char" or "int8" => (sbyte)b[pos], "uchar" or "uint8" => b[pos], "short" or "int16" => BitConverter.ToInt16(b, pos), "ushort" or "uint16" => BitConverter.ToUInt16(b, pos),
                "int" or "int32" => BitConverter.ToInt32(b, pos), "uint" or "uint32" => BitConverter.ToUInt32(b, pos), "float" or "float32" => BitConverter.ToSingle(b, pos), _ => BitConverter.ToDouble(b, pos),
            };
            pos += sz; return v;
        }
        // vs pairs each vertex position with its colour. groups has one ImportGroup per distinct
        // colour.
        var vs = new List<(V3 p, Color c)>(); var groups = new Dictionary<Color, ImportGroup>();
        foreach (var e in els)
            for (int i = 0; i < e.c; i++)
            {
                // d collects the element's scalar properties by name. idx is the face's vertex
                // index list, if it has one.
                var d = new Dictionary<string, double>(); List<int> idx = null;
                // Every property is read, even ones that are not used, so the position stays in
                // step with the data.
                foreach (var p in e.ps)
                    if (p.lc == null) d[p.n] = Read(p.t);
                    else { int n = (int)Read(p.lc); var l = new List<int>(); for (int k = 0; k < n; k++) l.Add((int)Read(p.t)); if (p.n is "vertex_indices" or "vertex_index") idx = l; }
                // A vertex without x, y and z throws. One without "red" gets the default grey 163,
                // 162, 165.
                if (e.n == "vertex")
                    vs.Add((d.ContainsKey("x") && d.ContainsKey("y") && d.ContainsKey("z") ? new V3((float)d["x"], (float)d["y"], (float)d["z"]) : throw Bad("PLY: a vertex without x, y and z"),
                        d.ContainsKey("red") ? Color.FromArgb((int)d["red"], (int)d["green"], (int)d["blue"]) : Color.FromArgb(163, 162, 165)));
                else if (e.n == "face" && idx != null)
                {
                    // A face may only refer to vertices already read, so the vertex element has to
                    // come before the face element.
                    if (idx.Any(k => k < 0 || k >= vs.Count)) throw Bad($"PLY: face {i} refers to a vertex past {vs.Count}");
                    // A face takes the colour of its first vertex. Faces with the same colour
                    // share one group.
                    var c = vs[idx[0]].c;
                    if (!groups.TryGetValue(c, out var g)) groups[c] = g = new ImportGroup { Color = c };
                    for (int k = 1; k + 1 < idx.Count; k++) g.Tri.AddRange([vs[idx[0]].p, vs[idx[k]].p, vs[idx[k + 1]].p]);
                }
            }
        // A file with vertices but no faces gives an empty list.
        return [.. groups.Values];
    }


    static List<ImportGroup> Gltf(string path)
    {
        var b = File.ReadAllBytes(path);
        byte[] bin = null; string json;
        // A GLB starts with a 12-byte header holding the magic word. The JSON chunk length is at
        // byte 12, and the JSON text starts at byte 20, after the chunk's own length and type.
        if (b.Length >= 12 && BitConverter.ToUInt32(b, 0) == 0x46546C67)
        {
            int jl = BitConverter.ToInt32(b, 12);
            if (20 + jl > b.Length) throw Bad("GLB: the JSON chunk runs past the end of the file");
            json = Encoding.UTF8.GetString(b, 20, jl);
            // An optional binary chunk follows the JSON, with its length at 20+jl and its data at
            // 28+jl. If jl is 100, the length is at byte 120 and the data starts at byte 128. Take
            // clips it to the bytes that are actually there.
            if (20 + jl + 8 <= b.Length) bin = b.Skip(28 + jl).Take(BitConverter.ToInt32(b, 20 + jl)).ToArray();
        }
        else json = Encoding.UTF8.GetString(b);
        JsonElement r;
        try { r = JsonDocument.Parse(json).RootElement; } catch (JsonException e) { throw Bad("glTF: the JSON can't be read: " + e.Message); }
        // Returns a required top-level property, or throws naming the one that is missing.
        JsonElement A(string n) => r.TryGetProperty(n, out var a) ? a : throw Bad($"glTF: no \"{n}\"");
        // A buffer without a uri is the GLB binary chunk. A data: URI is base64 after its first
        // comma. Any other uri is a file next to the model, with percent escapes removed.
        var bufs = A("buffers").EnumerateArray().Select(x => !x.TryGetProperty("uri", out var u) ? bin ?? throw Bad("glTF: the binary chunk is missing")
            : u.GetString().StartsWith("data:") ? Convert.FromBase64String(u.GetString().Substring(u.GetString().IndexOf(',') + 1))
            : File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Uri.UnescapeDataString(u.GetString())))).ToList();
        // an accessor's values as doubles, count x comps
        double[] Acc(int i, out int comps)
        {
            // The accessor reaches its bytes through its bufferView, which names the buffer and
            // the base offset.
            var a = A("accessors")[i]; var v = A("bufferViews")[a.GetProperty("bufferView").GetInt32()];
            // Any type other than SCALAR, VEC2 or VEC3, such as VEC4 or MAT4, is read as 4
            // components.
            comps = a.GetProperty("type").GetString() switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, _ => 4 };
            // Component size comes from the glTF componentType: the two byte types use 1 byte, the
            // two short types use 2, and everything else uses 4.
            int ct = a.GetProperty("componentType").GetInt32(), cs = ct switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 }, n = a.GetProperty("count").GetInt32();
            // The view's offset and the accessor's offset add up.
            int off = (v.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0) + (a.TryGetProperty("byteOffset", out var o2) ? o2.GetInt32() : 0);
            // Without a byteStride the values are tightly packed: a float VEC3 has a stride of 3 ×
            // 4 = 12.
            int stride = v.TryGetProperty("byteStride", out var s) ? s.GetInt32() : cs * comps;
            var buf = bufs[v.GetProperty("buffer").GetInt32()];
            var res = new double[n * comps];
            for (int k = 0; k < n; k++)
                for (int c = 0; c < comps; c++)
                {
                    // With off 0, stride 12, element k=2 and component c=1, the byte is 0 + 24 + 4
                    // = 28.
                    int p = off + k * stride + c * cs;
                    if (p + cs > buf.Length) throw Bad($"glTF: accessor {i} runs past the end of its buffer");
                    // Only unsigned byte, unsigned short, unsigned int and float components are
                    // read; any other type throws.
                    res[k * comps + c] = ct switch { 5121 => buf[p], 5123 => BitConverter.ToUInt16(buf, p), 5125 => BitConverter.ToUInt32(buf, p), 5126 => BitConverter.ToSingle(buf, p), _ => throw Bad($"glTF: component type {ct} is not read") };
                }
            return res;
        }
        // each mesh where the scene's nodes put it (row-major 3x3 and a move, parents first); a file without nodes keeps its meshes as they stand
        var inst = new List<(JsonElement m, float[] rm, V3 tm)>();
        // Walk visits node ni with its parent's world rotation pm and translation pt. It records
        // each mesh it finds and descends into the node's children.
        void Walk(int ni, float[] pm, V3 pt)
        {
            var nd = A("nodes")[ni]; float[] rm; V3 tm;
            // F returns the node's float array k, or the default d when the key is absent.
            float[] F(string k, params float[] d) => nd.TryGetProperty(k, out var a) ? [.. a.EnumerateArray().Select(x => x.GetSingle())] : d;
            // glTF matrices are column-major, so the 3x3 part is picked out transposed into
            // row-major rm. The translation is taken from elements 12 to 14.
            if (nd.TryGetProperty("matrix", out _)) { var f = F("matrix"); rm = [f[0], f[4], f[8], f[1], f[5], f[9], f[2], f[6], f[10]]; tm = new V3(f[12], f[13], f[14]); }
            else
            {
                // Without a matrix, rotation, scale and translation default to identity. The
                // quaternion's rotation matrix gets each column multiplied by that axis's scale.
                float[] q = F("rotation", 0, 0, 0, 1), sc = F("scale", 1, 1, 1), tr = F("translation", 0, 0, 0); float x = q[0], y = q[1], z = q[2], w = q[3];
                rm = [(1 - 2 * (y * y + z * z)) * sc[0], 2 * (x * y - z * w) * sc[1], 2 * (x * z + y * w) * sc[2],
                    2 * (x * y + z * w) * sc[0], (1 - 2 * (x * x + z * z)) * sc[1], 2 * (y * z - x * w) * sc[2],
                    2 * (x * z - y * w) * sc[0], 2 * (y * z + x * w) * sc[1], (1 - 2 * (x * x + y * y)) * sc[2]];
                tm = new V3(tr[0], tr[1], tr[2]);
            }
            // The child's transform is applied first and then the parent's. The child's
            // translation is rotated by the parent and then moved by the parent's translation.
            rm = M3.Mul(pm, rm); tm = M3.Apply(pm, tm) + pt;
            // A mesh used by two nodes is added twice, once with each world transform.
            if (nd.TryGetProperty("mesh", out var mi)) inst.Add((A("meshes")[mi.GetInt32()], rm, tm));
            if (nd.TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray()) Walk(c.GetInt32(), rm, tm);
        }
        // There are three cases. Without nodes, each mesh is taken once, unmoved. With scenes, the
        // root nodes of the chosen scene (scene index, or 0) are walked. With nodes but no scenes,
        // every node that no other node lists as a child is walked.
        if (!r.TryGetProperty("nodes", out var nodes)) inst.AddRange(A("meshes").EnumerateArray().Select(m => (m, M3.Identity(), V3.Zero)));
        else if (r.TryGetProperty("scenes", out var scs)) { if (scs[r.TryGetProperty("scene", out var si) ? si.GetInt32() : 0].TryGetProperty("nodes", out var sn)) foreach (var n in sn.EnumerateArray()) Walk(n.GetInt32(), M3.Identity(), V3.Zero); }
        else foreach (var ni in Enumerable.Range(0, nodes.GetArrayLength()).Except(nodes.EnumerateArray().SelectMany(n => n.TryGetProperty("children", out var c) ? c.EnumerateArray().Select(x => x.GetInt32()) : []))) Walk(ni, M3.Identity(), V3.Zero);
        var gs = new List<ImportGroup>();
        foreach (var (m, rm, tm) in inst)
            foreach (var pr in m.GetProperty("primitives").EnumerateArray())
            {
                // POSITION values come three per vertex.
                var pos = Acc(pr.GetProperty("attributes").GetProperty("POSITION").GetInt32(), out _);
                // Without indices, the vertices are used in order 0, 1, 2 and so on, three to a
                // triangle.
                var ix = pr.TryGetProperty("indices", out var ii) ? Acc(ii.GetInt32(), out _) : Enumerable.Range(0, pos.Length / 3).Select(k => (double)k).ToArray();
                // Each primitive becomes its own group, named after its mesh.
                var g = new ImportGroup { Name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "Model" };
                // Only the RGB of baseColorFactor is used; alpha and textures are ignored.
                if (pr.TryGetProperty("material", out var mi) && A("materials")[mi.GetInt32()].TryGetProperty("pbrMetallicRoughness", out var pbr) && pbr.TryGetProperty("baseColorFactor", out var bc))
                    g.Color = Color.FromArgb(B(bc[0].GetSingle()), B(bc[1].GetSingle()), B(bc[2].GetSingle()));
                // A negative determinant means mirroring. Reversing the whole index list reverses
                // the corner order inside each triangle, which restores the winding.
                if (V3.Dot(M3.Col(rm, 0), V3.Cross(M3.Col(rm, 1), M3.Col(rm, 2))) < 0) Array.Reverse(ix); // a mirroring node turns the winding
                // Each index gives a position, rotated and moved into the world; an index past the
                // positions throws.
                foreach (int k in ix)
                    g.Tri.Add(3 * k + 2 < pos.Length ? M3.Apply(rm, new V3((float)pos[3 * k], (float)pos[3 * k + 1], (float)pos[3 * k + 2])) + tm : throw Bad($"glTF: index {k} is past the {pos.Length / 3} positions"));
                gs.Add(g);
            }
        return gs;
    }

    /// <summary>One Mesh part per group, the whole model standing on <paramref name="at"/>; scaled = 1 when it was scaled down to fit, -1 up to be visible.</summary>
    public static List<Part> ToParts(List<ImportGroup> gs, V3 at, out int scaled)
    {
        // All groups are pooled so the model is scaled as one piece and its parts keep their
        // relative sizes.
        var all = gs.SelectMany(g => g.Tri).ToList();
        scaled = 0;
        if (all.Count == 0) return [];
        V3 mn = all.Aggregate(V3.Min), mx = all.Aggregate(V3.Max), ext = mx - mn;
        float big = MathF.Max(ext.X, MathF.Max(ext.Y, ext.Z)), s = 1;
        // A model over 200 units is shrunk to 100 and one under 0.5 is grown to 4. For example,
        // 400 gives s = 0.25, and 0.1 gives s = 40. The 1e-6 floor stops a zero-size model from
        // dividing by zero.
        if (big > 200) { s = 100 / big; scaled = 1; }
        else if (big < 0.5f) { s = 4 / MathF.Max(big, 1e-6f); scaled = -1; }
        var ps = new List<Part>();
        // Groups with fewer than three points are skipped, and they get no part.
        foreach (var g in gs.Where(g => g.Tri.Count >= 3))
        {
            // size is the scaled box of the group, at least 0.001 on each axis, so a flat group
            // still divides safely. c is the centre of the unscaled box.
            V3 gmn = g.Tri.Aggregate(V3.Min), gmx = g.Tri.Aggregate(V3.Max), size = V3.Max((gmx - gmn) * s, new V3(1e-3f, 1e-3f, 1e-3f)), c = (gmn + gmx) / 2;
            var tris = new List<V3[]>();
            // Corners are taken as triples; any one or two left over at the end are ignored.
            for (int i = 0; i + 2 < g.Tri.Count; i += 3)
            {
                var t = new V3[6];
                // Each corner is moved to the group's centre, scaled, and divided by size, so it
                // lies within -0.5..0.5 on each axis.
                for (int k = 0; k < 3; k++) { var l = (g.Tri[i + k] - c) * s; t[k] = new V3(l.X / size.X, l.Y / size.Y, l.Z / size.Z); }
                // The face normal comes from the original winding, before any scaling.
                var n = V3.Cross(g.Tri[i + 1] - g.Tri[i], g.Tri[i + 2] - g.Tri[i]).Normalized;
                t[3] = t[4] = t[5] = V3.Mul(n, size).Normalized; // a unit-space normal, undone by GeoCache.Scale
                tris.Add(t);
            }
            var mid = (mn + mx) / 2;
            // The part is placed so the model's lowest point sits at at.Y and its horizontal
            // centre at at. Each group keeps its scaled offset from that centre.
            ps.Add(new Part { Shape = Shape.Mesh, Name = g.Name, Color = g.Color, Size = size, Mesh = new MeshData { Tris = tris },
                Pos = at + new V3(c.X - mid.X, c.Y - mn.Y, c.Z - mid.Z) * s });
        }
        return ps;
    }
}
