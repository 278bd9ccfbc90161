using System.Collections.Generic;
using Diva.Interface;
using UnityEngine;

namespace Diva.Scene.Measure.Volumetry
{
    /// <summary>
    /// Volumetry functionality implementation. The user places points with the controller inside
    /// the volume, one Volumetry per label, whose points are joined one after the other.
    /// Positions are kept in volume coordinates, colours come from Constants.LABEL_COLORS.
    /// </summary>
    public class VolumetryInstance : VRFunction
    {
        [Header("Volumetry Specific")]
        // One entry per label, in the order the labels were first used
        public List<Volumetry> _volumetries;
        // The label that new points get
        public uint _current_label = 1;

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// points' local positions are the box's local positions.
        /// </summary>
        public override void Setup()
        {
            PlaceRootOnSurroundingBox();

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

        /// <summary>
        /// Deletes the touched point.
        /// </summary>
        public void DeleteVolumetry(GameObject volumetry_go)
        {
            VolumetryScript volumetry_script = volumetry_go.GetComponent<VolumetryScript>();
            if (volumetry_script != null)
            {
                DeletePoint(volumetry_script._volumetry, volumetry_script._volumetry._volumetry_scripts.IndexOf(volumetry_script));
            }
        }

        /// <summary>
        /// Deletes the first point of the given label (colour index) within 0.01 of the given
        /// volume position.
        /// </summary>
        public void DeleteVolumetry(int color_index, Vector3 volume_position)
        {
            Volumetry volumetry = _volumetries.Find(v => v._label == color_index);
            if (volumetry == null)
            {
                return;
            }
            int index = volumetry._volume_positions.FindIndex(p => Vector3.Distance(p, volume_position) < 0.01f);
            if (index >= 0)
            {
                DeletePoint(volumetry, index);
            }
        }

        /// <summary>
        /// Removes the point by its index, so the lists stay aligned; a volumetry left without
        /// points goes with its root.
        /// </summary>
        private void DeletePoint(Volumetry volumetry, int index)
        {
            Destroy(volumetry._volumetry_scripts[index].gameObject);
            volumetry._volume_positions.RemoveAt(index);
            volumetry._volumetry_scripts.RemoveAt(index);
            if (volumetry._volume_positions.Count == 0)
            {
                Destroy(volumetry._root_go);
                _volumetries.Remove(volumetry);
                return;
            }
            UpdateVolumetry(volumetry);
        }

        /// <summary>
        /// Adds a point of the current label at the controller's position and connects the label's
        /// points again. False when nothing changed (the controller is outside the volume).
        /// </summary>
        public bool ConnectVolumetry()
        {
            if (!_render_volume_info._box_interaction._controller_inside_volume)
            {
                return false;
            }
            AddPoint(_current_label, Utilities.Math.LocalToVolumePosition(_render_volume_info._box_interaction._controller_local_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth));
            return true;
        }

        /// <summary>
        /// Adds a point at the volume position to the label's volumetry, created on the label's
        /// first point with a root that carries the line joining the points.
        /// </summary>
        private void AddPoint(uint label, Vector3 volume_position)
        {
            Volumetry volumetry = _volumetries.Find(v => v._label == label);
            if (volumetry == null)
            {
                volumetry = new Volumetry();
                volumetry._label = label;
                volumetry._volume_positions = new List<Vector3>();
                volumetry._volumetry_scripts = new List<VolumetryScript>();
                volumetry._root_go = new GameObject("Label " + label);
                volumetry._root_go.transform.SetParent(_root_gameobject.transform);
                volumetry._root_go.transform.localScale = Vector3.one;
                volumetry._root_go.transform.localRotation = Quaternion.identity;
                volumetry._root_go.transform.localPosition = Vector3.zero;
                volumetry._root_go.AddComponent<MeshFilter>();
                MeshRenderer line_renderer = volumetry._root_go.AddComponent<MeshRenderer>();
                line_renderer.material = new Material(Shader.Find("Diva/Line"));
                line_renderer.material.SetColor(Constants.SHADER_ID_COLOR, Constants.LABEL_COLORS[label]);
                _volumetries.Add(volumetry);
            }

            // The 3D ball: its collider, renderer and script
            GameObject go_sphere = new GameObject();
            go_sphere.transform.SetParent(volumetry._root_go.transform);
            go_sphere.transform.localPosition = Utilities.Math.VolumeToLocalPosition(volume_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);
            VolumetryScript volumetry_script = go_sphere.AddComponent<VolumetryScript>();
            volumetry_script._collider = go_sphere.AddComponent<SphereCollider>();
            volumetry_script._mesh_renderer = go_sphere.AddComponent<MeshRenderer>();
            volumetry_script._mesh_renderer.material = new Material(Shader.Find("Diva/Line"));
            volumetry_script._volumetry = volumetry;
            volumetry_script._surrounding_box = _render_volume_info._surrounding_box;
            volumetry_script.SetColor(Constants.LABEL_COLORS[label]);

            volumetry._volume_positions.Add(volume_position);
            volumetry._volumetry_scripts.Add(volumetry_script);
            UpdateVolumetry(volumetry);
        }

        /// <summary>
        /// Numbers the label's points 1..N in their order and joins each to the previous one.
        /// </summary>
        private void UpdateVolumetry(Volumetry volumetry)
        {
            Vector3[] vertices = new Vector3[volumetry._volumetry_scripts.Count];
            int[] indices = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; ++i)
            {
                volumetry._volumetry_scripts[i].gameObject.name = "Volumetry Point " + (i + 1);
                vertices[i] = volumetry._volumetry_scripts[i].transform.localPosition;
                indices[i] = i;
            }
            Mesh mesh = volumetry._root_go.GetComponent<MeshFilter>().mesh;
            mesh.vertices = vertices;
            mesh.SetIndices(indices, MeshTopology.LineStrip, 0);
        }

        /// <summary>
        /// Moves to the next label, the one that new points get.
        /// </summary>
        public void ToggleLabel()
        {
            _current_label = (_current_label + 1) % (uint)Constants.LABEL_COLORS.Length;
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("tag"), Constants.LABEL_COLORS[_current_label]);
        }

        /// <summary>
        /// One inner array per Volumetry: each point's volume position in x, y, z and its label in
        /// w, so that LoadVolumetries, which takes the same shape, gives the labels back.
        /// </summary>
        public Vector4[][] GetVolumetryArray()
        {
            Vector4[][] volume_positions = new Vector4[_volumetries.Count][];
            for (int i = 0; i < _volumetries.Count; ++i)
            {
                volume_positions[i] = _volumetries[i]._volume_positions.ConvertAll(p => new Vector4(p.x, p.y, p.z, _volumetries[i]._label)).ToArray();
            }
            return volume_positions;
        }

        /// <summary>
        /// Replaces all points with the given ones, in the shape GetVolumetryArray returns.
        /// </summary>
        public void LoadVolumetries(Vector4[][] volume_positions)
        {
            Reset();

            if (volume_positions == null)
            {
                Debug.LogError("No volumetry content");
                return;
            }

            for (int i = 0; i < volume_positions.Length; ++i)
            {
                for (int j = 0; j < volume_positions[i].Length; ++j)
                {
                    AddPoint((uint)volume_positions[i][j].w, new Vector3(volume_positions[i][j].x, volume_positions[i][j].y, volume_positions[i][j].z));
                }
            }
        }

        public Volumetry[] GetVolumetry()
        {
            return _volumetries.ToArray();
        }
    } // End of VolumetryInstance class
} // End of Diva.Scene.Measure.Volumetry namespace
