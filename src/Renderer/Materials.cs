namespace TeldeTec;

public enum MatGroup { Basic, Metal, Stone, Nature, Soft }

public enum Material
{
    /// <summary>
    /// Info is keyed by value, so the order here need not match the order of Info's entries.
    /// </summary>
    Plastic, SmoothPlastic, Metal, DiamondPlate, CorrodedMetal, Foil, CarbonFiber, Neon, Glass, Ice, Wood, WoodPlanks, Brick,
    Cobblestone, Concrete, Asphalt, Slate, Granite, Marble, Pebble, Rock, Tiles, Sand, Grass, Snow, Fabric, Leather, Rubber,
}

/// <summary>The 28 materials: look, light response and a seamless surface pattern (brightness 0..1 over one tile).</summary>
public static class Materials
{
    /// <summary>
    /// Fractional part through Floor, so negative inputs also land in 0..1: Fr(-0.25) is 0.75,
    /// where x % 1 would give -0.25.
    /// </summary>
    static float Fr(float x) => x - MathF.Floor(x);
    static float Mortar(float u, float v, int rows, int cols, float w)
    {
        // Odd rows shift half a cell in x for a running bond. With rows 8 and v = 0.2, y is 1.6,
        // row 1 is odd, so x gains 0.5; for negative y the remainder is -1, and the -0.5 shift is
        // the same offset modulo a whole cell.
        float y = v * rows, x = u * cols + ((int)MathF.Floor(y) % 2) * 0.5f;
        // For each axis, min(Fr, 1 - Fr) is the distance to the nearest cell line in cell units
        // (0..0.5), passed to Nz.S with width w; the smaller of the two results is returned, so
        // nearness to either line counts.
        return MathF.Min(Nz.S(0, w, MathF.Min(Fr(x), 1 - Fr(x))), Nz.S(0, w, MathF.Min(Fr(y), 1 - Fr(y))));
    }
    /// <summary>
    /// Spec 0.1 and shine 30 apply when omitted; fields not set here keep MatInfo's own defaults.
    /// </summary>
    static MatInfo I(MatGroup g, int r, int gr, int b, Func<float, float, float> gen, float spec = 0.1f, float shine = 30) =>
        new() { Group = g, Natural = Color.FromArgb(r, gr, b), Gen = gen, Spec = spec, Shine = shine };

    /// <summary>
    /// One indexer entry per enum value, 28 in all; a missing key makes Lum and Tinted throw
    /// KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<Material, MatInfo> Info = new()
    {
        [Material.Plastic] = I(MatGroup.Basic, 163, 162, 165, (u, v) => 0.9f + 0.1f * Nz.Fbm(u, v, 16, 3, 1), 0.3f, 40),
        [Material.SmoothPlastic] = I(MatGroup.Basic, 200, 200, 204, (u, v) => 0.97f + 0.03f * Nz.Fbm(u, v, 4, 2, 2), 0.5f, 90),
        [Material.Neon] = new() { Group = MatGroup.Basic, Natural = Color.FromArgb(255, 60, 200), Unlit = true, Gen = (u, v) => 0.94f + 0.06f * Nz.Fbm(u, v, 4, 2, 3) },
        [Material.Glass] = new() { Group = MatGroup.Basic, Natural = Color.FromArgb(170, 210, 230), Spec = 0.9f, Shine = 400, Dim = 0.5f, MaxAlpha = 0.45f,
            Gen = (u, v) => 0.92f + 0.08f * Nz.S(0.6f, 1, Nz.Fbm(u, v, 3, 2, 4)) },
        [Material.Metal] = I(MatGroup.Metal, 165, 170, 178, (u, v) => 0.75f + 0.2f * Nz.Fbm(u * 0.05f, v, 1, 64, 3, 5), 0.8f, 120),
        [Material.DiamondPlate] = I(MatGroup.Metal, 175, 178, 182, (u, v) =>
        {
            // 8 x 8 cells with odd rows offset half a cell; x and y are centred, so the middle of
            // a cell is (0, 0).
            float x = Fr(u * 8 + (MathF.Floor(v * 8) % 2) * 0.5f) - 0.5f, y = Fr(v * 8) - 0.5f;
            // Weights x + y by 0.7 and x - y by 0.2, so d grows fastest across one diagonal and
            // the shape stretches along the other; at the centre d is 0.
            float d = MathF.Abs((x + y) * 0.7f) + MathF.Abs((x - y) * 0.2f);
            return 0.67f + 0.35f * (1 - Nz.S(0.05f, 0.1f, d)) + 0.05f * Nz.Fbm(u, v, 32, 2, 6);
        }, 0.8f, 120),
        [Material.CorrodedMetal] = I(MatGroup.Metal, 140, 110, 90, (u, v) => 0.45f + 0.55f * Nz.S(0.3f, 0.7f, Nz.Fbm(u, v, 6, 5, 7)), 0.3f, 20),
        [Material.Foil] = I(MatGroup.Metal, 210, 212, 215, (u, v) => 0.62f + 0.3f * Nz.Cells(u, v, 10, 8).id, 1f, 400),
        [Material.CarbonFiber] = I(MatGroup.Metal, 45, 46, 50, (u, v) =>
        {
            int cx = (int)(u * 16), cy = (int)(v * 16);
            // Cell parity makes a checkerboard: even cells follow u, odd cells follow v. With u =
            // 0.1 and v = 0.02 the cell is (1, 0), an odd sum, so w = Fr(0.32) = 0.32.
            float w = (cx + cy) % 2 == 0 ? Fr(u * 16) : Fr(v * 16);
            // sin(w·π) is 0 at cell edges and 1 at w = 0.5, so brightness runs 0.5..1; w = 0.32
            // gives about 0.92.
            return 0.5f + 0.5f * MathF.Sin(w * MathF.PI);
        }, 0.7f, 90),
        [Material.Brick] = I(MatGroup.Stone, 160, 80, 60, (u, v) => 0.35f + 0.65f * Mortar(u, v, 8, 4, 0.04f) * (0.8f + 0.2f * Nz.Fbm(u, v, 16, 3, 9))),
        [Material.Cobblestone] = I(MatGroup.Stone, 120, 118, 112, (u, v) =>
        {
            // The cell result is fetched once and reused: an edge term from f2 - f1 is multiplied
            // by a per-cell term from id.
            var c = Nz.Cells(u, v, 8, 10);
            return (0.3f + 0.7f * Nz.S(0, 0.15f, c.f2 - c.f1)) * (0.75f + 0.25f * c.id);
        }),
        [Material.Concrete] = I(MatGroup.Stone, 175, 172, 165, (u, v) => 0.8f + 0.15f * Nz.Fbm(u, v, 8, 4, 11) + 0.05f * Nz.Px(u, v, 12)),
        [Material.Asphalt] = I(MatGroup.Stone, 70, 70, 74, (u, v) => 0.58f + 0.25f * Nz.Px(u, v, 13) + 0.15f * Nz.Fbm(u, v, 8, 3, 14)),
        [Material.Slate] = I(MatGroup.Stone, 85, 90, 100, (u, v) => 0.6f + 0.3f * Nz.Fbm(u, v * 0.25f, 4, 16, 4, 15) * Mortar(u, v, 4, 2, 0.02f), 0.2f),
        [Material.Granite] = I(MatGroup.Stone, 150, 140, 135, (u, v) => 0.45f + 0.3f * Nz.Px(u, v, 16) + 0.2f * Nz.Fbm(u, v, 16, 3, 17), 0.3f, 60),
        [Material.Marble] = I(MatGroup.Stone, 230, 228, 222, (u, v) => 0.7f + 0.3f * MathF.Abs(MathF.Sin((u + v + 0.6f * Nz.Fbm(u, v, 4, 5, 18)) * MathF.PI * 4)), 0.5f, 80),
        [Material.Pebble] = I(MatGroup.Stone, 165, 155, 140, (u, v) =>
        {
            var c = Nz.Cells(u, v, 12, 19);
            return (0.4f + 0.6f * Nz.S(0, 0.3f, c.f2 - c.f1)) * (0.7f + 0.3f * c.id);
        }),
        [Material.Rock] = I(MatGroup.Stone, 125, 120, 115, (u, v) => 0.3f + 0.7f * Nz.Fbm(u, v, 4, 6, 20)),
        [Material.Tiles] = I(MatGroup.Stone, 220, 220, 215, (u, v) => (0.5f + 0.5f * Mortar(u + 0.5f * MathF.Floor(v * 4) / 4, v, 4, 4, 0.03f)) * (0.95f + 0.05f * Nz.Fbm(u, v, 8, 2, 21)), 0.5f, 80),
        [Material.Wood] = I(MatGroup.Nature, 160, 110, 70, (u, v) => 0.65f + 0.35f * Fr(v * 12 + 3 * Nz.Fbm(u, v, 2, 4, 3, 22))),
        [Material.WoodPlanks] = I(MatGroup.Nature, 170, 120, 80, (u, v) =>
        {
            // Four boards per tile; each row's u is offset by Nz.R of the row index and wrapped
            // back into 0..1 by Fr.
            float row = MathF.Floor(v * 4), x = Fr(u + Nz.R((int)row, 0, 23));
            // Three factors multiply: grain from x plus Fbm, a term from the distance to the
            // nearest board edge (0..0.5), and a per-row shade from Nz.R with another second
            // argument.
            return (0.6f + 0.3f * Fr(x * 6 + 2 * Nz.Fbm(u, v, 4, 4, 3, 24))) * Nz.S(0, 0.03f, MathF.Min(Fr(v * 4), 1 - Fr(v * 4))) * (0.85f + 0.15f * Nz.R((int)row, 1, 25));
        }),
        [Material.Ice] = new() { Group = MatGroup.Nature, Natural = Color.FromArgb(190, 225, 245), Spec = 0.8f, Shine = 200, Dim = 0.7f, MaxAlpha = 0.7f,
            Gen = (u, v) => 0.7f + 0.2f * Nz.S(0.02f, 0.06f, Nz.Cells(u, v, 5, 26).f2 - Nz.Cells(u, v, 5, 26).f1) },
        [Material.Sand] = I(MatGroup.Nature, 215, 195, 150, (u, v) => 0.76f + 0.1f * Nz.Px(u, v, 27) + 0.1f * MathF.Sin((v * 8 + Nz.Fbm(u, v, 4, 3, 28)) * MathF.PI * 2)),
        [Material.Grass] = I(MatGroup.Nature, 90, 150, 60, (u, v) => 0.5f + 0.25f * Nz.Px(u, v, 29) + 0.2f * Nz.Fbm(u, v, 8, 3, 30)),
        [Material.Snow] = I(MatGroup.Nature, 240, 245, 250, (u, v) => 0.92f + 0.08f * Nz.Fbm(u, v, 8, 4, 31), 0.3f, 20),
        [Material.Fabric] = I(MatGroup.Soft, 150, 60, 60, (u, v) =>
        {
            // sin(64πu) repeats 32 times per tile; a·b flips sign from one small cell to the next,
            // giving a ±0.15 weave.
            float a = MathF.Sin(u * 64 * MathF.PI), b = MathF.Sin(v * 64 * MathF.PI);
            return 0.72f + 0.15f * a * b + 0.15f * Nz.Fbm(u, v, 16, 2, 32);
        }, 0f),
        [Material.Leather] = I(MatGroup.Soft, 110, 70, 45, (u, v) => 0.6f + 0.35f * Nz.S(0, 0.2f, Nz.Cells(u, v, 24, 33).f2 - Nz.Cells(u, v, 24, 33).f1), 0.3f, 15),
        [Material.Rubber] = I(MatGroup.Soft, 40, 40, 42, (u, v) => 0.83f + 0.15f * Nz.Fbm(u, v, 32, 2, 34), 0.05f, 8),
    };

    /// <summary>The pattern's brightness sampled on a 64x64 grid.</summary>
    public static float[] Lum(Material m) => [.. Enumerable.Range(0, 64 * 64).Select(i => Info[m].Gen(i % 64 / 64f, i / 64 / 64f))];

    /// <summary>The pattern at size x size pixels, in color c.</summary>
    public static Bitmap Tinted(Material m, Color c, int size)
    {
        // Pixel (x, y) samples (x/size, y/size), so u and v stay below 1 and a tiled bitmap does
        // not repeat its edge column.
        var b = new Bitmap(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // The clamp keeps every channel between 0 and c's own value, whatever the pattern
                // returns.
                float g = Math.Clamp(Info[m].Gen((float)x / size, (float)y / size), 0, 1);
                // Three-argument FromArgb makes an opaque pixel, dropping c's alpha; the cast
                // truncates, so c.R = 200 and g = 0.5 give 100.
                b.SetPixel(x, y, Color.FromArgb((int)(c.R * g), (int)(c.G * g), (int)(c.B * g)));
            }
        // Each call returns a new Bitmap, which is IDisposable, so the caller disposes it.
        return b;
    }
}
