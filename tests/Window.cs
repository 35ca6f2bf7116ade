/*
 * Opens the real form in test mode for each test, using a new temp data folder, the given parts
 * loaded as "New build", fixed settings and a fixed camera. Extension methods then turn world
 * points into pixel input or a saved frame. The settings are static on MainForm.S, so they carry
 * over between forms and are reset after each open.
 */
namespace TeldeTec.Tests;

/// <summary>Opens the real window in TestMode, on a build of the test's own, with its data folder in temp.</summary>
static class Win
{
    internal static MainForm Open(params Part[] ps)
    {
        MainForm.TestMode = true;
        // TestMode and Dir are static and are set before the form is built.
        MainForm.Dir = Temp();
        var f = new MainForm(null) { ClientSize = new Size(1100, 700) };
        f.Show(); Pump();
        f.SetBuild([.. ps], "New build", null);
        // Set after the build loads, so each test starts with the grid and shadows on and the
        // wireframe off, whatever earlier tests left.
        MainForm.S.Grid = MainForm.S.Shadows = true; MainForm.S.Wire = false;
        // The screen points that tests derive with ToScreen depend on this camera.
        f.LookAt(new V3(0, 8, 16), V3.Zero);
        return f;
    }
    /// <summary>
    /// A GUID name gives each call its own empty folder.
    /// </summary>
    internal static string Temp() { var d = Path.Combine(Path.GetTempPath(), "tt-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Four rounds of message handling with short sleeps let the form show, lay out and paint.
    /// </summary>
    internal static void Pump() { for (int i = 0; i < 4; i++) { Application.DoEvents(); Thread.Sleep(5); } }
    /// <summary>
    /// Blocks have the default size and stand at y 1, resting on the ground plane.
    /// </summary>
    internal static Part Block(float x, float y = 1, float z = 0) => new() { Pos = new V3(x, y, z), Name = "B" + x };
    internal static void Near(V3 e, V3 a) { Assert.Equal(e.X, a.X, 3); Assert.Equal(e.Y, a.Y, 3); Assert.Equal(e.Z, a.Z, 3); }
    internal static Point Px(this MainForm f, V3 p) => Point.Round(f.ToScreen(p));
    /// <summary>
    /// Modifier keys apply only to the release.
    /// </summary>
    internal static void ClickAt(this MainForm f, V3 at, Keys mods = Keys.None) { var p = f.Px(at); f.Press(p, MouseButtons.Left); f.Release(p, mods); }
    /// <summary>Drags from a pixel by a screen vector.</summary>
    internal static void DragBy(this MainForm f, PointF from, PointF by, Keys mods = Keys.None)
    {
        var a = Point.Round(from);
        f.Press(a, MouseButtons.Left);
        // Passes through the halfway point first, truncated to whole pixels, then ends at the
        // rounded full vector.
        f.Drag(new Point(a.X + (int)(by.X / 2), a.Y + (int)(by.Y / 2)), mods);
        var b = new Point(a.X + (int)MathF.Round(by.X), a.Y + (int)MathF.Round(by.Y));
        f.Drag(b, mods); f.Release(b, mods);
    }
    /// <summary>The viewport as the next frame draws it.</summary>
    internal static Bitmap Frame(this MainForm f)
    {
        // Each frame goes to a new temp folder, so earlier files are never read back.
        var path = Path.Combine(Temp(), "f.png");
        f.RequestShot(path); f.view.Refresh(); Pump();
        using var b = new Bitmap(path);
        // The copy is returned so that the file-backed bitmap can be disposed.
        return new Bitmap(b);
    }
}
