/*
 * Tests that run the app's command-line jobs through its own entry point, and that check window
 * behaviour on forms from Win.Open: undo, redo and the history list, property-grid edits as undo
 * steps, Polish text and the light theme, rendered pixels, and sign font sizing.
 */
namespace TeldeTec.Tests;

public class WindowTests
{
    /// <summary>
    /// Calls the app assembly's entry point, so these jobs run the same path as the executable.
    /// </summary>
    static void Main(params string[] a) => typeof(MainForm).Assembly.EntryPoint!.Invoke(null, [a]);

    [Fact]
    public void SmokeJobStartsTheWindow()
    {
        var r = Path.Combine(Win.Temp(), "r.txt");
        Main("--smoketest", r);
        Assert.StartsWith("ok TeldeTec — ", File.ReadAllText(r));
    }

    [Fact]
    public void ShotJobWritesEveryImage()
    {
        var d = Win.Temp();
        Main("--shot", d);
        Assert.False(File.Exists(Path.Combine(d, "shot-error.txt")));
        // Each named image must be over 1000 bytes, and the material set must have exactly 28
        // files.
        foreach (var n in new[] { "app-dark", "app-light", "curves-app", "scene", "materials", "curves" }) Assert.True(new FileInfo(Path.Combine(d, n + ".png")).Length > 1000, n);
        Assert.Equal(28, Directory.GetFiles(d, "mat-*.png").Length);
        using var dark = new Bitmap(Path.Combine(d, "app-dark.png")); using var light = new Bitmap(Path.Combine(d, "app-light.png"));
        // At a third of the width and row 80, the light image must be brighter than the dark one
        // by more than 0.3.
        Assert.True(light.GetPixel(light.Width / 3, 80).GetBrightness() > dark.GetPixel(dark.Width / 3, 80).GetBrightness() + 0.3f);
    }

    [Fact]
    public void UndoRedoAndHistory()
    {
        var f = Win.Open(Win.Block(0));
        f.Select([f.parts[0]]);
        f.Nudge(new V3(1, 0, 0)); f.Delete();
        Assert.Empty(f.parts);
        Assert.Equal(["New build", "Nudge", "Delete"], f.history.Items.Cast<string>());
        // Undoing the delete brings the part back at x 1, where the nudge left it.
        f.Undo();
        Assert.Equal(1, f.parts[0].Pos.X);
        f.Redo(); Assert.Empty(f.parts);
        // Going to entry 0 restores the first state and leaves both later steps on the redo stack.
        f.GoTo(0);
        Assert.Equal(0, f.parts[0].Pos.X);
        Assert.Equal(2, f.redo.Count);
        f.GoTo(1); f.Select([f.parts[0]]);
        // Seventy more steps give more entries than the list shows, so its oldest ones fold into a
        // single "(older steps)" row.
        for (int i = 0; i < 70; i++) f.Nudge(V3.Up);
        Assert.Equal("(older steps)", f.history.Items[0]);
        f.Close();
    }

    [Fact]
    public void PropertyEditIsAnUndoStep()
    {
        var f = Win.Open(Win.Block(0), new Part { Shape = Shape.Text, Name = "T" });
        f.Select([.. f.parts]);
        Assert.IsType<TextPartProps>(f.props.SelectedObjects[1]);
        ((PartProps)f.props.SelectedObjects[0]).SX = 5;
        ((TextPartProps)f.props.SelectedObjects[1]).TextSize = 500;
        Assert.Equal((5f, 100f), (f.parts[0].Size.X, f.parts[1].TextSize));
        Assert.Equal("Edit properties", f.undo[^1].Label);
        // Two undos are needed, so each property set is its own step; the values return to a width
        // of 2 and a text size of 70.
        f.Undo(); f.Undo();
        Assert.Equal((2f, 70f), (f.parts[0].Size.X, f.parts[1].TextSize));
        ((PartProps)f.props.SelectedObjects[0]).Shape = Shape.Text;
        Win.Pump();
        Assert.IsType<TextPartProps>(f.props.SelectedObjects[0]);
        f.Close();
    }

    [Fact]
    public void LanguageAndTheme()
    {
        // L.Polish is static; the finally block resets it so that later tests run in English.
        L.Polish = true;
        try
        {
            var pl = Win.Open();
            pl.DemoScene(0);
            Assert.Equal("Plik", pl.menu.Items[0].Text);
            Assert.Contains(pl.parts, p => p.Name == "Podłoga");
            Assert.Equal("Budowla demonstracyjna", pl.history.Items[0]);
            // Switching language also stores the choice in the shared settings.
            pl.SetLanguage(false);
            Assert.False(MainForm.S.Polish);
            pl.Close();
        }
        finally { L.Polish = false; }
        var f = Win.Open();
        // The corner pixel shows the view background: first the form's Back colour, then (236,
        // 238, 242) for the light theme.
        using (var b = f.Frame()) Assert.Equal(f.Back.ToArgb(), b.GetPixel(2, 2).ToArgb());
        f.ThemeForShot(true);
        using (var b = f.Frame()) Assert.Equal(Color.FromArgb(236, 238, 242).ToArgb(), b.GetPixel(2, 2).ToArgb());
        f.ThemeForShot(false); f.Close();
    }

    [Fact]
    public void RenderedFrameShowsThePartWhereItStands()
    {
        var p = Win.Block(-3); p.Color = Color.FromArgb(220, 20, 20);
        var f = Win.Open(p);
        // With the grid and shadows off, a pixel is either the part or the background.
        MainForm.S.Grid = MainForm.S.Shadows = false;
        using var b = f.Frame();
        // 0.9 along (0, 1, 1) from the centre lands at y 1.9 and z 0.9, inside the front face near
        // its top edge.
        var at = f.Px(p.Pos + new V3(0, 1, 1) * 0.9f);
        var c = b.GetPixel(at.X, at.Y);
        Assert.True(c.R > 80 && c.R > 2 * c.G && c.R > 2 * c.B, c.ToString());
        var away = f.Px(new V3(3, 1, 0));
        Assert.Equal(f.Back.ToArgb(), b.GetPixel(away.X, away.Y).ToArgb());
        f.Close();
    }

    [Fact]
    public void LongSignTextStillFits()
    {
        // "\\n" is a literal backslash followed by n, which the split below also uses as the line
        // break.
        var p = new Part { Shape = Shape.Text, Size = new V3(6, 2, 0.4f), Text = "A much longer text than fits\\nand a second line", TextSize = 100 };
        using var b = new Bitmap(512, 170);
        using var g = Graphics.FromImage(b);
        using var font = MainForm.SignFont(p, g, b.Size);
        // Every line must fit the bitmap's width, and the font must end up below half its 170 px
        // height.
        Assert.All(p.Text.Split(["\\n"], StringSplitOptions.None), l => Assert.True(g.MeasureString(l, font).Width <= b.Width));
        Assert.True(font.Size < 170 / 2f);
        p.Text = "Hi";
        using var big = MainForm.SignFont(p, g, b.Size);
        // A short text gets a font more than twice as large.
        Assert.True(big.Size > font.Size * 2);
    }
}
