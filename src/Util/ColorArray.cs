using System.Runtime.InteropServices;
using UnityEngine;

namespace Diva.Util
{
    /// <summary>
    /// Views one float array as a Color array without copying: both fields are the same reference,
    /// so after setting float_colors, colors reads four floats as one Color (r, g, b, a).
    /// colors.Length still reports the float count (four times the number of colours), so readers
    /// must take the colour count from elsewhere (e.g. the texture's width * height).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ColorArray
    {
        [FieldOffset(0)] public float[] float_colors;
        [FieldOffset(0)] public Color[] colors;
    }
}
