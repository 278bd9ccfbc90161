using UnityEngine;

namespace Diva
{
    /// <summary>
    /// Values shared by the compute and the scene code.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Padding in voxels on every face of a brick: half the edge of the largest (7x7x7)
        /// neighbourhood, so the filters at a brick's border read real neighbours.
        /// </summary>
        public const int KERNEL_OFFSET = 3;

        /// <summary>
        /// Size of the 2D transfer function, which has one entry per cell of the 256 x 256 2D
        /// histogram.
        /// </summary>
        public const int TRANSFER_FUNCTION_WIDTH = 256;
        public const int TRANSFER_FUNCTION_HEIGHT = 256;

        /// <summary>
        /// Colours of the labels of the measuring tools, indexed by label; index 0 is the first
        /// label.
        /// </summary>
        public static readonly Color[] LABEL_COLORS = new Color[]
        {
            new Color(0.96f, 0.26f, 0.21f, 1.0f),
            new Color(0.13f, 0.59f, 0.95f, 1.0f),
            new Color(0.30f, 0.69f, 0.31f, 1.0f),
            new Color(1.00f, 0.76f, 0.03f, 1.0f),
            new Color(0.61f, 0.15f, 0.69f, 1.0f),
            new Color(0.00f, 0.74f, 0.83f, 1.0f),
            new Color(1.00f, 0.60f, 0.00f, 1.0f),
            new Color(0.91f, 0.12f, 0.39f, 1.0f)
        };

        /// <summary>
        /// The off-white of the tools when nothing is selected.
        /// </summary>
        public static readonly Color DIVA_WHITE = new Color(0.95f, 0.95f, 0.95f, 1.0f);

        // Shader property names.
        public const string SHADER_ID_COLOR = "_Color";
        public const string SHADER_ID_MAIN_TEX = "_MainTex";
    }
}
