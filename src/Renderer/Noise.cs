namespace TeldeTec;

/// <summary>Procedural noise that tiles on integer periods. Every pattern in this tree is sampled on a
/// normalised seamless grid, so they repeat exactly instead of ending mid-pattern.</summary>
internal static class Nz
{
    static uint H(int x, int y, int s)
    {
        // Integer overflow must wrap. The casts to uint make the right shifts logical instead of
        // sign-extending.
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + s * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h ^= (int)((uint)h >> 16);
            return (uint)h;
        }
    }

    /// <summary>
    /// The low 24 bits divided by 2^24 give a value in [0,1) that float holds exactly.
    /// </summary>
    public static float R(int x, int y, int s) => (H(x, y, s) & 0xFFFFFF) / 16777216f;
    
    /// <summary>
    /// This is a true modulo that is never negative, for example M(-1,4)=3. p must not be zero.
    /// </summary>
    static int M(int a, int p) => ((a % p) + p) % p;
    static float L(float a, float b, float t) => a + (b - a) * t;

    /// <summary>Smooth tiling value noise in [0,1].</summary>
    public static float Value(float x, float y, int px, int py, int s)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float fx = x - xi, fy = y - yi;
        // The smoothstep fade gives zero slope at the lattice points, so cells join without
        // creases.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        // Corners wrap by the period, so xi+1 == px reads column 0 and the edges match.
        float a = R(M(xi, px),  M(yi, py),  s),
              b = R(M(xi + 1, px), M(yi, py),  s),
              c = R(M(xi, px),  M(yi + 1, py), s), 
              d = R(M(xi + 1, px), M(yi + 1, py), s);
        return L(L(a, b, fx), L(c, d, fx), fy);
    }

    /// <summary>Fractional Brownian motion, normalised to [0,1].</summary>
    public static float Fbm(float u, float v, int px, int py, int oct, int s)
    {
        // Each octave doubles both frequency and period, so the tile stays seamless. oct must be
        // at least 1, otherwise sum/norm is 0/0.
        float sum = 0, amp = 0.5f, norm = 0;
        for (int o = 0; o < oct; o++)
        {
            int m = 1 << o;
            sum += Value(u * px * m, v * py * m, px * m, py * m, s + o * 31) * amp;
            norm += amp;
            amp *= 0.5f;
        }
        return sum / norm;
    }

    /// <summary>Isotropic convenience overload kept for callers that want a square tile.</summary>
    public static float Fbm(float u, float v, int p, int oct, int s) => Fbm(u, v, p, p, oct, s);

    /// <summary>Voronoi F1/F2 with per-cell id and centre offset — drives star spangle, metal-flake glints
    /// and graphite crystal planes. Cells tile.</summary>
    public static (float f1, float f2, float id, float dx, float dy) Cells(float u, float v, int p, int s)
    {
        float x = u * p, y = v * p;
        int cx = (int)MathF.Floor(x), cy = (int)MathF.Floor(y);
        // 9 exceeds any distance reachable within the 3x3 neighbourhood, which is at most about
        // 2.9.
        float d1 = 9, d2 = 9, id = 0, bx = 0, by = 0;
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                int gx = cx + i, gy = cy + j;
                int wx = M(gx, p), wy = M(gy, p);
                // Feature points stay 0.15..0.85 inside their cell. The seeds s, s+7 and s+13 give
                // x, y and id.
                float px = gx + 0.15f + 0.7f * R(wx, wy, s), py = gy + 0.15f + 0.7f * R(wx, wy, s + 7);
                float d = MathF.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                if (d < d1) { d2 = d1; d1 = d; id = R(wx, wy, s + 13); bx = px - x; by = py - y; }
                else if (d < d2) d2 = d;
            }
        return (d1, d2, id, bx, by);
    }

    public static float S(float e0, float e1, float x)
    {
        float t = Math.Clamp((x - e0) / (e1 - e0), 0, 1); return t * t * (3 - 2 * t);
    }

    public static float Px(float u, float v, int s) => R((int)(u * 256), (int)(v * 256), s); 
}
