using System.Collections.Generic;
using UnityEngine;

namespace Diva.Scene.Measure.Volumetry
{
    /// <summary>
    /// The volumetry of one label: the points placed with that label, their scripts (index-aligned
    /// with _volume_positions) under _root_go, and the volume the connected points enclose.
    /// </summary>
    [System.Serializable]
    public class Volumetry
    {
        public uint _label;
        public GameObject _root_go;
        public List<Vector3> _volume_positions;
        public List<VolumetryScript> _volumetry_scripts;
        // Enclosed volume in voxels, 0 while fewer than 4 points
        public float _volume;
    }
}
