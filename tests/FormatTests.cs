namespace TeldeTec.Tests;

public class FormatTests
{
    static string Dir() { var d = Path.Combine(Path.GetTempPath(), "tt-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    static List<Part> Build() => [new Part { Name = "A", Pos = new V3(0, 1, 0), Color = Color.FromArgb(200, 30, 40) },
        new Part { Name = "B", Shape = Shape.Cylinder, Pos = new V3(4, 1, 0), Color = Color.FromArgb(20, 30, 240), Bend = 45 }];

    [Fact]
    public void SelfTestWritesItsLog()
    {
        var d = Dir();
        typeof(MainForm).Assembly.EntryPoint!.Invoke(null, [new[] { "--selftest", d }]);
        var log = File.ReadAllText(Path.Combine(d, "log.txt"));
        int tris = int.Parse(System.Text.RegularExpressions.Regex.Match(log, @"obj: .* tris=(\d+)").Groups[1].Value);
        foreach (var f in new[] { "stl", "glb", "ply" }) Assert.Contains($"{f}: ", log);
        Assert.Equal(4, System.Text.RegularExpressions.Regex.Matches(log, $@"tris={tris} scaled=0").Count);
        Assert.Contains("tubeHole=False tubeRim=True", log);
        Assert.Contains("rounded corner empty=True", log);
        Assert.Contains("roundtrip=19/19 bend=90 round=0.5", log);
    }

    [Theory, InlineData("obj"), InlineData("stl"), InlineData("glb"), InlineData("ply")]
    public void EachExportReadsBack(string ext)
    {
        var ps = Build(); var path = Path.Combine(Dir(), "t." + ext);
        var w = typeof(Exporter).GetMethod(ext == "obj" ? "Obj" : ext == "stl" ? "Stl" : ext == "glb" ? "Glb" : "Ply")!;
        w.Invoke(null, [path, ps]);
        var gs = Importer.Load(path);
        Assert.Equal(ps.Sum(p => p.Tris.Count) * 3, gs.Sum(g => g.Tri.Count));
        var all = gs.SelectMany(g => g.Tri).ToList();
        Assert.Equal(ps.SelectMany(Exporter.World).SelectMany(t => t.Take(3)).Aggregate(V3.Max).X, all.Aggregate(V3.Max).X, 3);
        if (ext != "stl") Assert.Contains(gs, g => g.Color == Color.FromArgb(20, 30, 240));
    }

    [Fact]
    public void ValnevoKeepsEveryField()
    {
        var ps = Build();
        ps[1].Text = "a\\nb"; ps[1].Locked = true; ps[1].R = M3.FromEuler(new V3(0, 90, 0)); ps[1].BendAxis = BendAxis.Z;
        ps.Add(Importer.ToParts([new ImportGroup { Tri = [new V3(0, 0, 0), new V3(1, 0, 0), new V3(0, 1, 0)] }], V3.Zero, out _)[0]);
        var back = MainForm.Deserialize(MainForm.Serialize(ps).Split('\n'));
        Assert.Equal(MainForm.Serialize(ps), MainForm.Serialize(back));
        Assert.Equal(Shape.Mesh, back[2].Shape);
        Assert.Single(back[2].Mesh!.Tris);
    }

    [Fact]
    public void ToPartsScalesBothWays()
    {
        ImportGroup G(float s) => new() { Tri = [new V3(0, 0, 0), new V3(s, 0, 0), new V3(0, s, s)] };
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
        Assert.Contains(why, Assert.ThrowsAny<Exception>(() => Importer.Load(path)).Message);
    }
}
