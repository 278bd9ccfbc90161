using System.IO;
using System.Linq;
using UnityEngine;

using Diva.Compute;
using Diva.Interface;
using Diva.Scene;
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

        private IconCache _icon_cache;

        private void Awake()
        {
            Globals._camera = _camera;
            Globals._master_controller = _master_controller;
            Globals._controller_widget_manager = _controller_widget_manager;

            _icon_cache = new IconCache();
            _context_compute = new ContextCompute();
            _context_scene = new ContextScene<Diva.Volume.Volume>();
            _context_compute.OnLoadVolume += OnLoadVolume;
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
                string[] sorted_files = null;
                return _context_compute.LoadMetaDataFromDICOM(volume_data, dicom_files, ref sorted_files);
            }
            if (Directory.Exists(path))
            {
                return _context_compute.LoadMetaDataFromSequence(volume_data, files.Where(f => f.EndsWith(".tif") || f.EndsWith(".tiff")).ToArray());
            }
            return _context_compute.LoadMetaDataFromStack(volume_data, path);
        }

        private void Update()
        {
            _context_compute.Update();
        }

        private void OnLoadVolume(Diva.Volume.Volume volume)
        {
            _load_status = VolumeStatus.SUCCESS;
        }
    }
}
