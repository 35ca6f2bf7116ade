/*
 * Drives a MainForm through file and edit commands and checks the outcome: saving and reopening,
 * autosave recovery, mesh import and export, and edit commands with their history entries. Each
 * test opens a window through Open, which replaces the form's Ask prompt so no dialog blocks,
 * records each prompt text and answers Yes only to a first prompt that mentions autosave. Tests
 * then compare Serialize output, the history list, the title, the toast label and the recorded
 * prompts, and close every form they opened.
 */
namespace TeldeTec.Tests;

public class FileTests
{
    /// <summary>
    /// Returns the form together with the list of prompt texts it raised, so tests can assert how
    /// many prompts appeared and what they said.
    /// </summary>
    static (MainForm f, List<string> said) Open(params Part[] ps)
    {
        var f = Win.Open(ps); var said = new List<string>();
        // Yes is given only when the very first prompt contains "autosaved", so a recovery offer
        // is accepted once and any later prompt, such as an error message, gets No.
        f.Ask = t => { said.Add(t); return said.Count == 1 && t.Contains("autosaved") ? DialogResult.Yes : DialogResult.No; };
        return (f, said);
    }

    [Fact]
    public void SaveThenOpenGivesTheSameBuild()
    {
        var (f, _) = Open(Win.Block(0), new Part { Shape = Shape.Text, Text = "x", Bend = 30 });
        var path = Path.Combine(Win.Temp(), "house.valnevo");
        f.Nudge(V3.Up);
        Assert.True(f.Save(false, path));
        // The title holds the file name without its extension and without the " *" that the
        // recovery test expects for an unsaved build.
        Assert.Equal("TeldeTec — house", f.Text);
        var g = new MainForm(path);                      // as started with the file on the command line
        // Comparing serialized text checks every saved field at once instead of part by part.
        Assert.Equal(MainForm.Serialize(f.parts), MainForm.Serialize(g.parts));
        // The saved path goes to the front of the recent list in the shared settings S, and the
        // reopened form starts its history with "Opened".
        Assert.Equal((path, "Opened"), (MainForm.S.Recent[0], g.history.Items[0]));
        f.Close(); g.Close();
    }

    [Fact]
    public void AutosaveIsRecoveredAtTheNextStart()
    {
        var (f, _) = Open(Win.Block(0));
        f.Select([f.parts[0]]); f.Duplicate();
        f.Autosave();
        // Dir is static, so it is captured here and restored after opening the second form in case
        // that changed it; g must read the autosave that f wrote.
        var dir = MainForm.Dir;
        var (g, said) = Open();
        MainForm.Dir = dir;
        g.RecoverAutosave();
        // One prompt means the recovery offer was the only question, and Open's handler answered
        // it Yes.
        Assert.Single(said);
        Assert.Equal(MainForm.Serialize(f.parts), MainForm.Serialize(g.parts));
        Assert.Equal("Recovered autosave", g.history.Items[0]);
        // Recovery deletes the autosave file, and the title gains " *" because the recovered build
        // is not saved yet.
        Assert.False(File.Exists(MainForm.AutosaveFile));
        Assert.EndsWith(" *", g.Text);
        f.Close(); g.Close();
    }

    [Fact]
    public void ImportPutsTheModelInAsOneStep()
    {
        var (f, said) = Open(Win.Block(0));
        var path = Path.Combine(Win.Temp(), "big.stl");
        // A single facet spanning 900 units, beyond the 200 limit checked below, forces the import
        // to scale down.
        File.WriteAllText(path, "solid x\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 900 0 0\nvertex 0 900 0\nendloop\nendfacet\nendsolid\n");
        f.Import(path);
        Assert.Equal(2, f.parts.Count);
        Assert.Equal([f.parts[1]], f.sel);
        Assert.True(f.parts[1].Size.X <= 200);
        Assert.Equal("Imported big.stl (scaled down to fit)", f.stToast.Text);
        // A single Undo removes the whole import, which shows it was recorded as one history step.
        f.Undo(); Assert.Single(f.parts);
        // An STL with no facets produces a prompt instead of a part.
        File.WriteAllText(path, "solid empty\nendsolid\n");
        f.Import(path);
        Assert.StartsWith("Nothing to import in", said.Single());
        f.Close();
    }

    [Fact]
    public void SampleHouseAndImportLandOnTheGroundAhead()
    {
        var (f, _) = Open(Win.Block(-150), Win.Block(150));
        f.FocusSelection();                              // the camera frames the whole build from high up
        f.InsertHouse();
        // The two starting blocks plus fourteen house parts give sixteen, and every inserted part
        // stays selected.
        Assert.Equal(16, f.parts.Count);
        Assert.Equal(f.parts.Skip(2), f.sel);
        Assert.Equal(["New build", "Insert house"], f.history.Items.Cast<string>());
        // The lowest bottom face among the inserted parts must sit at height 0 to three decimals,
        // and a positive dot product with Fwd puts their center in front of the camera.
        Assert.Equal(0, f.sel.Min(p => p.Pos.Y - p.HalfExtentWorld(1)), 3);
        Assert.True(V3.Dot(f.Center(f.sel) - f.cam, f.Fwd) > 0);
        var path = Path.Combine(Win.Temp(), "small.stl");
        File.WriteAllText(path, "solid x\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 2 0 0\nvertex 0 2 0\nendloop\nendfacet\nendsolid\n");
        f.Import(path);
        var m = f.sel.Single();
        Assert.Equal(0, m.Pos.Y - m.Size.Y / 2, 3);
        Assert.True(V3.Dot(m.Pos - f.cam, f.Fwd) > 0);
        f.Close();
    }

    [Fact]
    public void ExportOfTheSelectionOnly()
    {
        var (f, _) = Open(Win.Block(0), new Part { Shape = Shape.Sphere, Pos = new V3(5, 1, 0) });
        f.Select([f.parts[1]]);
        var path = Path.Combine(Win.Temp(), "sel.stl");
        // The last argument picks the selection alone or every part; reading the file back counts
        // three vertices per triangle.
        Assert.True(f.Export(path, 2, true));
        Assert.Equal(f.parts[1].Tris.Count * 3, Importer.Load(path).Single().Tri.Count);
        Assert.True(f.Export(path, 2, false));
        Assert.Equal(f.parts.Sum(p => p.Tris.Count) * 3, Importer.Load(path).Single().Tri.Count);
        f.Close();
    }

    [Fact]
    public void EditCommands()
    {
        var (f, _) = Open(Win.Block(0, 5));
        // A 4×2×2 box makes each turn visible as the 4-unit length moving to another world axis.
        var p = f.parts[0]; p.Size = new V3(4, 2, 2);
        f.Select([p]);
        f.Copy(); f.Paste();
        Assert.Equal(2, f.parts.Count); Assert.NotSame(p, f.sel[0]);
        f.Duplicate();
        Win.Near(new V3(1, 5, 0), f.parts[2].Pos);
        f.Select([.. f.parts.Skip(1)]); f.Delete();
        Assert.Equal([p], f.parts);
        f.Select([p]);
        f.Turn(1, "Rotate 90°");
        // Turning about axis 1 puts the 4-unit length along Z; tilting about axis 0 then moves it
        // to Y.
        Assert.Equal(4, p.HalfExtentWorld(2) * 2, 3);
        f.Turn(0, "Tilt 90°");
        Assert.Equal(4, p.HalfExtentWorld(1) * 2, 3);
        // With a Y extent of 4, dropping to the ground leaves the center at height 2.
        f.Drop();
        Assert.Equal(2, p.Pos.Y, 3);
        // The up nudge at the default step takes Y from 2 to 3; with the step set to 0.5, the
        // sideways nudge moves X by 0.5.
        f.Nudge(V3.Up); f.gridStep = 0.5f; f.Nudge(new V3(1, 0, 0));
        Win.Near(new V3(0.5f, 3, 0), p.Pos);
        p.Bend = 40; p.Taper = 50; f.ResetCurves();
        Assert.Equal((0f, 100f), (p.Bend, p.Taper));
        f.ToggleLock();
        Assert.True(p.Locked); Assert.Equal("Locked", f.stToast.Text);
        // Each command adds one named history entry, and the two nudges stay separate entries.
        Assert.Equal(["New build", "Paste", "Duplicate", "Delete", "Rotate 90°", "Tilt 90°", "Drop to ground", "Nudge", "Nudge", "Reset curves", "Lock"], f.history.Items.Cast<string>());
        f.Close();
    }

    [Fact]
    public void BrokenFilesAndEmptyExportsSayWhy()
    {
        var (f, said) = Open(Win.Block(0));
        var bad = Path.Combine(Win.Temp(), "bad.valnevo");
        File.WriteAllText(bad, "VALNEVO 1\n{\"Pos\": [1, 2\n");
        // Errors are reported through Ask instead of thrown: a truncated build file, a .ply path
        // that was never written, and an export of the empty build left by NewBuild.
        Assert.False(f.OpenFile(bad));
        f.Import(Path.ChangeExtension(bad, ".ply"));
        f.NewBuild();
        Assert.False(f.Export(Path.Combine(Win.Temp(), "x.obj"), 0, false));
        Assert.StartsWith("Could not open file:", said[0]);
        Assert.StartsWith("Could not import file:", said[1]);
        Assert.Equal("There is nothing to export yet — place some parts first.", said[2]);
        f.Close();
    }
}
