using System.Collections.Generic;

using UnityEngine;

using Dicom;
using Diva.Compute;
using Diva.Utilities;
using static Diva.Utilities.Bricking;

namespace Diva.Volume
{
    /// <summary>
    /// Everything ContextCompute keeps about one volume: format, voxels of the current frame,
    /// histograms, features, bricks, open files and compute buffers, and the state flags that
    /// the completion callbacks set.
    /// </summary>
    public class VolumeData
    {
        // Size in voxels of one frame.
        public uint _width, _height, _depth;
        public uint _number_of_channels;
        // 8 or 16.
        public ushort _bits_per_sample;
        // Value the kernels skip (DICOM padding); 2^bits for TIFF, which no voxel can hold.
        public int _pixel_padding_value;
        public uint _number_of_frames, _current_frame;
        // Bytes per TIFF scanline.
        public int _scanline_size;
        public ushort _samples_per_pixel;
        public bool _is_hyperstack;
        // Voxel sizes from the file (1 when unknown) and the scale set by the host.
        public float _voxel_size_x, _voxel_size_y, _voxel_size_z;
        public float _scale_x = 1.0f, _scale_y = 1.0f, _scale_z = 1.0f;

        // Voxels of the current frame, channels interleaved, x fastest, then y, then z.
        public byte[] _image_data;
        // One byte per voxel: the last computed feature.
        public byte[] _feature;
        // Current brick (padded by KERNEL_OFFSET) and its feature; fields, as they go by ref.
        public byte[] _brick_data;
        public byte[] _brick_feature_data;

        public uint[] _histograms;
        public uint[] _feature_histogram;
        public uint[] _histogram_2d;
        public float[] _normalized_log_histograms;
        public float[] _normalized_log_feature_histogram;
        public float[] _normalized_log_histogram_2d;
        // 256 x 256 RGBA floats written by the projection job.
        public float[] _interactive_projection;

        public List<KeyValuePair<FeatureType, byte[]>> _feature_packet;
        public List<byte[]> _received_brick_data_list;
        // Entry 0 holds the labels, then one column of feature bytes per appended feature.
        public List<byte[]> _voxel_features_list;
        public BrickInfo _brick_info;
        public uint _nominal_number_of_bricks;
        public int _brick_data_index;
        // Number of feature packets computed so far.
        public int _number_of_feature_packets;

        // Open files: one DICOM file of the series, or the TIFF file.
        public DicomFile _file_handles_dicom;
        public LibTiff.TIFFFile _file_handles_tiff;
        // Files of a TIFF sequence or of a DICOM series, in slice order; null for a single stack.
        public string[] _file_paths;
        // Path of the stack; saved features are named after it.
        public string _file_path;
        public TIFF.TIFFMetaData _tiff_metadata;
        public DICOM.DICOMMetadata _dicom_metadata;
        public ImageOrientation _image_orientation;
        public PatientPosition _patient_position;
        public Quaternion _volume_rotation = Quaternion.identity;

        // Buffers of the feature packet of the current brick, alive during one call.
        public Diva.Compute.ComputeBuffer _brick_compute_buffer, _brick_feature_compute_buffer;
        // 3D image of the volume that the projections sample; built on the first projection.
        public ComputeImageBuffer _volume_compute_buffer;
        // Transfer function image and sampler of the projections.
        public ComputeImage _tf_textures_buffer;

        private bool _metadata_loaded;
        private bool _loaded;
        private bool _histogram_computed;
        private bool _histogram_stretch_computed;
        private bool _histogram_2d_computed;
        private bool _projection_computed;
        private readonly bool[] _features_computed = new bool[System.Enum.GetValues(typeof(FeatureType)).Length];

        public bool IsMetadataLoaded()
        {
            return _metadata_loaded;
        }

        public void SetMetadataLoaded()
        {
            _metadata_loaded = true;
        }

        public bool IsLoaded()
        {
            return _loaded;
        }

        public void SetLoaded()
        {
            _loaded = true;
        }

        /// <summary>
        /// Clears the loaded flag and, with it, every result computed from the voxels.
        /// </summary>
        public void UnsetLoaded()
        {
            _loaded = false;
            _histogram_computed = false;
            _histogram_stretch_computed = false;
            _histogram_2d_computed = false;
            _projection_computed = false;
            System.Array.Clear(_features_computed, 0, _features_computed.Length);
        }

        public bool IsHistogramComputed()
        {
            return _histogram_computed;
        }

        public void SetHistogramComputed()
        {
            _histogram_computed = true;
        }

        public void SetHistogramStretchComputed()
        {
            _histogram_stretch_computed = true;
        }

        public bool IsHistogram2DComputed()
        {
            return _histogram_2d_computed;
        }

        public void SetHistogram2DComputed()
        {
            _histogram_2d_computed = true;
        }

        public bool IsFeatureComputed(FeatureType feature)
        {
            return _features_computed[(int)feature];
        }

        public void SetFeatureComputed(FeatureType feature)
        {
            _features_computed[(int)feature] = true;
        }

        public bool IsProjectionComputed()
        {
            return _projection_computed;
        }

        public void SetProjectionComputed()
        {
            _projection_computed = true;
        }

        public void UnsetProjectionComputed()
        {
            _projection_computed = false;
        }
    }
}
