using System.Collections.Generic;
using UnityEngine;

namespace Diva.Scene.Measure.OrientedLandmarks
{
    /// <summary>
    /// The oriented landmarks of a volume: volume positions, local rotations (relative to the
    /// surrounding box) and scripts, index-aligned, with the spheres under _root_go.
    /// </summary>
    [System.Serializable]
    public class OrientedLandmarks
    {
        public List<Vector3> _volume_positions;
        public List<Quaternion> _local_rotations;
        public List<OrientedLandmarksScript> _oriented_landmarks_scripts;
        public GameObject _root_go;
    }
}
