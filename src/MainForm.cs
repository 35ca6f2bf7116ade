/*
 * Hosts the window: menus, toolbar, viewport, side panel and status bar, all built around the
 * parts list and the selection. Every change to the build goes through BeginEdit before it, which
 * snapshots all parts onto the undo list, and AfterEdit or SelChanged after it. Those reach
 * Changed, which brings the explorer, history, title, status and viewport in line with parts and
 * sel. Undo, redo and history clicks swap whole snapshots. Settings are stored as JSON in the
 * user's application data, and builds are saved as VALNEVO text, with a header line followed by
 * one JSON object per part.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeldeTec;

/// <summary>What the window remembers between runs (TeldeTec/settings.json in the user's application data).</summary>
class Settings { public bool Light, Polish, Grid = true, Shadows = true, Wire; public List<string> Recent = []; }

/// <summary>The main window: menus, toolbar, viewport, side panel (explorer, properties, history), status bar, undo.</summary>
partial class MainForm : Form
{
    /// <summary>
    /// TestMode skips reading and writing settings and the restart prompt. NoInput stops the
    /// viewport from taking focus on mouse enter.
    /// </summary>
    public static bool TestMode, NoInput;
    internal static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TeldeTec");
    internal static Settings S = new();
    /// <summary>
    /// The order of parts is the order of the explorer rows, and list indices map one to one; sel
    /// holds parts drawn from parts.
    /// </summary>
    internal List<Part> parts = [], sel = [];
    /// <summary>
    /// Each step holds a full cloned copy of the build as it was before that step.
    /// </summary>
    internal readonly List<UndoStep> undo = [], redo = [];
    /// <summary>
    /// baseLabel is the first history row, naming the state before any kept step.
    /// </summary>
    string baseLabel = "New build";
    /// <summary>
    /// trimmed marks that old steps were dropped. dirty means there are unsaved changes. syncing is
    /// on while Changed updates the lists, so their events are ignored then.
    /// </summary>
    bool trimmed, dirty, syncing;
    /// <summary>
    /// file is the path of the open build, or null when it has never been saved.
    /// </summary>
    internal string? file;
    internal readonly GLView view = new() { Dock = DockStyle.Fill };
    readonly ListView explorer = new() { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, HeaderStyle = ColumnHeaderStyle.None, FullRowSelect = true, LabelEdit = true, BorderStyle = BorderStyle.None };
    internal readonly ListBox history = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
    internal readonly PropertyGrid props = new() { Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = true };
    internal readonly ToolStripStatusLabel stHint = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft }, stSel = new(), stCount = new(), stToast = new();
    internal readonly MenuStrip menu = new();
    readonly ToolStrip bar = new() { GripStyle = ToolStripGripStyle.Hidden };
    readonly StatusStrip status = new();
    readonly SplitContainer split = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
    readonly System.Windows.Forms.Timer toastTimer = new() { Interval = 3000 };
    readonly List<Label> heads = [];

    public MainForm(string? path)
    {
        Text = "TeldeTec"; Size = new Size(1400, 860); KeyPreview = true; AllowDrop = true;
        // KeyPreview lets F12 reach the form whichever control has focus.
        KeyDown += (s, e) => { if (e.KeyCode == Keys.F12) { QuickShot(); e.Handled = true; } };
        explorer.Columns.Add("", 200);
        // The single column stretches to the list's width, but never below 60 px.
        explorer.Resize += (s, e) => explorer.Columns[0].Width = Math.Max(60, explorer.ClientSize.Width - 4);
        menu.RenderMode = bar.RenderMode = status.RenderMode = ToolStripRenderMode.System;
        var side = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1 };
        // Each section gets a 24 px heading row and a control row with a share of the rest: 35, 40
        // and 25 percent.
        foreach (var (h, c, pc) in new (string, Control, float)[] { ("EXPLORER", explorer, 35), ("PROPERTIES", props, 40), ("HISTORY  ·  click a step to go back", history, 25) })
        {
            var l = new Label { Text = L.T(h), Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), Padding = new Padding(4, 4, 0, 0) };
            heads.Add(l); side.Controls.Add(l); side.Controls.Add(c);
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); side.RowStyles.Add(new RowStyle(SizeType.Percent, pc));
        }
        split.Panel1.Controls.Add(view); split.Panel2.Controls.Add(side);
        status.Items.AddRange([stHint, stSel, stCount, stToast]);
        BuildMenus(); BuildToolbar();
        // The split is added first, so the strips added after it take their edges first and the
        // split fills the space left.
        Controls.Add(split); Controls.Add(bar); Controls.Add(menu); Controls.Add(status);
        MainMenuStrip = menu;
        // Selection in the explorer becomes sel, except while Changed is setting it itself.
        explorer.SelectedIndexChanged += (s, e) => { if (!syncing) { sel = [.. explorer.SelectedIndices.Cast<int>().Select(i => parts[i])]; SelChanged(); } };
        // The edit is cancelled and the name set through an undoable step; Changed then writes the
        // row's text.
        explorer.AfterLabelEdit += (s, e) => { if (e.Label == null) return; e.CancelEdit = true; BeginEdit("Rename"); parts[e.Item].Name = e.Label; AfterEdit(); };
        history.Click += (s, e) => GoTo(history.SelectedIndex);
        toastTimer.Tick += (s, e) => { toastTimer.Stop(); stToast.Text = ""; };
        InitView(); InitFiles();
        // The side panel starts about 300 px wide, and the viewport never gets less than 100 px.
        Load += (s, e) => split.SplitterDistance = Math.Max(100, split.Width - 300);
        ResetCamera();
        if (path != null) OpenFile(path); else DemoScene(0);
        ApplyTheme(); SelChanged();
    }

    // ---- settings ----
    static string SettingsFile => Path.Combine(Dir, "settings.json");
    public static void LoadLanguageSetting()
    {
        // Any failure to read the file falls back to default settings.
        try { if (!TestMode && File.Exists(SettingsFile)) S = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile), Jo) ?? new(); } catch (Exception) { S = new(); }
        L.Polish = S.Polish;
    }
    internal static void SaveSettings()
    {
        if (TestMode) return;
        // An I/O error while saving settings is ignored, and the old file stays as it was.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(SettingsFile, JsonSerializer.Serialize(S, Jo)); } catch (IOException) { }
    }

    // ---- menus ----
    internal static string ShortcutText(Keys k) => string.Join("+", new[] { k.HasFlag(Keys.Control) ? L.T("Ctrl") : null, k.HasFlag(Keys.Shift) ? L.T("Shift") : null, (k & Keys.KeyCode).ToString() }.Where(x => x != null));
    // a menu item; modifier shortcuts are real, single keys only shown (the viewport handles them, so they never fire while typing)
    static ToolStripMenuItem M(string key, Action a, Keys k = Keys.None)
    {
        // & is doubled so translated text shows it literally instead of making a mnemonic.
        var m = new ToolStripMenuItem(L.T(key).Replace("&", "&&"), null, (s, e) => a());
        // F1 and F12 are single keys but still get real shortcuts.
        if (k != Keys.None) { m.ShortcutKeyDisplayString = ShortcutText(k); if ((k & (Keys.Control | Keys.Alt)) != 0 || k is Keys.F1 or Keys.F12) m.ShortcutKeys = k; }
        return m;
    }
    static ToolStripMenuItem Sub(string key, params ToolStripItem[] items) { var m = new ToolStripMenuItem(L.T(key).Replace("&", "&&")); m.DropDownItems.AddRange(items); return m; }
    ToolStripMenuItem miRecent, miSelOnly, miGrid, miShadows, miWire, miSide, miDark, miLight;

    void BuildMenus()
    {
        // The recent list is filled again every time the submenu opens.
        miRecent = Sub("Open Recent");
        miRecent.DropDownOpening += (s, e) => FillRecent();
        FillRecent();
        menu.Items.AddRange([
            Sub("File", M("New", NewBuild, Keys.Control | Keys.N), M("Open...", OpenDialog, Keys.Control | Keys.O), miRecent, M("Save", () => Save(false), Keys.Control | Keys.S),
                M("Save As...", () => Save(true), Keys.Control | Keys.Shift | Keys.S), new ToolStripSeparator(), M("Import model...", ImportDialog, Keys.Control | Keys.I),
                M("Export...", ExportDialog, Keys.Control | Keys.E), miSelOnly = new ToolStripMenuItem(L.T("Export selection only")) { CheckOnClick = true },
                M("Screenshot (PNG)...", ShotDialog), new ToolStripSeparator(), M("Exit", Close)),
            Sub("Edit", M("Undo", Undo, Keys.Control | Keys.Z), M("Redo", Redo, Keys.Control | Keys.Y), new ToolStripSeparator(), M("Copy", Copy, Keys.Control | Keys.C),
                M("Paste", Paste, Keys.Control | Keys.V), M("Duplicate", Duplicate, Keys.Control | Keys.D), M("Delete", Delete, Keys.Delete), new ToolStripSeparator(),
                M("Select All", SelectAll, Keys.Control | Keys.A), M("Deselect", () => Select([])), new ToolStripSeparator(), M("Rotate 90° (Y)", () => Turn(1, "Rotate 90°"), Keys.Control | Keys.R),
                M("Tilt 90° (X)", () => Turn(0, "Tilt 90°"), Keys.Control | Keys.T), M("Lock / Unlock", ToggleLock, Keys.Control | Keys.L), M("Drop to ground", Drop, Keys.Control | Keys.G),
                M("Reset curves", ResetCurves)),
            Sub("View", Sub("Theme", miDark = M("Dark", () => SetTheme(false)), miLight = M("Light", () => SetTheme(true))),
                Sub("Language", M("English", () => SetLanguage(false)), M("Polski", () => SetLanguage(true))),
                miGrid = M("Show grid", () => Toggle(ref S.Grid, miGrid), Keys.G), miShadows = M("Shadows", () => Toggle(ref S.Shadows, miShadows)),
                miWire = M("Wireframe", () => Toggle(ref S.Wire, miWire), Keys.Z), miSide = M("Side panel", ToggleSide, Keys.Tab), new ToolStripSeparator(),
                M("Focus selection", FocusSelection, Keys.F), M("Reset camera", ResetCamera, Keys.Home)),
            Sub("Insert", M("Sample house", InsertHouse), M("Model from file...", ImportDialog)),
            Sub("Help", M("Controls & shortcuts", ShowHelp, Keys.F1), M("About TeldeTec", () => MessageBox.Show(this, L.T("ABOUT"), L.T("About TeldeTec")))),
        ]);
        // Check marks start from the saved settings; the side panel always starts shown.
        miGrid.Checked = S.Grid; miShadows.Checked = S.Shadows; miWire.Checked = S.Wire; miSide.Checked = true;
    }

    /// <summary>
    /// The setting is flipped by reference, and its menu check, the settings file and the viewport
    /// follow.
    /// </summary>
    void Toggle(ref bool b, ToolStripMenuItem m) { m.Checked = b = !b; SaveSettings(); view.Invalidate(); }
    internal void ToggleSide() { split.Panel2Collapsed = !split.Panel2Collapsed; miSide.Checked = !split.Panel2Collapsed; }
    void ShowHelp()
    {
        using var f = new Form { Text = L.T("TeldeTec — Controls"), Size = new Size(760, 640), StartPosition = FormStartPosition.CenterParent };
        // The help text uses \n, which the TextBox needs as \r\n.
        var t = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = L.T("HELP").Replace("\n", "\r\n"), Font = new Font(FontFamily.GenericMonospace, 10), ScrollBars = ScrollBars.Vertical };
        // Selecting an empty range stops the dialog from opening with all the text selected.
        f.Controls.Add(t); f.Shown += (s, e) => t.Select(0, 0);
        f.ShowDialog(this);
    }

    // ---- themes and language ----
    internal bool Light => S.Light;
    /// <summary>
    /// SetTheme saves the choice, while ThemeForShot changes the theme without saving it.
    /// </summary>
    void SetTheme(bool light) { S.Light = light; SaveSettings(); ApplyTheme(); }
    public void ThemeForShot(bool light) { S.Light = light; ApplyTheme(); }
    /// <summary>
    /// Back is the viewport's clear and fog colour.
    /// </summary>
    internal Color Back => Light ? Color.FromArgb(236, 238, 242) : Color.FromArgb(30, 32, 38);
    void ApplyTheme()
    {
        Color fg = Light ? Color.FromArgb(25, 25, 30) : Color.FromArgb(225, 228, 235), panel = Light ? Color.FromArgb(248, 248, 250) : Color.FromArgb(40, 43, 50);
        foreach (Control c in new Control[] { this, split, split.Panel2, explorer, history, menu, bar, status }.Concat(heads)) { c.BackColor = panel; c.ForeColor = fg; }
        // Changed recolours the explorer rows, whose unselected colours come from the list's own
        // colours set just above.
        Changed();
        miDark.Checked = !Light; miLight.Checked = Light;
        view.Invalidate();
    }
    internal void SetLanguage(bool polish)
    {
        if (S.Polish == polish) return;
        S.Polish = polish; SaveSettings();
        // The language only takes effect after a restart, which the user may start right away.
        if (!TestMode && MessageBox.Show(this, L.T("The language changes after TeldeTec restarts.\nRestart now?"), "TeldeTec", MessageBoxButtons.YesNo) == DialogResult.Yes) Application.Restart();
    }

    // ---- undo, history, panels ----
    List<Part> Snap() => [.. parts.Select(p => p.Clone())];
    /// <summary>
    /// BeginEdit with no label records the step as "Edit properties".
    /// </summary>
    public void BeginEdit() => BeginEdit("Edit properties");
    internal void BeginEdit(string label)
    {
        // This is called before the change, so the snapshot is the state that Undo brings back.
        undo.Add(new UndoStep { State = Snap(), Label = label });
        // At most 60 steps are kept; the 61st drops the oldest and marks the history as trimmed.
        if (undo.Count > 60) { undo.RemoveAt(0); trimmed = true; }
        // Any new edit discards the steps that could have been redone.
        redo.Clear();
    }
    public void AfterEdit()
    {
        // dirty marks the build as unsaved until it is saved again.
        dirty = true; Changed();
        // a part that became, or stopped being, a text sign gets the other set of properties
        if (IsHandleCreated && props.SelectedObjects.Length == sel.Count && sel.Where((p, i) => p.Shape == Shape.Text != props.SelectedObjects[i] is TextPartProps).Any()) BeginInvoke(new Action(SelChanged));
    }
    /// <summary>Build, panels, title and viewport after any change.</summary>
    void Changed()
    {
        // Parts that are no longer in the build drop out of the selection.
        sel = [.. sel.Where(parts.Contains)];
        syncing = true;
        // items are updated in place: rebuilding the list in its own click event would lose the click
        explorer.BeginUpdate();
        while (explorer.Items.Count > parts.Count) explorer.Items.RemoveAt(explorer.Items.Count - 1);
        while (explorer.Items.Count < parts.Count) explorer.Items.Add("");
        // Rows are matched to parts by index; Selected is only written when it differs.
        for (int i = 0; i < parts.Count; i++)
        {
            var it = explorer.Items[i]; bool on = sel.Contains(parts[i]);
            it.Text = parts[i].Name; if (it.Selected != on) it.Selected = on;
            // selected parts keep their own colors, so they stay visible while the list is not focused
            it.BackColor = on ? Color.FromArgb(200, 120, 30) : explorer.BackColor; it.ForeColor = on ? Color.White : explorer.ForeColor;
        }
        explorer.EndUpdate();
        history.BeginUpdate(); history.Items.Clear();
        // Row 0 is the starting state, or "(older steps)" once the start has been dropped.
        history.Items.Add(trimmed ? L.T("(older steps)") : L.T(baseLabel));
        foreach (var u in undo) history.Items.Add(L.T(u.Label));
        // Redo steps follow, indented, with the next step to redo first, since the last item of
        // redo is the most recently undone.
        foreach (var u in Enumerable.Reverse(redo)) history.Items.Add("   " + L.T(u.Label));
        // Row undo.Count marks the current state: with three undo steps, row 3 is selected.
        history.SelectedIndex = undo.Count;
        history.EndUpdate();
        syncing = false;
        props.Refresh();
        Text = $"TeldeTec — {(file == null ? L.T("Untitled") : Path.GetFileNameWithoutExtension(file))}{(dirty ? " *" : "")}";
        // The status bar shows the counts of parts and triangles.
        stCount.Text = L.Parts(parts.Count) + "   " + L.Tris(parts.Sum(p => p.Tris.Count));
        StatusSel();
        view.Invalidate();
    }
    /// <summary>
    /// The current build moves to the other list under the label of the step being taken, and the
    /// top state of from becomes parts.
    /// </summary>
    void Restore(List<UndoStep> from, List<UndoStep> to)
    {
        if (from.Count == 0) return;
        // Snapshots hold new objects, so the selection is carried over by index.
        var idx = sel.Select(p => parts.IndexOf(p)).ToList();
        to.Add(new UndoStep { State = Snap(), Label = from[^1].Label });
        parts = from[^1].State; from.RemoveAt(from.Count - 1);
        sel = [.. idx.Where(i => i >= 0 && i < parts.Count).Select(i => parts[i])];
        dirty = true; SelChanged();
    }
    internal void Undo() => Restore(undo, redo);
    internal void Redo() => Restore(redo, undo);
    /// <summary>History click: step k of the list (0 = before the first kept step).</summary>
    internal void GoTo(int k)
    {
        // Clicks are ignored while Changed fills the list, or when no row is hit. Row k means k
        // undo steps, so going from 5 steps to row 2 undoes three times.
        if (syncing || k < 0) return;
        while (undo.Count > k && undo.Count > 0) Undo();
        while (undo.Count < k && redo.Count > 0) Redo();
    }
    internal void SelChanged()
    {
        // Text signs get TextPartProps, and every other shape gets PartProps.
        props.SelectedObjects = [.. sel.Select(p => p.Shape == Shape.Text ? new TextPartProps(p, this) : new PartProps(p, this))];
        Changed();
    }
    internal void Select(List<Part> ps) { sel = ps; SelChanged(); }
    /// <summary>A new build replaces the old one, with a fresh history.</summary>
    internal void SetBuild(List<Part> ps, string label, string? path)
    {
        // History, selection and the dirty mark all start fresh, and label names the first history
        // row.
        parts = ps; sel = []; undo.Clear(); redo.Clear(); trimmed = false; baseLabel = label; file = path; dirty = false;
        SelChanged();
    }
    /// <summary>
    /// Each toast restarts the 3-second timer, which then clears the text.
    /// </summary>
    internal void Toast(string msg) { stToast.Text = msg; toastTimer.Stop(); toastTimer.Start(); }

    // ---- demo scenes ----
    static Part P(string name, Shape s, V3 pos, V3 size, Color c, Material m = Material.Plastic) => new() { Name = L.T(name), Shape = s, Pos = pos, Size = size, Color = c, Material = m };
    /// <summary>
    /// W applies extra settings to a part and returns it, for use inside list literals.
    /// </summary>
    static Part W(Part p, Action<Part> a) { a(p); return p; }
    /// <summary>
    /// Every position is offset from o. The floor's top is at o.Y + 0.5, where the walls stand.
    /// </summary>
    static List<Part> House(V3 o) =>
    [
        P("Floor", Shape.Block, o + new V3(0, 0.25f, 0), new V3(12, 0.5f, 10), Color.FromArgb(200, 190, 170), Material.WoodPlanks),
        P("Back wall", Shape.Block, o + new V3(0, 3.5f, -4.75f), new V3(12, 6, 0.5f), Color.FromArgb(190, 90, 70), Material.Brick),
        P("Left wall", Shape.Block, o + new V3(-5.75f, 3.5f, 0), new V3(0.5f, 6, 9), Color.FromArgb(190, 90, 70), Material.Brick),
        P("Right wall", Shape.Block, o + new V3(5.75f, 3.5f, 0), new V3(0.5f, 6, 9), Color.FromArgb(190, 90, 70), Material.Brick),
        P("Front wall", Shape.Block, o + new V3(-3.5f, 3.5f, 4.75f), new V3(5, 6, 0.5f), Color.FromArgb(190, 90, 70), Material.Brick),
        P("Front wall", Shape.Block, o + new V3(3.5f, 3.5f, 4.75f), new V3(5, 6, 0.5f), Color.FromArgb(190, 90, 70), Material.Brick),
        P("Above door", Shape.Block, o + new V3(0, 5.75f, 4.75f), new V3(2, 1.5f, 0.5f), Color.FromArgb(190, 90, 70), Material.Brick),
        P("Door", Shape.Block, o + new V3(0, 2.75f, 4.8f), new V3(2, 4.5f, 0.3f), Color.FromArgb(110, 70, 40), Material.Wood),
        P("Window", Shape.Block, o + new V3(-3.5f, 4, 5.05f), new V3(2, 1.8f, 0.2f), Color.FromArgb(170, 210, 230), Material.Glass),
        P("Roof", Shape.Wedge, o + new V3(0, 8, -2.6f), new V3(13, 3.5f, 5.4f), Color.FromArgb(90, 60, 50), Material.Slate),
        W(P("Roof", Shape.Wedge, o + new V3(0, 8, 2.6f), new V3(13, 3.5f, 5.4f), Color.FromArgb(90, 60, 50), Material.Slate), p => p.R = M3.Rot(1, MathF.PI)),
        P("Chimney", Shape.Block, o + new V3(3.5f, 9, -2.5f), new V3(1.2f, 3.5f, 1.2f), Color.FromArgb(150, 80, 60), Material.Brick),
        W(P("Steps", Shape.Stairs, o + new V3(0, 0.5f, 6), new V3(2, 1, 1.5f), Color.FromArgb(160, 160, 160), Material.Concrete), p => { p.R = M3.Rot(1, MathF.PI); }),
        P("Lamp", Shape.Sphere, o + new V3(1.6f, 4.6f, 5.3f), new V3(0.5f, 0.5f, 0.5f), Color.FromArgb(255, 220, 120), Material.Neon),
    ];
    /// <summary>
    /// The lawn's top is at y = 0, and it is locked.
    /// </summary>
    static List<Part> Garden() =>
    [
        W(P("Lawn", Shape.Block, new V3(0, -0.25f, 0), new V3(60, 0.5f, 60), Color.FromArgb(90, 150, 60), Material.Grass), p => { p.Locked = true; }),
        P("Road", Shape.Block, new V3(0, 0.02f, 14), new V3(60, 0.1f, 5), Color.FromArgb(70, 70, 74), Material.Asphalt),
        P("Trunk", Shape.Cylinder, new V3(-11, 2, -2), new V3(0.8f, 4, 0.8f), Color.FromArgb(110, 75, 45), Material.Wood),
        P("Tree", Shape.Sphere, new V3(-11, 5.5f, -2), new V3(4.5f, 4.5f, 4.5f), Color.FromArgb(60, 130, 50), Material.Grass),
        P("Bush", Shape.Dome, new V3(9, 0.75f, 4), new V3(3, 1.5f, 2), Color.FromArgb(70, 140, 60), Material.Grass),
    ];
    public void DemoScene(int n)
    {
        // Scene 1 is one 2-unit block per material, seven to a row. Scene 2 shows the
        // deformations. Any other number gives the house and the garden.
        List<Part> ps = n switch
        {
            1 => [.. Enum.GetValues(typeof(Material)).Cast<Material>().Select((m, i) => P(L.Pretty(m), Shape.Block, new V3(i % 7 * 3 - 9, 1, i / 7 * 3 - 4.5f), new V3(2, 2, 2), Materials.Info[m].Natural, m))],
            2 =>
            [
                W(P("Arch", Shape.Block, new V3(-8, 4.3f, 0), new V3(12, 1, 1), Color.FromArgb(200, 120, 80), Material.Brick), p => { p.Bend = -180; }),
                W(P("Pillar", Shape.Cylinder, new V3(-2, 2.5f, -3), new V3(1.5f, 5, 1.5f), Color.FromArgb(230, 228, 222), Material.Marble), p => { p.Round = 0.3f; p.Taper = 70; }),
                W(P("Sign", Shape.Text, new V3(3, 4, -3), new V3(8, 2, 0.4f), Color.FromArgb(240, 240, 240), Material.SmoothPlastic), p => { p.Text = L.T("Round · Bend · Twist · Taper"); p.Round = 0.15f; }),
                W(P("Ring", Shape.Torus, new V3(10, 2, 0), new V3(4, 1.5f, 4), Color.FromArgb(230, 190, 60), Material.Metal), p => { p.Bend = 60; }),
                W(P("Post", Shape.Block, new V3(6, 1.5f, 3), new V3(0.8f, 3, 0.8f), Color.FromArgb(120, 80, 50), Material.Wood), p => { p.Round = 0.3f; }),
                W(P("Bench", Shape.Block, new V3(0, 0.75f, 4), new V3(6, 0.5f, 1.5f), Color.FromArgb(160, 110, 70), Material.WoodPlanks), p => { p.Bend = -40; p.Round = 0.2f; }),
                W(P("Twisted", Shape.Block, new V3(-4, 3, 4), new V3(1.2f, 6, 1.2f), Color.FromArgb(90, 140, 220), Material.SmoothPlastic), p => { p.Twist = 180; }),
                W(P("Vase", Shape.Cylinder, new V3(8, 1.5f, 5), new V3(2, 3, 2), Color.FromArgb(60, 120, 160), Material.Tiles), p => { p.Taper = 160; p.Twist = 45; }),
                W(P("Rounded", Shape.Block, new V3(-9, 1, 5), new V3(3, 2, 3), Color.FromArgb(220, 80, 90), Material.Plastic), p => { p.Round = 0.8f; }),
                W(P("Ramp", Shape.Wedge, new V3(12, 1, 6), new V3(3, 2, 5), Color.FromArgb(150, 150, 150), Material.Concrete), p => { p.Bend = 30; p.BendAxis = BendAxis.Z; }),
            ],
            _ => [.. House(V3.Zero), .. Garden()],
        };
        // The scene replaces the build and clears the history.
        SetBuild(ps, n == 0 ? "Demo build" : "New build", null);
        // Only the generated scenes move the camera to the selection.
        if (n > 0) FocusSelection();
    }
    internal void InsertHouse()
    {
        // The house goes to the spot Ahead returns, rounded to whole units, at ground level.
        var at = Ahead();
        BeginEdit("Insert house");
        var h = House(new V3(MathF.Round(at.X), 0, MathF.Round(at.Z)));
        // The inserted parts become the selection.
        parts.AddRange(h); sel = h; AfterEdit(); SelChanged();
    }
    // ---- VALNEVO: a header line, then one JSON object a part holding every Part field ----
    class ColorJson : JsonConverter<Color>
    {
        /// <summary>
        /// A colour is stored as one ARGB integer.
        /// </summary>
        public override Color Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => Color.FromArgb(r.GetInt32());
        public override void Write(Utf8JsonWriter w, Color c, JsonSerializerOptions o) => w.WriteNumberValue(c.ToArgb());
    }
    class V3Json : JsonConverter<V3>
    {
        /// <summary>
        /// A vector is stored as a three-number array.
        /// </summary>
        public override V3 Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { var a = JsonSerializer.Deserialize<float[]>(ref r); return new V3(a[0], a[1], a[2]); }
        public override void Write(Utf8JsonWriter w, V3 v, JsonSerializerOptions o) { w.WriteStartArray(); w.WriteNumberValue(v.X); w.WriteNumberValue(v.Y); w.WriteNumberValue(v.Z); w.WriteEndArray(); }
    }
    /// <summary>
    /// IncludeFields is needed because Part and Settings keep their data in public fields; enums
    /// are written by name.
    /// </summary>
    static readonly JsonSerializerOptions Jo = new() { IncludeFields = true, Converters = { new ColorJson(), new V3Json(), new JsonStringEnumConverter() } };
    const string Header = "VALNEVO 1";

    /// <summary>
    /// Each part becomes one line: a JSON object of every public Part field by name, with Mesh
    /// written as its triangle list only.
    /// </summary>
    internal static string Serialize(List<Part> ps) => Header + "\n" + string.Join("\n", ps.Select(p =>
        JsonSerializer.Serialize(typeof(Part).GetFields().ToDictionary(f => f.Name, f => f.Name == nameof(Part.Mesh) ? p.Mesh?.Tris : f.GetValue(p)), Jo)));

    internal static List<Part> Deserialize(string[] lines)
    {
        // The first line has to be the header exactly, apart from surrounding spaces.
        if (lines.Length == 0 || lines[0].Trim() != Header) throw new InvalidDataException("not a VALNEVO build (no \"" + Header + "\" header)");
        var ps = new List<Part>();
        // Blank lines are skipped.
        foreach (var l in lines.Skip(1).Where(l => l.Trim().Length > 0))
        {
            var p = new Part();
            try
            {
                // Names that match no Part field are ignored, and fields that are missing keep the
                // values a new Part has. A null Mesh stays null.
                foreach (var e in JsonDocument.Parse(l).RootElement.EnumerateObject())
                    if (typeof(Part).GetField(e.Name) is { } f)
                        f.SetValue(p, f.Name == nameof(Part.Mesh) ? e.Value.ValueKind == JsonValueKind.Null ? null : new MeshData { Tris = e.Value.Deserialize<List<V3[]>>(Jo) } : e.Value.Deserialize(f.FieldType, Jo));
            }
            catch (JsonException x) { throw new InvalidDataException($"part {ps.Count + 1} can't be read: {x.Message}"); }
            // Parts keep the order of the file's lines.
            ps.Add(p);
        }
        return ps;
    }
}
