using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeldeTec;

/// <summary>The main window.</summary>
partial class MainForm : Form
{
    public static bool TestMode, NoInput;
    List<Part> parts = [];

    public MainForm(string? file) { }
    public static void LoadLanguageSetting() { }
    public void ThemeForShot(bool light) { }
    public void DemoScene(int n) { }
    public void RequestShot(string path) { }
    public void BeginEdit() { }
    public void AfterEdit() { }

    // ---- VALNEVO: a header line, then one JSON object a part holding every Part field ----
    class ColorJson : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => Color.FromArgb(r.GetInt32());
        public override void Write(Utf8JsonWriter w, Color c, JsonSerializerOptions o) => w.WriteNumberValue(c.ToArgb());
    }
    class V3Json : JsonConverter<V3>
    {
        public override V3 Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { var a = JsonSerializer.Deserialize<float[]>(ref r); return new V3(a[0], a[1], a[2]); }
        public override void Write(Utf8JsonWriter w, V3 v, JsonSerializerOptions o) { w.WriteStartArray(); w.WriteNumberValue(v.X); w.WriteNumberValue(v.Y); w.WriteNumberValue(v.Z); w.WriteEndArray(); }
    }
    static readonly JsonSerializerOptions Jo = new() { IncludeFields = true, Converters = { new ColorJson(), new V3Json(), new JsonStringEnumConverter() } };
    const string Header = "VALNEVO 1";

    internal static string Serialize(List<Part> ps) => Header + "\n" + string.Join("\n", ps.Select(p =>
        JsonSerializer.Serialize(typeof(Part).GetFields().ToDictionary(f => f.Name, f => f.Name == nameof(Part.Mesh) ? p.Mesh?.Tris : f.GetValue(p)), Jo)));

    internal static List<Part> Deserialize(string[] lines)
    {
        if (lines.Length == 0 || lines[0].Trim() != Header) throw new InvalidDataException("not a VALNEVO build (no \"" + Header + "\" header)");
        var ps = new List<Part>();
        foreach (var l in lines.Skip(1).Where(l => l.Trim().Length > 0))
        {
            var p = new Part();
            try
            {
                foreach (var e in JsonDocument.Parse(l).RootElement.EnumerateObject())
                    if (typeof(Part).GetField(e.Name) is { } f)
                        f.SetValue(p, f.Name == nameof(Part.Mesh) ? e.Value.ValueKind == JsonValueKind.Null ? null : new MeshData { Tris = e.Value.Deserialize<List<V3[]>>(Jo) } : e.Value.Deserialize(f.FieldType, Jo));
            }
            catch (JsonException x) { throw new InvalidDataException($"part {ps.Count + 1} can't be read: {x.Message}"); }
            ps.Add(p);
        }
        return ps;
    }
}
