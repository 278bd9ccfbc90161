using System.IO;
using System.Linq;
using UnityEngine;

using Diva.Compute;
using Diva.Interface;
using Diva.Scene;
using Diva.Scene.Interaction;
using Diva.Volume;

namespace Diva
{
    /// <summary>
    /// The one script the engine calls: it builds the contexts, opens the volume whose path the
    /// scene hands in and drives the compute context every frame.
    /// </summary>
    public class Startup : MonoBehaviour
    {
        // Set by the scene
        public Camera _camera;
        public GameObject _master_controller;
        public ControllerWidgetManager _controller_widget_manager;
        public string _volume_path;

        public ContextCompute _context_compute;
        public ContextScene<Diva.Volume.Volume> _context_scene;
        public Diva.Volume.Volume _volume;
        public VolumeStatus _load_status = VolumeStatus.NOT_LOADED;
        // The loaded volume in the scene, null until it is added
        public RenderResourceHandle _render_resource_handle;

        // The projection the projections tool shows, and whether one is being computed
        private float[] _projection = new float[256 * 256 * 4];
        private bool _projection_started;

        private void Awake()
        {
            Globals._camera = _camera;
            Globals._master_controller = _master_controller;
            Globals._controller_widget_manager = _controller_widget_manager;

            new IconCache();
            _context_compute = new ContextCompute();
            _context_scene = new ContextScene<Diva.Volume.Volume>();
            _context_compute.OnLoadVolume += OnLoadVolume;
            _context_scene.SetControllerScript(_master_controller.GetComponent<ControllerScript>());
        }

        private void Start()
        {
            _volume = new Diva.Volume.Volume();
            _load_status = OpenVolume(_volume._volume_data, _volume_path);
            if (_load_status == VolumeStatus.SUCCESS)
            {
                _load_status = _context_compute.LoadFrame(_volume, 0, false);
            }
            if (_load_status != VolumeStatus.SUCCESS)
            {
                Debug.Log("Startup: could not open " + _volume_path + ": " + _load_status);
            }
        }

        /// <summary>
        /// A .tif file is a stack, a folder of .tif files a sequence, .dcm files or a folder of them
        /// a DICOM series.
        /// </summary>
        private VolumeStatus OpenVolume(VolumeData volume_data, string path)
        {
            string[] files = Directory.Exists(path) ? Directory.GetFiles(path).OrderBy(f => f).ToArray() : new string[] { path };
            string[] dicom_files = files.Where(f => f.EndsWith(".dcm", System.StringComparison.OrdinalIgnoreCase)).ToArray();
            if (dicom_files.Length > 0)
            {
                // Filled in slice order per acquisition, which the loading job reads
                string[] sorted_files = new string[dicom_files.Length];
                VolumeStatus status = _context_compute.LoadMetaDataFromDICOM(volume_data, dicom_files, ref sorted_files);
                volume_data._file_paths = sorted_files;
                return status;
            }
            if (Directory.Exists(path))
            {
                volume_data._file_paths = files.Where(f => f.EndsWith(".tif") || f.EndsWith(".tiff")).ToArray();
                return _context_compute.LoadMetaDataFromSequence(volume_data, volume_data._file_paths);
            }
            volume_data._file_path = path;
            return _context_compute.LoadMetaDataFromStack(volume_data, path);
        }

        private void Update()
        {
            _context_compute.Update();
            if (_render_resource_handle != null)
            {
                UpdateProjection();
            }
        }

        /// <summary>
        /// While the projections tool is active (its overlay shown): hands the finished projection
        /// to the scene, then computes the next from the master controller's pose in the volume's
        /// box with the tool's shape and type. One projection is computed at a time.
        /// </summary>
        private void UpdateProjection()
        {
            RenderVolume<Diva.Volume.Volume> render_volume = _context_scene._render_volumes[_render_resource_handle._system_id];
            if (!render_volume._view_instance._projections_instance._projection_overlay_widget_go.activeSelf)
            {
                return;
            }
            if (_context_compute.GetProjection(_volume._volume_data, ref _projection) == VolumeStatus.SUCCESS)
            {
                _context_scene.SetProjectionData(_render_resource_handle, _projection);
            }
            else if (_projection_started)
            {
                return;
            }
            Transform box = render_volume._render_volume_info._surrounding_box;
            Transform controller = _master_controller.transform;
            Vector3 origin = box.InverseTransformPoint(controller.position);
            Vector3 direction = (box.InverseTransformPoint(controller.position + controller.forward) - origin).normalized;
            Vector3 up = (box.InverseTransformPoint(controller.position + controller.up) - origin).normalized;
            Vector3 right = (box.InverseTransformPoint(controller.position + controller.right) - origin).normalized;
            ProjectionParameters p = new ProjectionParameters
            {
                shape = _context_scene.GetProjectionShape(_render_resource_handle),
                type = _context_scene.GetProjectionType(_render_resource_handle),
                origin_x = origin.x, origin_y = origin.y, origin_z = origin.z,
                direction_x = direction.x, direction_y = direction.y, direction_z = direction.z,
                up_x = up.x, up_y = up.y, up_z = up.z,
                right_x = right.x, right_y = right.y, right_z = right.z
            };
            _projection_started = _context_compute.ComputeIntensityProjection(_volume._volume_data, p) == VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// The volume's box: the BoxCollider and BoxInteraction, its child the surrounding box
        /// scaled by the voxel sizes, the largest side 1. Then the scene sets up the volume's tools.
        /// </summary>
        private void OnLoadVolume(Diva.Volume.Volume volume)
        {
            VolumeData volume_data = volume._volume_data;
            Vector3 size = new Vector3(volume_data._width * volume_data._voxel_size_x,
                                       volume_data._height * volume_data._voxel_size_y,
                                       volume_data._depth * volume_data._voxel_size_z);
            size = size / Mathf.Max(size.x, Mathf.Max(size.y, size.z));

            GameObject box = new GameObject("Volume");
            box.AddComponent<BoxCollider>().size = size;
            box.AddComponent<BoxInteraction>();
            GameObject surrounding_box = new GameObject("Surrounding Box");
            surrounding_box.transform.SetParent(box.transform);
            surrounding_box.transform.localScale = size;
            // Identity for a TIFF volume; a DICOM volume turns so the patient stands upright
            box.transform.rotation = volume_data._volume_rotation;
            _render_resource_handle = _context_scene.AddVolume(volume, box, surrounding_box.transform);
        }
    }
}
