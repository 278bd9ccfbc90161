using System.Collections.Generic;
using UnityEngine;

namespace Diva.Scene.Measure.Ruler
{
    /// <summary>
    /// One ruler: a polyline through volume positions, one LineScript per pair of consecutive
    /// points, all under _root_go. _line_scripts[i] joins _volume_positions[i] and [i + 1].
    /// </summary>
    [System.Serializable]
    public class RulerSegment
    {
        public GameObject _root_go;
        public List<Vector3> _volume_positions;
        public List<LineScript> _line_scripts;
        // Sum of the line lengths
        public float _length;
    }
}
