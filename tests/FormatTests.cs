/*
 * Checks the file formats through Exporter, Importer and Serialize without a window. Each test
 * writes into its own new temporary folder from Dir, so runs share no files. Exports are read back
 * through Importer.Load and compared by triangle count, extent and color; a hand-written glTF
 * checks how node transforms are combined; the build format is round-tripped; ToParts scaling is
 * checked in both directions; and broken inputs must throw with a message naming the cause.
 */
namespace TeldeTec.Tests;

public class FormatTests
{
    /// <summary>
    /// The "N" Guid form gives a folder name made only of hex digits, unique for each call.
    /// </summary>
    static string Dir() { var d = Path.Combine(Path.GetTempPath(), "tt-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Two parts with different shapes, colors and a bend give the exporters more than one part and
    /// color to write.
    /// </summary>
    static List<Part> Build() => [new Part { Name = "A", Pos = new V3(0, 1, 0), Color = Color.FromArgb(200, 30, 40) },
        new Part { Name = "B", Shape = Shape.Cylinder, Pos = new V3(4, 1, 0), Color = Color.FromArgb(20, 30, 240), Bend = 45 }];

    [Fact]
    public void SelfTestWritesItsLog()
    {
        var d = Dir();
        // Runs the program's entry point with --selftest and a folder, as from the command line;
        // the run writes log.txt into that folder.
        typeof(MainForm).Assembly.EntryPoint!.Invoke(null, [new[] { "--selftest", d }]);
        var log = File.ReadAllText(Path.Combine(d, "log.txt"));
        // The triangle count on the obj line becomes the reference for the other formats.
        int tris = int.Parse(System.Text.RegularExpressions.Regex.Match(log, @"obj: .* tris=(\d+)").Groups[1].Value);
        foreach (var f in new[] { "stl", "glb", "ply" }) Assert.Contains($"{f}: ", log);
        // Exactly four log lines must report that same count together with scaled=0.
        Assert.Equal(4, System.Text.RegularExpressions.Regex.Matches(log, $@"tris={tris} scaled=0").Count);
        Assert.Contains("tubeHole=False tubeRim=True", log);
        Assert.Contains("rounded corner empty=True", log);
        Assert.Contains("roundtrip=19/19 bend=90 round=0.5", log);
    }

    [Theory, InlineData("obj"), InlineData("stl"), InlineData("glb"), InlineData("ply")]
    public void EachExportReadsBack(string ext)
    {
        var ps = Build(); var path = Path.Combine(Dir(), "t." + ext);
        // The export method is picked by reflection from the extension and called with the path
        // and the parts.
        var w = typeof(Exporter).GetMethod(ext == "obj" ? "Obj" : ext == "stl" ? "Stl" : ext == "glb" ? "Glb" : "Ply")!;
        w.Invoke(null, [path, ps]);
        var gs = Importer.Load(path);
        Assert.Equal(ps.Sum(p => p.Tris.Count) * 3, gs.Sum(g => g.Tri.Count));
        var all = gs.SelectMany(g => g.Tri).ToList();
        // The largest world X over the first three entries of each item from World must match the
        // largest X read back, to three decimals.
        Assert.Equal(ps.SelectMany(Exporter.World).SelectMany(t => t.Take(3)).Aggregate(V3.Max).X, all.Aggregate(V3.Max).X, 3);
        // Every format except STL must bring back part B's color on some group.
        if (ext != "stl") Assert.Contains(gs, g => g.Color == Color.FromArgb(20, 30, 240));
    }

    [Fact]
    public void GltfNodesPlaceAndRepeatTheirMeshes()
    {
        // Two triangles of three VEC3 floats each, the second offset by 5; accessor 1 starts 36
        // bytes in, at the second triangle.
        var f = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 5, 5, 5, 6, 5, 5, 5, 6, 5 };
        var uri = "data:application/octet-stream;base64," + Convert.ToBase64String([.. f.SelectMany(BitConverter.GetBytes)]);
        var path = Path.Combine(Dir(), "n.gltf");
        File.WriteAllText(path, $$$"""
            {"scene":0,"scenes":[{"nodes":[0,1,3]}],"nodes":[{"mesh":0,"translation":[10,0,0]},{"children":[2],"scale":[2,2,2],"rotation":[0,0.70710678,0,0.70710678]},{"mesh":0,"translation":[0,0,1]},{"mesh":0,"matrix":[-1,0,0,0,0,1,0,0,0,0,1,0,0,0,3,1]}],
            "meshes":[{"primitives":[{"attributes":{"POSITION":0}}]},{"primitives":[{"attributes":{"POSITION":1}}]}],"accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3"},{"bufferView":0,"byteOffset":36,"componentType":5126,"count":3,"type":"VEC3"}],
            "bufferViews":[{"buffer":0,"byteLength":72}],"buffers":[{"byteLength":72,"uri":"{{{uri}}}"}]}
            """);
        var gs = Importer.Load(path); // mesh 1 is in no node: not imported
        void Is(V3 want, V3 got) => Assert.True((want - got).Length < 1e-5f, $"{want} != {got}");
        Assert.Equal(3, gs.Count);
        // Node 0 shifts mesh 0 by 10 along X, so vertex (1,0,0) lands at (11,0,0).
        Is(new V3(11, 0, 0), gs[0].Tri[1]);
        // Node 2 moves by (0,0,1), then its parent scales by 2 and turns 90° about Y: (1,0,0)
        // becomes (1,0,1), then (2,0,2), then (2,0,-2).
        Is(new V3(2, 0, 0), gs[1].Tri[0]); Is(new V3(2, 0, -2), gs[1].Tri[1]); Is(new V3(2, 2, 0), gs[1].Tri[2]);
        var t = gs[2].Tri; // mirrored: the winding turns so the face still looks along +Z
        // Node 3's matrix flips X and moves by 3 along Z, so every vertex has X at most 0 and Z
        // equal to 3.
        Assert.True(V3.Cross(t[1] - t[0], t[2] - t[0]).Z > 0 && t.All(v => v.X <= 0 && v.Z == 3));
    }

    [Fact]
    public void ValnevoKeepsEveryField()
    {
        var ps = Build();
        // A backslash in the text, a lock, a rotation and a bend axis cover fields the base build
        // leaves at their defaults.
        ps[1].Text = "a\\nb"; ps[1].Locked = true; ps[1].R = M3.FromEuler(new V3(0, 90, 0)); ps[1].BendAxis = BendAxis.Z;
        // ToParts turns a one-triangle group into a mesh part, so mesh data goes through
        // serialization too.
        ps.Add(Importer.ToParts([new ImportGroup { Tri = [new V3(0, 0, 0), new V3(1, 0, 0), new V3(0, 1, 0)] }], V3.Zero, out _)[0]);
        var back = MainForm.Deserialize(MainForm.Serialize(ps).Split('\n'));
        // Serializing the read-back list must give identical text, which holds only if every field
        // survived.
        Assert.Equal(MainForm.Serialize(ps), MainForm.Serialize(back));
        Assert.Equal(Shape.Mesh, back[2].Shape);
        Assert.Single(back[2].Mesh!.Tris);
    }

    [Fact]
    public void ToPartsScalesBothWays()
    {
        ImportGroup G(float s) => new() { Tri = [new V3(0, 0, 0), new V3(s, 0, 0), new V3(0, s, s)] };
        // The out value is 1 when scaled down, -1 when scaled up and 0 when left alone, as the
        // assertion below pairs them.
        var big = Importer.ToParts([G(1000)], new V3(5, 2, 0), out int sb);
        var tiny = Importer.ToParts([G(0.01f)], V3.Zero, out int st);
        Importer.ToParts([G(10)], V3.Zero, out int sn);
        Assert.Equal((1, -1, 0), (sb, st, sn));
        Assert.True(big[0].Size.X <= 200 && tiny[0].Size.X >= 1);
        Assert.Equal(2, big[0].Pos.Y - big[0].Size.Y / 2, 3); // stands on the given point
    }

    [Theory]
    [InlineData("obj", "v 0 0 0\nf 1 2 3\n", "vertex")]
    [InlineData("stl", "garbage", "STL")]
    [InlineData("glb", "{\"meshes\":[]", "JSON")]
    [InlineData("ply", "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\nend_header\n0 0 0\n", "ends early")]
    [InlineData("valnevo", "not a build", "VALNEVO")]
    public void BrokenFilesSayWhy(string ext, string text, string why)
    {
        var path = Path.Combine(Dir(), "bad." + ext);
        File.WriteAllText(path, text);
        // Load must throw, and the message must contain the word naming what was wrong.
        Assert.Contains(why, Assert.ThrowsAny<Exception>(() => Importer.Load(path)).Message);
    }
}
