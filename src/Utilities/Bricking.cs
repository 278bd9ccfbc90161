namespace Diva.Utilities
{
    /// <summary>
    /// Splits a volume into cubic bricks of BRICK_SIZE voxels per edge, the unit of the feature
    /// packets. The bricks at the far faces may reach past the volume.
    /// </summary>
    public static class Bricking
    {
        /// <summary>
        /// Edge length of a brick in voxels, without the KERNEL_OFFSET padding.
        /// </summary>
        public const uint BRICK_SIZE = 64;

        /// <summary>
        /// Number of bricks along each axis and the edge length of one brick.
        /// </summary>
        public struct BrickInfo
        {
            public uint _x_bricks, _y_bricks, _z_bricks;
            public uint _brick_size;
        }

        /// <summary>
        /// Fills brick_info so that whole bricks cover every axis.
        /// </summary>
        public static void ComputeBrickInformation(uint width, uint height, uint depth, ref BrickInfo brick_info)
        {
            brick_info._brick_size = BRICK_SIZE;
            brick_info._x_bricks = (width + BRICK_SIZE - 1) / BRICK_SIZE;
            brick_info._y_bricks = (height + BRICK_SIZE - 1) / BRICK_SIZE;
            brick_info._z_bricks = (depth + BRICK_SIZE - 1) / BRICK_SIZE;
        }
    }
}
