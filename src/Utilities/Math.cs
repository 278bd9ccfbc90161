using UnityEngine;

namespace Diva.Utilities
{
    /// <summary>
    /// Small numeric helpers and the mapping between voxel coordinates (0 to the size on each
    /// axis) and the local space of a volume's box (-0.5 to 0.5 on each axis).
    /// </summary>
    public static class Math
    {
        /// <summary>
        /// 2 to the power n: the number of values of an n-bit sample.
        /// </summary>
        public static uint PowerOf2(int n)
        {
            return 1u << n;
        }

        /// <summary>
        /// Voxel coordinates to box-local coordinates.
        /// </summary>
        public static Vector3 VolumeToLocalPosition(Vector3 volume_position, float width, float height, float depth)
        {
            return new Vector3(
                volume_position.x / width - 0.5f,
                volume_position.y / height - 0.5f,
                volume_position.z / depth - 0.5f);
        }

        /// <summary>
        /// Box-local coordinates to voxel coordinates, the inverse of VolumeToLocalPosition.
        /// </summary>
        public static Vector3 LocalToVolumePosition(Vector3 local_position, float width, float height, float depth)
        {
            return new Vector3(
                (local_position.x + 0.5f) * width,
                (local_position.y + 0.5f) * height,
                (local_position.z + 0.5f) * depth);
        }
    }
}
