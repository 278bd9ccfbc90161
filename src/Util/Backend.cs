using UnityEngine;

namespace Diva.Util
{
    /// <summary>
    /// Shared mesh data. The unit quad lies in the local xy plane, centred on the origin, and its
    /// line indices draw its outline as four lines (MeshTopology.Lines).
    /// </summary>
    public static class Backend
    {
        public static readonly Vector3[] _quad_vertices = {
            new Vector3(-0.5f, -0.5f, 0.0f),
            new Vector3(0.5f, -0.5f, 0.0f),
            new Vector3(0.5f, 0.5f, 0.0f),
            new Vector3(-0.5f, 0.5f, 0.0f)
        };

        public static readonly int[] _quad_line_indices = { 0, 1, 1, 2, 2, 3, 3, 0 };
    }
}
