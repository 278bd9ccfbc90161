using System.Collections.Generic;
using UnityEngine;

namespace Diva.Scene.Interact.Selector
{
    /// <summary>
    /// The selection of one label: spheres given by their centres (volume positions) and radii
    /// (in voxels), their scripts under _root_go, all three lists index-aligned.
    /// </summary>
    [System.Serializable]
    public class Selection
    {
        public uint _label;
        public GameObject _root_go;
        public List<Vector3> _volume_positions;
        public List<uint> _sizes;
        public List<SelectorSphereScript> _selector_sphere_scripts;
    }
}
