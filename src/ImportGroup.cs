/*
 * Holds one imported model's name, flat triangle vertex list and color.
 */
using System.Collections.Generic;
using System.Drawing;

namespace TeldeTec;

public class ImportGroup
{
    public string Name = "Model";
    public List<V3> Tri = [];       // 3 per triangle
    public Color Color = Color.FromArgb(163, 162, 165);
}
