/*
 * Provides row-major 3x3 matrix helpers on flat float[9] arrays indexed row*3+col, plus a mutable
 * V3 vector. Rotations are built per axis and combined with Mul as Rx·Ry·Rz. They are converted to
 * and from Euler degrees and snapped by Clean so that right angles stay exact.
 */
namespace TeldeTec;

public static class M3
{
    public static float[] Identity() => new[]{1f,0,0, 0,1,0, 0,0,1};

    public static float[] Mul(float[] a, float[] b)
    {
        var r = new float[9];
        // r[i,j] is row i of a dotted with column j of b.
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i*3 + j] = a[i*3 + 0]*b[j] + a[i*3 + 1]*b[3 + j] + a[i*3 + 2]*b[6 + j];
        return r;
    }

    public static V3 Apply(float[] m, V3 v) => new(
        m[0]*v.X + m[1]*v.Y + m[2]*v.Z,
        m[3]*v.X + m[4]*v.Y + m[5]*v.Z,
        m[6]*v.X + m[7]*v.Y + m[8]*v.Z);

    /// <summary>
    /// Multiplies by the transpose, which for a rotation is its inverse, taking a world direction
    /// into local axes.
    /// </summary>
    public static V3 ApplyT(float[] m, V3 v) => new(
        m[0]*v.X + m[3]*v.Y + m[6]*v.Z,
        m[1]*v.X + m[4]*v.Y + m[7]*v.Z,
        m[2]*v.X + m[5]*v.Y + m[8]*v.Z);

    /// <summary>Local X/Y/Z axes in world space.</summary>
    public static V3 Col(float[] m, int c) => new(m[c], m[3 + c], m[6 + c]);

    /// <summary>Orthonormal rotation matrix about axis (0=X,1=Y,2=Z) by angle in radians.</summary>
    public static float[] Rot(int axis, float a)
    {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        // Right-handed sense: Rot(2, π/2) maps (1,0,0) to about (0,1,0).
        return axis switch
        {
            0 => new[] { 1f,0,0, 0,c,-s, 0,s,c },
            1 => new[] { c,0,s, 0,1,0, -s,0,c },
            _ => new[] { c,-s,0, s,c,0, 0,0,1 },
        };
    }

    /// <summary>Decompose into Euler angles in degrees, R = Rx·Ry·Rz.</summary>
    public static V3 ToEuler(float[] r)
    {
        const float D = 180f / MathF.PI;
        // Rounding can push this entry just past ±1, where Asin would return NaN.
        float sy = Math.Clamp(r[2], -1f, 1f);
        float ay = MathF.Asin(sy);
        float ax, az;
        // Near Y = ±90° (within about 0.8°), X and Z turn about the same axis, so Z is set to 0
        // and the whole turn goes into X.
        if (MathF.Abs(sy) < 0.9999f)
        {
            // With R = Rx·Ry·Rz, row 0 is (cosY·cosZ, −cosY·sinZ, sinY) and column 2 is (sinY,
            // −sinX·cosY, cosX·cosY), so the cosY factor cancels in each Atan2.
            ax = MathF.Atan2(-r[1 * 3 + 2], r[2 * 3 + 2]);
            az = MathF.Atan2(-r[0 * 3 + 1], r[0 * 3 + 0]);
        }
        else
        {
            ax = MathF.Atan2(r[2 * 3 + 1], r[1 * 3 + 1]);
            az = 0;
        }
        return new V3(ax * D, ay * D, az * D);
    }

    public static float[] FromEuler(V3 deg)
    {
        const float R = MathF.PI / 180f;
        // Uses the same order as ToEuler, so ToEuler of the result gives an equivalent triple with
        // Y in −90..90.
        var r = Mul(Rot(0, deg.X * R), Mul(Rot(1, deg.Y * R), Rot(2, deg.Z * R)));
        return Clean(r);
    }

    /// <summary>Snap near-axis noise so 90° rotations stay exact.</summary>
    public static float[] Clean(float[] m)
    {
        var r = (float[])m.Clone();
        for (int i = 0; i < 9; i++)
        {
            // Tolerance is 1e-5: cos(π/2) in float is about −4.4e-8 and becomes 0.
            if (MathF.Abs(r[i]) < 1e-5f) r[i] = 0;
            else if (MathF.Abs(r[i] - 1) < 1e-5f) r[i] = 1;
            else if (MathF.Abs(r[i] + 1) < 1e-5f) r[i] = -1;
        }
        return r;
    }
}

public record struct V3(float X, float Y, float Z)
{
    /// <summary>
    /// Explicit public fields stand in for the positional properties, making the components
    /// writable for the indexer and Axis.
    /// </summary>
    public float X = X, Y = Y, Z = Z;
    public static readonly V3 Zero = new(0, 0, 0), Up = new(0, 1, 0);
    public static V3 Axis(int i) { var v = Zero; v[i] = 1; return v; }
    /// <summary>
    /// Any index other than 0 or 1 reads and writes Z.
    /// </summary>
    public float this[int i] { readonly get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
    public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator -(V3 a) => new(-a.X, -a.Y, -a.Z);
    public static V3 operator *(V3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static V3 operator *(float s, V3 a) => a * s;
    public static V3 operator /(V3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static V3 Cross(V3 a, V3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static V3 Mul(V3 a, V3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static V3 Min(V3 a, V3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    public static V3 Max(V3 a, V3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
    public readonly float Length => MathF.Sqrt(Dot(this, this));
    /// <summary>
    /// A zero vector is returned as is instead of dividing by zero.
    /// </summary>
    public readonly V3 Normalized => Length > 0 ? this / Length : this;
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}
