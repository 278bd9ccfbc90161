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
        /// 2 to the power n, for n from 0 to 31: the number of values of an n-bit sample, e.g. 256
        /// for 8 bits and 65536 for 16.
        /// </summary>
        public static uint PowerOf2(int n)
        {
            return 1u << n;
        }

        /// <summary>
        /// Voxel coordinates to box-local coordinates: local = voxel / size - 0.5 per axis, so 0
        /// maps to -0.5 and the size to 0.5.
        /// </summary>
        public static Vector3 VolumeToLocalPosition(Vector3 volume_position, float width, float height, float depth)
        {
            return new Vector3(
                volume_position.x / width - 0.5f,
                volume_position.y / height - 0.5f,
                volume_position.z / depth - 0.5f);
        }

        /// <summary>
        /// Box-local coordinates to voxel coordinates, the inverse of VolumeToLocalPosition:
        /// voxel = (local + 0.5) * size per axis.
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
