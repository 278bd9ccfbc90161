namespace Diva.Compute
{
    /// <summary>
    /// Surface the rays of a projection start from.
    /// </summary>
    public enum ProjectionShape
    {
        PLANAR = 0,
        SPHERICAL,
        CYLINDRICAL
    }

    /// <summary>
    /// How the samples along a ray are combined.
    /// </summary>
    public enum ProjectionType
    {
        MAX = 0,
        SUMMATION,
        AVERAGE,
        MIN
    }

    /// <summary>
    /// One intensity projection: shape and type, the intensity window, the pose of the
    /// projection surface in the volume's local space, and the transfer functions.
    /// </summary>
    public class ProjectionParameters
    {
        public ProjectionShape shape;
        public ProjectionType type;
        // Samples outside min..max (normalised 0 to 1) are left out.
        public float min = 0.0f;
        public float max = 1.0f;
        public bool use_transfer_functions;
        public float origin_x, origin_y, origin_z;
        public float direction_x, direction_y, direction_z;
        public float up_x, up_y, up_z;
        public float right_x, right_y, right_z;
        public float scale_x = 1.0f, scale_y = 1.0f, scale_z = 1.0f;
        // 256 RGBA entries per channel.
        public float[] _tf_array;
    }
}
