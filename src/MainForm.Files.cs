/*
 * Edit commands on the selection, build files, autosave and recovery, import, export and
 * screenshots for the main window. Every change to parts is wrapped in BeginEdit and AfterEdit,
 * giving one undo step per command, and commands return early, before either call, when there is
 * nothing to act on. Every question goes through Message, so tests can answer with Ask and
 * TestMode never blocks on a real box. The autosave file in Dir is written each minute while there
 * are unsaved changes, offered back when the window is shown, and deleted on a normal close.
 */
using System.IO;

namespace TeldeTec;

// Edit commands, files, autosave, import, export and screenshots.
partial class MainForm
{
    /// <summary>
    /// Static, so every window in the process shares one clipboard. It holds clones, so later edits
    /// to the originals do not change what gets pasted.
    /// </summary>
    internal static List<Part> clip = [];
    /// <summary>
    /// Started only outside TestMode. Each tick writes only while there are unsaved changes.
    /// </summary>
    readonly System.Windows.Forms.Timer autosave = new() { Interval = 60_000 };
    internal static string AutosaveFile => Path.Combine(Dir, "autosave.valnevo");
    const string Ext = ".valnevo";
    /// <summary>Answers the dialogs in tests: null shows the real one (TestMode: answers No).</summary>
    internal Func<string, DialogResult>? Ask;

    void InitFiles()
    {
        autosave.Tick += (s, e) => Autosave();
        if (!TestMode) autosave.Start();
        DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // Each dropped file is handled on its own: build files replace the build, and anything
        // else is imported.
        DragDrop += (s, e) => { foreach (var f in (string[])e.Data.GetData(DataFormats.FileDrop)) DropFile(f); };
        // Closing is cancelled when the user cancels the save prompt or the save fails.
        FormClosing += (s, e) => { if (!ConfirmDiscard()) e.Cancel = true; };
        // The autosave is removed on a normal close, so finding one at start-up means this handler
        // did not delete it last time.
        FormClosed += (s, e) => { if (!TestMode) try { File.Delete(AutosaveFile); } catch (IOException) { } };
        ShotSaved = (path, err) => { if (err == null) Toast(L.T("Screenshot saved:") + " " + path); else Error("Screenshot failed", err); };
        // Recovery waits for Shown so the question appears over the visible window.
        Shown += (s, e) => { if (!TestMode) RecoverAutosave(); };
    }

    /// <summary>
    /// A test hook answers first if set; TestMode then answers No; otherwise the real message box
    /// is shown.
    /// </summary>
    DialogResult Message(string text, MessageBoxButtons b, string title = "TeldeTec") => Ask?.Invoke(text) ?? (TestMode ? DialogResult.No : MessageBox.Show(this, text, title, b));
    void Error(string what, Exception e) => Message(L.T(what) + "\n" + e.Message, MessageBoxButtons.OK);

    // ---- edit ----
    internal void Copy() { if (sel.Count == 0) return; clip = [.. sel.Select(p => p.Clone())]; Toast(L.T("Copied")); }
    /// <summary>
    /// Pasted parts land exactly where they were copied. They are cloned again, so pasting twice
    /// gives independent parts.
    /// </summary>
    internal void Paste() => AddCopies(clip, "Paste", V3.Zero);
    /// <summary>
    /// Duplicates are offset along X by one grid step, or by 1 when the grid is off.
    /// </summary>
    internal void Duplicate() => AddCopies(sel, "Duplicate", new V3(gridStep > 0 ? gridStep : 1, 0, 0));
    void AddCopies(List<Part> from, string label, V3 offset)
    {
        if (from.Count == 0) return;
        BeginEdit(label);
        var ps = from.Select(p => { var c = p.Clone(); c.Pos += offset; return c; }).ToList();
        parts.AddRange(ps); sel = ps; AfterEdit(); SelChanged();
    }
    internal void Delete() { if (sel.Count == 0) return; BeginEdit("Delete"); parts.RemoveAll(sel.Contains); sel = []; AfterEdit(); SelChanged(); }
    internal void SelectAll() => Select([.. parts.Where(p => !p.Locked)]);
    /// <summary>Rotate 90° (Y, axis 1) or tilt 90° (X, axis 0) about the selection's centre.</summary>
    internal void Turn(int axis, string label)
    {
        if (sel.Count == 0) return;
        BeginEdit(label);
        var c = Center(sel); var r = M3.Rot(axis, MathF.PI / 2);
        // Each part turns in place while its position swings around the common centre, so the
        // selection turns as one rigid group.
        foreach (var p in sel) { p.R = M3.Clean(M3.Mul(r, p.R)); p.Pos = c + M3.Apply(r, p.Pos - c); }
        AfterEdit();
    }
    internal void ToggleLock()
    {
        if (sel.Count == 0) return;
        // Everything gets locked unless every selected part is already locked. Example: with two
        // of three locked, all three become locked.
        bool lk = !sel.All(p => p.Locked);
        BeginEdit(lk ? "Lock" : "Unlock");
        foreach (var p in sel) p.Locked = lk;
        AfterEdit(); Toast(L.T(lk ? "Locked" : "Unlocked"));
    }
    /// <summary>Each selected part comes down to rest on the ground.</summary>
    internal void Drop()
    {
        if (sel.Count == 0) return;
        BeginEdit("Drop to ground");
        // Sets Y so the lowest rotated mesh vertex rests at height 0; X and Z stay. Example: a
        // lowest vertex at -0.5 after rotation gives Pos.Y = 0.5.
        foreach (var p in sel) p.Pos.Y = -p.Tris.SelectMany(t => t.Take(3)).Min(v => M3.Apply(p.R, v).Y);
        AfterEdit();
    }
    internal void ResetCurves()
    {
        if (sel.Count == 0) return;
        BeginEdit("Reset curves");
        // Sets the neutral values: no round, bend or twist, and taper at 100.
        foreach (var p in sel) { p.Round = p.Bend = p.Twist = 0; p.Taper = 100; }
        AfterEdit();
    }
    internal void Nudge(V3 dir)
    {
        if (sel.Count == 0) return;
        BeginEdit("Nudge");
        // Moves one grid step per press, or 0.25 when the grid is off.
        foreach (var p in sel) p.Pos += dir * (gridStep > 0 ? gridStep : 0.25f);
        AfterEdit();
    }

    // ---- files ----
    string Filter => $"{L.T("TeldeTec build")} (*{Ext})|*{Ext}";
    /// <summary>"Save changes to your build?" while there are unsaved changes; false when the user cancels.</summary>
    internal bool ConfirmDiscard()
    {
        if (!dirty) return true;
        var r = Message(L.T("Save changes to your build?"), MessageBoxButtons.YesNoCancel);
        // Yes counts only when the save succeeds, so a cancelled Save As dialog keeps the build
        // open. TestMode answers No, so nothing is saved there.
        return r == DialogResult.No || r == DialogResult.Yes && Save(false);
    }
    internal void NewBuild() { if (ConfirmDiscard()) { SetBuild([], "New build", null); Toast(L.T("New build")); } }
    void OpenDialog()
    {
        if (!ConfirmDiscard()) return;
        using var d = new OpenFileDialog { Filter = Filter };
        if (d.ShowDialog(this) == DialogResult.OK) OpenFile(d.FileName);
    }
    internal bool OpenFile(string path)
    {
        // Only the listed file and format errors are reported; any other exception propagates. The
        // path is folded into the message shown.
        try { SetBuild(Deserialize(File.ReadAllLines(path)), "Opened", path); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { Error("Could not open file:", new IOException(path + "\n" + e.Message)); return false; }
        Remember(path); FocusSelection(); Toast(L.T("Opened"));
        return true;
    }
    void Remember(string path)
    {
        // Keeps the most recent first with no duplicates, capped at 8 entries.
        S.Recent.Remove(path); S.Recent.Insert(0, path);
        if (S.Recent.Count > 8) S.Recent.RemoveAt(8);
        SaveSettings();
    }
    void FillRecent()
    {
        miRecent.DropDownItems.Clear();
        // The recent-file item asks before discarding, because OpenFile itself does not ask.
        foreach (var f in S.Recent) miRecent.DropDownItems.Add(f, null, (s, e) => { if (ConfirmDiscard()) OpenFile(f); });
        if (S.Recent.Count == 0) miRecent.DropDownItems.Add(new ToolStripMenuItem(L.T("(none yet)")) { Enabled = false });
    }
    /// <summary>Save, or Save As when there is no file yet or <paramref name="ask"/>; false when cancelled or failed.</summary>
    internal bool Save(bool ask, string? path = null)
    {
        // An explicit path wins. Otherwise the current file is reused, unless ask is set or the
        // build was never saved, in which case the dialog chooses the path.
        path ??= ask || file == null ? null : file;
        if (path == null)
        {
            using var d = new SaveFileDialog { Filter = Filter, FileName = file != null ? Path.GetFileName(file) : L.T("MyBuild") + Ext };
            if (d.ShowDialog(this) != DialogResult.OK) return false;
            path = d.FileName;
        }
        try { File.WriteAllText(path, Serialize(parts)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Error("Save failed", e); return false; }
        // Only after a successful write does the build take the new path and count as clean.
        file = path; dirty = false; Remember(path); Changed(); Toast(L.T("Saved"));
        return true;
    }
    internal void Autosave()
    {
        if (!dirty) return;
        // Creates Dir first. Only IO errors are swallowed, so a failed autosave does not interrupt
        // editing.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(AutosaveFile, Serialize(parts)); } catch (IOException) { }
    }
    internal void RecoverAutosave()
    {
        // Nothing to do when no autosave file exists.
        if (!File.Exists(AutosaveFile)) return;
        if (Message(L.T("TeldeTec found an autosaved build from last time.\nDo you want to recover it?"), MessageBoxButtons.YesNo, L.T("Recover build")) == DialogResult.Yes)
            try { SetBuild(Deserialize(File.ReadAllLines(AutosaveFile)), "Recovered autosave", null); dirty = true; Changed(); Toast(L.T("Recovered autosave")); }
            catch (Exception e) when (e is IOException or InvalidDataException) { Error("Could not open file:", e); }
        // The file is deleted whatever the answer or outcome, so the question comes up only once.
        try { File.Delete(AutosaveFile); } catch (IOException) { }
    }

    // ---- import / export ----
    const string Models = "*.valnevo;*.obj;*.stl;*.glb;*.gltf;*.ply";
    void ImportDialog()
    {
        using var d = new OpenFileDialog { Title = L.T("Import model into the current build"), Filter = $"{L.T("All supported models")} ({Models})|{Models}" };
        if (d.ShowDialog(this) == DialogResult.OK) Import(d.FileName);
    }
    internal void Import(string path)
    {
        List<Part> ps;
        int sc;
        // The new parts are placed around Ahead(). sc reports the scaling the importer applied:
        // positive when shrunk, negative when enlarged, zero for none.
        try { ps = Importer.ToParts(Importer.Load(path), Ahead(), out sc); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or FormatException) { Error("Could not import file:", new IOException(path + "\n" + e.Message)); return; }
        if (ps.Count == 0) { Message(L.T("Nothing to import in") + " " + Path.GetFileName(path), MessageBoxButtons.OK); return; }
        BeginEdit("Import");
        // Imported parts join the current build as one undo step and become the selection.
        parts.AddRange(ps); sel = ps; AfterEdit(); SelChanged();
        Toast(L.T("Imported") + " " + Path.GetFileName(path) + (sc > 0 ? " " + L.T("(scaled down to fit)") : sc < 0 ? " " + L.T("(scaled up to be visible)") : ""));
    }
    /// <summary>
    /// The extension is lowered first, so the comparison ignores case.
    /// </summary>
    void DropFile(string f) { if (Path.GetExtension(f).ToLowerInvariant() == Ext) { if (ConfirmDiscard()) OpenFile(f); } else Import(f); }

    /// <summary>
    /// The order matches the filter list built in ExportDialog. The dialog's FilterIndex is
    /// 1-based, so FilterIndex minus one indexes this array.
    /// </summary>
    static readonly (string key, string ext, Action<string, List<Part>> write)[] Formats =
        [("Wavefront OBJ + MTL + textures", "obj", Exporter.Obj), ("glTF binary", "glb", Exporter.Glb), ("STL for 3D printing", "stl", Exporter.Stl), ("PLY with colors", "ply", Exporter.Ply)];
    /// <summary>
    /// Shows the message and returns true when there is nothing to export.
    /// </summary>
    bool Empty(List<Part> ps) { if (ps.Count == 0) Message(L.T("There is nothing to export yet — place some parts first."), MessageBoxButtons.OK, L.T("Export")); return ps.Count == 0; }
    void ExportDialog()
    {
        // Uses the whole build when "selection only" is on but nothing is selected.
        var ps = miSelOnly.Checked && sel.Count > 0 ? sel : parts;
        if (Empty(ps)) return;
        using var d = new SaveFileDialog { Title = L.T(ps == sel ? "Export selection" : "Export whole build"), Filter = string.Join("|", Formats.Select(f => $"{L.T(f.key)} (*.{f.ext})|*.{f.ext}")),
            FileName = file != null ? Path.GetFileNameWithoutExtension(file) : L.T("MyBuild") };
        if (d.ShowDialog(this) == DialogResult.OK) Export(d.FileName, d.FilterIndex - 1, miSelOnly.Checked);
    }
    internal bool Export(string path, int format, bool selOnly)
    {
        // Repeats ExportDialog's choice so that direct callers get the same fallback.
        var ps = selOnly && sel.Count > 0 ? sel : parts;
        if (Empty(ps)) return false;
        try { Formats[format].write(path, ps); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException) { Error("Export failed", e); return false; }
        Toast(L.T("Exported") + " " + Path.GetFileName(path));
        return true;
    }

    // ---- screenshots ----
    internal void QuickShot()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // Falls back to the documents folder when there is no pictures folder.
        if (string.IsNullOrEmpty(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        Directory.CreateDirectory(dir);
        // The name carries the time to the second.
        RequestShot(Path.Combine(dir, $"TeldeTec {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png"));
    }
    void ShotDialog()
    {
        using var d = new SaveFileDialog { Filter = $"{L.T("PNG image")} (*.png)|*.png", FileName = L.T("MyBuild") + ".png" };
        if (d.ShowDialog(this) == DialogResult.OK) RequestShot(d.FileName);
    }
}
