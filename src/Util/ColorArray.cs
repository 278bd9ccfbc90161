using UnityEngine;

namespace Diva.Util
{
    /// <summary>
    /// A float array of RGBA quadruples and its colours, one Color per four floats.
    /// </summary>
    public struct ColorArray
    {
        public float[] float_colors;

        public Color[] colors
        {
            get
            {
                Color[] result = new Color[float_colors.Length / 4];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = new Color(float_colors[4 * i], float_colors[4 * i + 1], float_colors[4 * i + 2], float_colors[4 * i + 3]);
                }
                return result;
            }
        }
    }
}
