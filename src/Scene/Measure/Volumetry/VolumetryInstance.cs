using System;
using System.Collections.Generic;
using Diva.Interface;
using UnityEngine;

namespace Diva.Scene.Measure.Volumetry
{
    /// <summary>
    /// Volumetry functionality implementation. The user places points with the controller inside
    /// the volume, one Volumetry per label; the connected points of a label enclose a volume.
    /// Positions are kept in volume coordinates, colours come from Constants.LABEL_COLORS.
    /// </summary>
    public class VolumetryInstance : VRFunction
    {
        // Volumetry point (3D ball) scale
        private Vector3 _sphere_scale = (0.015f) * Vector3.one;

        [Header("Volumetry Specific")]
        // One entry per label, in the order the labels were first used
        public List<Volumetry> _volumetries;
        public GameObject _sphere_prefab;
        // The label that new points get
        public uint _current_label = 1;

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// points' local positions are the box's local positions.
        /// </summary>
        public override void Setup()
        {
            _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;
            _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;
            _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;
            _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);

            _volumetries = new List<Volumetry>();
        }

        public override void Enable()
        {
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.North, IconCache.GetIcon("close"), Color.red);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.South, IconCache.GetIcon("connect"), Color.white);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("tag"), Constants.LABEL_COLORS[_current_label]);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.West, IconCache.GetIcon("empty"), Color.clear);

            SetCollidersEnabled(true);
        }

        public override void Disable()
        {
            base.Disable();

            SetCollidersEnabled(false);
        }

        /// <summary>
        /// Destroys every point and every label root.
        /// </summary>
        public override void Reset()
        {
            for (int i = 0; i < _volumetries.Count; ++i)
            {
                Destroy(_volumetries[i]._root_go);
            }
            _volumetries.Clear();
        }

        private void SetCollidersEnabled(bool enabled)
        {
            for (int i = 0; i < _volumetries.Count; ++i)
            {
                for (int j = 0; j < _volumetries[i]._volumetry_scripts.Count; ++j)
                {
                    _volumetries[i]._volumetry_scripts[j]._collider.enabled = enabled;
                }
            }
        }

        public void DeleteVolumetry(GameObject volumetry_go)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the point of the given label (colour index) at the given volume position.
        /// </summary>
        public void DeleteVolumetry(int color_index, Vector3 volume_position)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds a point of the current label at the controller's position and connects the label's
        /// points again. False when nothing changed (the controller is outside the volume).
        /// </summary>
        public bool ConnectVolumetry()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moves to the next label, the one that new points get.
        /// </summary>
        public void ToggleLabel()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// One inner array per Volumetry: each point's volume position in x, y, z and its label in
        /// w. LoadVolumetries takes the same shape.
        /// </summary>
        public Vector4[][] GetVolumetryArray()
        {
            throw new NotImplementedException();
        }

        public void LoadVolumetries(Vector4[][] volume_positions)
        {
            throw new NotImplementedException();
        }

        public Volumetry[] GetVolumetry()
        {
            throw new NotImplementedException();
        }
    } // End of VolumetryInstance class
} // End of Diva.Scene.Measure.Volumetry namespace
