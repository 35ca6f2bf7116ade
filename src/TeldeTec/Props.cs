/*
 * Exposes a Part's fields as editable properties with category, display-name and description
 * attributes, plus type converters for enums, booleans and font names. Every setter routes its
 * change through E, so the MainForm is told before and after each edit. Getters round floats for
 * display, while setters clamp or adjust the raw input before storing it. TextPartProps extends
 * the same pattern with the text fields of a part.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace TeldeTec;

class PartProps {
  protected readonly Part p;
  protected readonly MainForm f;
  public PartProps(Part p, MainForm f) { this.p = p; this.f = f; }

  /// <summary>
  /// The mutation runs between BeginEdit and AfterEdit with no try/finally, so an exception from
  /// the action means AfterEdit is not called.
  /// </summary>
  protected void E(Action a) { f.BeginEdit(); a(); f.AfterEdit(); }
  /// <summary>
  /// This is used only by getters, so 1.23456 shows as 1.235 while the stored value keeps full
  /// precision.
  /// </summary>
  static float R3(float v) => MathF.Round(v, 3);

  [LCat("Data"), LName("Name"), LDesc("Name shown in the Explorer and in exported files")]
  public string Name { get => p.Name; set => E(() => p.Name = value); }

  /// <summary>
  /// Choosing Mesh is ignored unless the part already has a mesh, and in that case E is not called,
  /// so no edit is recorded.
  /// </summary>
  [LCat("Data"), LName("Shape"), LDesc("Imported models use the Model shape"), TypeConverter(typeof(LEnum<Shape>))]
  public Shape Shape { get => p.Shape; set { if (value != Shape.Mesh || p.Mesh != null) E(() => p.Shape = value); } }

  [LCat("Behavior"), LName("Locked"), LDesc("Locked parts can't be clicked in the viewport"), TypeConverter(typeof(LBool))]
  public bool Locked { get => p.Locked; set => E(() => p.Locked = value); }

  /// <summary>
  /// Alpha is forced to 255, so ARGB(128,10,20,30) is stored as (255,10,20,30).
  /// </summary>
  [LCat("Appearance"), LName("Color")]
  public Color Color { get => p.Color; set => E(() => p.Color = Color.FromArgb(255, value)); }

  [LCat("Appearance"), LName("Material"), TypeConverter(typeof(LEnum<Material>))]
  public Material Material { get => p.Material; set => E(() => p.Material = value); }

  /// <summary>
  /// An input of 1.5 is stored as 1, and -0.2 is stored as 0.
  /// </summary>
  [LCat("Appearance"), LName("Transparency"), LDesc("0 = solid, 1 = invisible")]
  public float Transparency { get => R3(p.Transparency); set => E(() => p.Transparency = Math.Clamp(value, 0f, 1f)); }

  // Position
  [LCat("Position"), DisplayName("X")] public float PX { get => R3(p.Pos.X); set => E(() => p.Pos.X = value); }
  [LCat("Position"), DisplayName("Y")] public float PY { get => R3(p.Pos.Y); set => E(() => p.Pos.Y = value); }
  [LCat("Position"), DisplayName("Z")] public float PZ { get => R3(p.Pos.Z); set => E(() => p.Pos.Z = value); }

  // Size
  [LCat("Size"), DisplayName("X")] public float SX { get => R3(p.Size.X); set => E(() => p.Size.X = Math.Max(.05f, value)); }
  /// <summary>
  /// Like X, each size axis is floored at 0.05, so 0 or a negative value becomes 0.05.
  /// </summary>
  [LCat("Size"), DisplayName("Y")] public float SY { get => R3(p.Size.Y); set => E(() => p.Size.Y = Math.Max(.05f, value)); }
  [LCat("Size"), DisplayName("Z")] public float SZ { get => R3(p.Size.Z); set => E(() => p.Size.Z = Math.Max(.05f, value)); }

  // Rotation (Euler degrees)
  V3 Eul => M3.ToEuler(p.R);
  /// <summary>
  /// Each rotation setter converts the matrix to Euler angles, replaces one angle, and rebuilds the
  /// matrix from all three.
  /// </summary>
  [LCat("Rotation"), DisplayName("X°")] public float RX { get => MathF.Round(Eul.X, 2); set => E(() => { var e = Eul; e.X = value; p.R = M3.FromEuler(e); }); }
  [LCat("Rotation"), DisplayName("Y°")] public float RY { get => MathF.Round(Eul.Y, 2); set => E(() => { var e = Eul; e.Y = value; p.R = M3.FromEuler(e); }); }
  [LCat("Rotation"), DisplayName("Z°")] public float RZ { get => MathF.Round(Eul.Z, 2); set => E(() => { var e = Eul; e.Z = value; p.R = M3.FromEuler(e); }); }

  // Curves
  [LCat("Curves"), LName("Round corners"), LDesc("Corner radius in studs (blocks, text and cylinders)")]
  public float Round { get => R3(p.Round); set => E(() => p.Round = Math.Clamp(value, 0f, 1000f)); }

  /// <summary>
  /// An input of 400 is stored as 360.
  /// </summary>
  [LCat("Curves"), LName("Bend"), LDesc("Bends the part into an arc, in degrees (-360 to 360)")]
  public float Bend { get => R3(p.Bend); set => E(() => p.Bend = Math.Clamp(value, -360f, 360f)); }

  [LCat("Curves"), LName("Bend direction"), LDesc("Which length of the part gets bent"), TypeConverter(typeof(LEnum<BendAxis>))]
  public BendAxis BendDirection { get => p.BendAxis; set => E(() => p.BendAxis = value); }

  /// <summary>
  /// Twist is clamped to ±720, so 1000 becomes 720.
  /// </summary>
  [LCat("Curves"), LName("Twist"), LDesc("Twists the part around its height, in degrees")]
  public float Twist { get => R3(p.Twist); set => E(() => p.Twist = Math.Clamp(value, -720f, 720f)); }

  /// <summary>
  /// An input of 500 becomes 400, and a negative value becomes 0.
  /// </summary>
  [LCat("Curves"), LName("Taper"), LDesc("Size of the top compared to the bottom, in percent (100 = straight)")]
  public float Taper { get => R3(p.Taper); set => E(() => p.Taper = Math.Clamp(value, 0f, 400f)); }
}

/// <summary>
/// Adds text settings for text parts, using the same E-wrapped setters as the base class.
/// </summary>
class TextPartProps : PartProps {
  public TextPartProps(Part p, MainForm f) : base(p, f) { }

  /// <summary>
  /// A null value is stored as an empty string.
  /// </summary>
  [LCat("Text"), LName("Text"), LDesc("Type \\n to start a new line")]
  public string Text { get => p.Text; set => E(() => p.Text = value ?? ""); }

  /// <summary>
  /// A null, empty or whitespace-only name falls back to "Segoe UI".
  /// </summary>
  [LCat("Text"), LName("Font"), TypeConverter(typeof(FontNameConverter))]
  public string Font { get => p.Font; set => E(() => p.Font = string.IsNullOrWhiteSpace(value) ? "Segoe UI" : value); }

  /// <summary>
  /// As with Color, alpha is forced to 255.
  /// </summary>
  [LCat("Text"), LName("Text color")]
  public Color TextColor { get => p.TextColor; set => E(() => p.TextColor = Color.FromArgb(255, value)); }

  [LCat("Text"), LName("Bold"), TypeConverter(typeof(LBool))]
  public bool Bold { get => p.Bold; set => E(() => p.Bold = value); }

  [LCat("Text"), LName("Italic"), TypeConverter(typeof(LBool))]
  public bool Italic { get => p.Italic; set => E(() => p.Italic = value); }

  /// <summary>
  /// Unlike the other float getters, this one is not rounded, and an input of 2 is stored as 5.
  /// </summary>
  [LCat("Text"), LName("Text size"), LDesc("Maximum letter height, in percent of the sign (text always fits)")]
  public float TextSize { get => p.TextSize; set => E(() => p.TextSize = Math.Clamp(value, 5f, 100f)); }
}
