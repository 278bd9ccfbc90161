using System.Collections.Generic;
using UnityEngine;

namespace Diva.Scene.Measure.Volumetry
{
    /// <summary>
    /// The volumetry of one label: the points placed with that label, in the order they are
    /// joined, and their scripts (index-aligned with _volume_positions) under _root_go, which
    /// carries the line mesh that joins them.
    /// </summary>
    [System.Serializable]
    public class Volumetry
    {
        public uint _label;
        public GameObject _root_go;
        public List<Vector3> _volume_positions;
        public List<VolumetryScript> _volumetry_scripts;
    }
}
