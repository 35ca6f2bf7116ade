using System.Runtime.InteropServices;

namespace TeldeTec;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // These modes return before LoadLanguageSetting and ApplicationConfiguration run, so each
        // sets up only what it needs. --selftest needs exactly two arguments, while --shot takes
        // an optional third "pl".
        if (args.Length == 2 && args[0] == "--selftest") { SelfTest(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--shot") { Shots(args[1], args.Length > 2 && args[2] == "pl"); return; }
        if (args.Length == 2 && args[0] == "--smoketest") { Smoke(args[1]); return; }
        MainForm.LoadLanguageSetting();
        ApplicationConfiguration.Initialize();
        // Unhandled UI-thread exceptions are shown in a message box rather than ending the
        // process.
        Application.ThreadException += (s, e) => { MessageBox.Show(e.Exception.ToString(), "TeldeTec"); };
        // Any first argument goes to MainForm; with no arguments it gets null.
        Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
    }

    static void SelfTest(string dir)
    {
        var log = new System.Text.StringBuilder();
        var ps = new List<Part>();
        // x is incremented before the modulo is taken, so shape n gets material (n+1) % 28 and
        // sits 3 units further along X.
        int x = 0;
        foreach (Shape s in Enum.GetValues(typeof(Shape)))
            ps.Add(new Part { Shape = s, Name = s + "1", Pos = new V3(x++ * 3, 1, 0),
                R = M3.FromEuler(new V3(10, 20, 30)), Material = (Material)(x % 28) });
        // The names "Rounded" and "Bent" are looked up later by the checks and by Valnevo, so they
        // must stay in step.
        ps.Add(new Part { Shape = Shape.Block, Name = "Rounded", Round = 0.5f, Size = new V3(3, 2, 2) });
        ps.Add(new Part { Shape = Shape.Cylinder, Name = "RoundCyl", Round = 0.4f });
        ps.Add(new Part { Shape = Shape.Block, Name = "Bent", Bend = 90, Size = new V3(8, 1, 1) });
        ps.Add(new Part { Shape = Shape.Block, Name = "Twisted", Twist = 180, Size = new V3(1, 6, 1) });
        ps.Add(new Part { Shape = Shape.Cylinder, Name = "Tapered", Taper = 30 });
        // All four files must be written before the import loop below reads them back from the
        // same folder.
        Exporter.Obj(Path.Combine(dir, "t.obj"), ps);
        Exporter.Stl(Path.Combine(dir, "t.stl"), ps);
        Exporter.Glb(Path.Combine(dir, "t.glb"), ps);
        Exporter.Ply(Path.Combine(dir, "t.ply"), ps);
        // Full import path: every format run through Load -> ToParts the way the app does.
        foreach (var ext in new[] { "obj", "stl", "glb", "ply" })
        {
            var p = Importer.Load(Path.Combine(dir, "t." + ext));
            var ip = Importer.ToParts(p, V3.Zero, out int sc);
            log.AppendLine($"{ext}: groups={p.Count} parts={ip.Count} tris={ip.Sum(q => q.Tris.Count)} scaled={sc}");
        }

        // tube has no capped face: a ray through the hole must MISS, not drill in as a box
        var tube = new Part { Shape = Shape.Tube, Size = new V3(2, 2, 2) };
        // A ray down the axis of a 2-unit tube passes through the open centre; the one at x=0.8
        // falls inside the radius of 1 and should strike the rim.
        bool th = tube.Raycast(new V3(0, 5, 0), new V3(0, -1, 0), out float tt, out V3 _);
        log.AppendLine($"tubeHole={th} tubeRim={tube.Raycast(new V3(0.8f, 5, 0), new V3(0, -1, 0), out tt, out _)} t={tt}");

        // bent: log the bounds and triangle count of the deformed block.
        var bentPart = ps.First(p => p.Name == "Bent");
        log.AppendLine($"bent bounds {bentPart.Geo.Min.X:0.00},{bentPart.Geo.Min.Y:0.00} .. " +
                       $"{bentPart.Geo.Max.X:0.00},{bentPart.Geo.Max.Y:0.00} tris={bentPart.Geo.Tris.Count}");

        // rounded corner must genuinely be empty: a ray straight down just inside the box's corner has to
        // miss. This is what makes round mean corner radius, not display only.
        var rnd = ps.First(p => p.Name == "Rounded");
        // The points 1.49 and 0.99 lie just inside the 1.5 and 1 half-extents of the 3x2x2 block,
        // inside the 0.5 corner radius.
        bool miss = !rnd.Raycast(new V3(1.49f, 5, 0.99f), new V3(0, -1, 0), out _, out _);
        log.AppendLine($"rounded corner empty={miss} tris={rnd.Geo.Tris.Count}");

        // Reports restored/original part counts plus the Bend and Round values after serialising.
        log.AppendLine("roundtrip=" + new Valnevo().Check(ps));
        // average luminance of every material's surface generator
        foreach (Material m in Enum.GetValues(typeof(Material)))
        {
            var l = Materials.Lum(m);
            log.Append($"{m}:{l.Average():0.00} ");
        }
        // The log is written only at the end, so an exception earlier leaves no log.txt.
        File.WriteAllText(Path.Combine(dir, "log.txt"), log.ToString());
    }

    /// <summary>Run the real app on its default scene and fail loudly if anything throws during startup.</summary>
    static void Smoke(string result)
    {
        MainForm.TestMode = true;
        MainForm.LoadLanguageSetting();
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        var f = new MainForm(null);
        // The form closes 4 s after it is first shown, and that close ends Application.Run.
        var t = new System.Windows.Forms.Timer { Interval = 4000 };
        t.Tick += (s, e) => { t.Stop(); File.WriteAllText(result, "ok " + f.Text + " msaa=" + GLView.Multisampled); f.Close(); };
        f.Shown += (s, e) => t.Start();
        // Exit code 1 lets a calling script detect failure without reading the file.
        Application.ThreadException += (s, e) => { File.WriteAllText(result, "error " + e.Exception); Environment.Exit(1); };
        Application.Run(f);
    }

    /// <summary>Unattended documentation rendering. Positions a fixed window at a known place on the primary monitor
    /// and captures each panel; --shot also accepts a mode ("pl") which renders a second language's documentation
    /// shots, so every panel in the README is actually in the language it is meant for.</summary>
    static void Shots(string dir, bool polish)
    {
        MainForm.TestMode = true;
        MainForm.NoInput = true;   // never acquire an exclusive pointer grab when capturing unattended
        L.Polish = polish; // before any window exists, so every label is built in the right language
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        var suffix = polish ? "-pl" : "";
        // A fixed position and client size keep every capture the same dimensions.
        var f = new MainForm(null) { StartPosition = FormStartPosition.Manual, Location = new Point(40, 0) };
        f.ClientSize = new Size(1760, 990);
        int step = 0;
        // Steps 2, 5, 8 and 11 have no case, so each scene or theme change gets an extra 1.4 s
        // tick before it is captured.
        var t = new System.Windows.Forms.Timer { Interval = 1400 };
        // Capture from the live window: the window is kept on top and at a known position,
        // so CopyFromScreen grabs exactly what the user sees.
        void Cap(string name)
        {
            // The window is topmost and active so no other window covers the screen region being
            // copied.
            f.TopMost = true; f.Activate();
            var r = f.RectangleToScreen(f.ClientRectangle);
            using var bmp = new Bitmap(r.Width, r.Height);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
        }
        t.Tick += (s, e) =>
        {
            switch (++step)
            {
                case 1: f.ThemeForShot(false); f.DemoScene(0); break;
                case 3: Cap("app-dark" + suffix + ".png"); f.RequestShot(Path.Combine(dir, "scene" + suffix + ".png")); break;
                case 4: f.ThemeForShot(true); break;
                case 6: Cap("app-light" + suffix + ".png"); break;
                case 7: f.ThemeForShot(false); f.DemoScene(1); break;
                case 9: f.RequestShot(Path.Combine(dir, "materials" + suffix + ".png")); break;
                case 10: f.DemoScene(2); break;
                case 12: Cap("curves-app" + suffix + ".png"); f.RequestShot(Path.Combine(dir, "curves" + suffix + ".png")); break;
                case 13:
                    // The swatch file names carry no language suffix, so only the non-pl run
                    // writes them.
                    if (!polish)
                        foreach (Material m in Enum.GetValues(typeof(Material)))
                        {
                            using var bmp = Materials.Tinted(m, Materials.Info[m].Natural, 160);
                            bmp.Save(Path.Combine(dir, "mat-" + m.ToString().ToLowerInvariant() + ".png"));
                        }
                    break;
                case 14:
                    t.Stop(); f.Close(); break;
            }
        };
        f.Shown += (s, e) => { f.TopMost = true; t.Start(); };
        // Errors are appended and do not stop the run, so later shots are still attempted.
        Application.ThreadException += (s, e) => File.AppendAllText(Path.Combine(dir, "shot-error.txt"), e.Exception + Environment.NewLine);
        Application.Run(f);
    }

    class Valnevo
    {
        public string Check(List<Part> ps)
        {
            string txt = MainForm.Serialize(ps);
            // Deserialize takes separate lines, so the text is split on '\n'.
            var back = MainForm.Deserialize(txt.Split('\n'));
            var b = back.First(p => p.Name == "Bent");
            return $"{back.Count}/{ps.Count} bend={b.Bend} round={back.First(p => p.Name == "Rounded").Round}";
        }
    }
}
