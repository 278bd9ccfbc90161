/*
 * Serializable record tying a counter label to its root object, volume positions and CountScript
 * markers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Diva.Scene.Measure.Counter
{
    [System.Serializable]
    public class Count
    {
        public uint _label;
        public GameObject _root_go;
        public List<Vector3> _volume_positions;
        public List<CountScript> _count_scripts;
    }
}
