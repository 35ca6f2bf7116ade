namespace TeldeTec;

/// Shown to the user: what this material is and where real instances come from.
public class MatInfo
{
    /// <summary>
    /// Category the material belongs to.
    /// </summary>
    public MatGroup Group;
    /// <summary>
    /// Base tint; the swatch export passes it to Materials.Tinted.
    /// </summary>
    public Color Natural;
    public float Spec;
    /// <summary>
    /// Flag read by the renderer; it is a plain switch with no strength of its own.
    /// </summary>
    public bool Unlit;
    /// <summary>
    /// Takes two coordinates and returns one value per sample.
    /// </summary>
    public Func<float, float, float> Gen;
    /// <summary>Roughness as specular exponent: high numbers are a tight mirror highlight, low are a soft blur.
    /// Real product photographs of mirror finishes have enormous, near-white interiors, so the mirror-like
    /// materials need exponents that high; everything else is wide. This one exponent is what separates
    /// "mirror" (800) from "chrome" (120) and "polished metal" (400) — with a single shared default they
    /// were all rendered as identical blobs, which is the visible lack of realism when switching materials.</summary>
    public float Shine = 30f;
    /// <summary>Diffuse weight (0..1). Dark transparent finishes — mirrors, glass, smoked plastic — get very
    /// little diffuse so that their colour does not survive and reflections/refractions carry the appearance.</summary>
    public float Dim = 1f;
    /// <summary>Upper clamp for the codified opacity. Window films and smoked plastic have a single measured
    /// transparency fraction, and honouring it literally makes mirrors and glass read as invisible, which is
    /// what those finishes actually are to look at; their overlay stays physical while the opaque body is
    /// kept inside this bound so reflections and refractions can form.</summary>
    public float MaxAlpha = 1f;
}
