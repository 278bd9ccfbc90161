/*
 * Loads volume metadata and image frames from TIFF stacks, TIFF file sequences or DICOM series
 * into a VolumeData, and computes histograms with OpenCL. The three metadata loaders check the
 * format, derive depth and brick layout, allocate the one-frame image, feature and histogram
 * buffers, and mark metadata as loaded, which LoadFrame requires. LoadFrame picks a loader by
 * format, channel count and bit depth, queues it on the thread pool, and records an
 * AsyncLoadFrameEvent in _events that shares a ManualResetEvent with the job. Update must then be
 * called repeatedly: it polls those events without blocking, runs SetFrameLoaded to raise
 * OnLoadFrame or OnLoadVolume, and retires finished OpenCL jobs queued by ComputeHistogram.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Dicom;
using System.Linq;


using OpenCL;
using Diva.Volume;
using Diva.Utilities;
using static Diva.Utilities.Bricking;

namespace Diva.Compute
{
    public partial class ContextCompute
    {
        /// <summary>
        /// Thread-pool entry point for 16-bit two-channel TIFF data; the argument must be a
        /// TIFFFileLoadingJobData, because the cast throws otherwise. A null _filenames selects the
        /// single multi-directory file reader. A non-null list selects the sequence reader, which
        /// reads the listed files. Both readers write into _bricks and report progress through
        /// _percentage.
        /// </summary>
        public static void _16BitTwoChannelTIFFFileLoadingJob(object data)
        {
            TIFFFileLoadingJobData job_data = (TIFFFileLoadingJobData)data;
            if (job_data._filenames == null)
            {
                TIFF.Load16BitTwoChannelHyperstack(job_data._file, job_data._scanline_size,
                                                    job_data._height, job_data._depth,
                                                    job_data._start_frame, job_data._bricks,
                                                    job_data._percentage);
            }
            else
            {
                TIFF.Load16BitTwoChannelHyperstackSequence(job_data._file, job_data._filenames, job_data._scanline_size,
                                                    job_data._height, job_data._depth,
                                                    job_data._start_frame, job_data._bricks,
                                                    job_data._percentage);
            }
            // Setting the event is the last step, so Update's WaitOne(0) succeeds only after the
            // bricks are filled, and only then is the volume marked loaded.
            job_data._reset_event.Set();
        }

        /// <summary>
        /// Returns before any voxel data is read. It validates the request, copies sizes and buffer
        /// references from VolumeData into a job object, queues the job, and registers a completion
        /// event. Loaded state is set later by SetFrameLoaded from Update. Example: with
        /// _number_of_frames = 3, frames 0 to 2 are accepted and frame 3 returns INVALID_FRAME.
        /// </summary>
        public VolumeStatus LoadFrame(Diva.Volume.Volume volume, uint frame, bool is_film)
        {
            VolumeData volume_data = volume._volume_data;

            // A LoadMetaDataFrom call must come first, since it allocates _image_data and sets the
            // sizes and handles that the job data copies below.
            if (!volume_data.IsMetadataLoaded())
            {
                return VolumeStatus.NOT_LOADED;
            }
            if (frame >= volume_data._number_of_frames)
            {
                return VolumeStatus.INVALID_FRAME;
            }



            WaitCallback job;
            // LoadMetaDataFromDICOM sets this handle, so a non-null value routes the request to
            // the DICOM loader.
            if (volume_data._file_handles_dicom != null)
            {
                job = _16BitOneChannelDICOMFileLoadingJob;
                DICOMFileLoadingJobData job_data = new DICOMFileLoadingJobData();
                // The event starts unsignaled and is shared by the job, which sets it, and the
                // AsyncLoadFrameEvent, which Update polls.
                ManualResetEvent reset_event = new ManualResetEvent(false);
                job_data._reset_event = reset_event;
                job_data._file = volume_data._file_handles_dicom;
                job_data._filenames = volume_data._file_paths;
                job_data._width = volume_data._dicom_metadata._width;
                job_data._height = volume_data._dicom_metadata._height;
                job_data._depth = volume_data._depth;
                job_data._image_orientation = volume_data._image_orientation;
                job_data._frame = frame;
                // _bricks is the same array object as _image_data, so the job writes voxels
                // straight into the volume's buffer.
                job_data._bricks = volume_data._image_data;
                job_data._pixel_padding_value = volume_data._pixel_padding_value;
                job_data._percentage = volume._progress_pointer;
                AsyncLoadFrameEvent load_frame_event = new AsyncLoadFrameEvent();
                load_frame_event.evt = reset_event;
                load_frame_event._callback = SetFrameLoaded;
                load_frame_event._volume = volume;
                load_frame_event._frame = frame;
                load_frame_event._is_film = is_film;
                // The callback, volume, frame and film flag stored here are what Update passes
                // back once the event is signaled.
                _events.Add(load_frame_event);
                ThreadPool.QueueUserWorkItem(job, job_data);
            }
            else
            {
                LibTiff.TIFFFile file = volume_data._file_handles_tiff;
                // 8-bit hyperstacks are dispatched by channel count 1 to 4, and 16-bit hyperstacks
                // by 1 or 2. Any file that is not a hyperstack falls to the 8-bit one-channel
                // loader whatever its bit depth. Example: a 16-bit hyperstack with 2 channels gets
                // _16BitTwoChannelTIFFFileLoadingJob.
                if (volume_data._is_hyperstack && volume_data._bits_per_sample == 8)
                {
                    if (volume_data._number_of_channels == 1)
                    {
                        job = _8BitOneChannelTIFFFileLoadingJob;
                    }
                    else if (volume_data._number_of_channels == 2)
                    {
                        job = _8BitTwoChannelTIFFFileLoadingJob;
                    }
                    else if (volume_data._number_of_channels == 3)
                    {
                        job = _8BitThreeChannelTIFFFileLoadingJob;
                    }
                    else if (volume_data._number_of_channels == 4)
                    {
                        job = _8BitFourChannelTIFFFileLoadingJob;
                    }
                    else
                    {
                        // An unsupported channel count closes the TIFF handle and returns before
                        // any event is registered or job queued.
                        job = null;
                        Debug.LogError("Volume::Context::LoadDataFromFile: Unsupported format!");
                        LibTiff.Wrapper.TIFFClose(file);
                        return VolumeStatus.UNSUPPORTED_FORMAT;
                    }
                }
                else if (volume_data._is_hyperstack && volume_data._bits_per_sample == 16)
                {
                    if (volume_data._number_of_channels == 1)
                    {
                        Debug.Log("Volume::Context::LoadDataFromFile: 16 bits single channel file.");
                        job = _16BitOneChannelTIFFFileLoadingJob;
                    }
                    else if (volume_data._number_of_channels == 2)
                    {
                        Debug.Log("Volume::Context::LoadDataFromFile: 16 bits double channel file.");
                        job = _16BitTwoChannelTIFFFileLoadingJob;
                    }
                    else
                    {
                        Debug.Log("Volume::Context::LoadDataFromFile: Unsupported format!");
                        LibTiff.Wrapper.TIFFClose(file);
                        return VolumeStatus.UNSUPPORTED_FORMAT;
                    }
                }
                else
                {
                    // Files that are not hyperstacks take this branch at any bit depth.
                    job = _8BitOneChannelTIFFFileLoadingJob;
                }

                TIFFFileLoadingJobData job_data = new TIFFFileLoadingJobData();
                ManualResetEvent reset_event = new ManualResetEvent(false);
                job_data._reset_event = reset_event;
                job_data._file = volume_data._file_handles_tiff;
                job_data._filenames = volume_data._file_paths;
                job_data._scanline_size = volume_data._scanline_size;
                job_data._height = volume_data._height;
                job_data._depth = volume_data._depth;
                // For TIFF the requested frame is passed as the starting frame; the loader finds
                // its directories from it.
                job_data._start_frame = frame;
                job_data._bricks = volume_data._image_data;
                job_data._percentage = volume._progress_pointer;
                AsyncLoadFrameEvent load_frame_event = new AsyncLoadFrameEvent();
                load_frame_event.evt = reset_event;
                load_frame_event._callback = SetFrameLoaded;
                load_frame_event._volume = volume;
                load_frame_event._frame = frame;
                load_frame_event._is_film = is_film;
                _events.Add(load_frame_event);
                ThreadPool.QueueUserWorkItem(job, job_data);
            }

            // SUCCESS here means only that the job was queued.
            return VolumeStatus.SUCCESS;
        }
        /// <summary>
        /// Opens one multi-directory TIFF and keeps its handle in _file_handles_tiff for later
        /// LoadFrame calls. It then validates the metadata, derives the per-frame depth and brick
        /// layout, and allocates the per-frame buffers. Each validation failure after the open
        /// closes the handle before returning. Only an open failure also shows a modal window.
        /// </summary>
        public VolumeStatus LoadMetaDataFromStack(VolumeData volume_data, string filename)
        {
            LibTiff.TIFFFile file = LibTiff.Wrapper.TIFFOpen(filename, "r");
            // A zero native pointer in the returned struct is how a failed TIFFOpen is detected.
            if (file.file == IntPtr.Zero)
            {
                Globals.ShowModalWindow("Could not open file:\n" + filename);
                Debug.LogError("Volume::Context::LoadDataFromFile: Could not open file " + filename);
                return VolumeStatus.FILE_DOES_NOT_EXIST;
            }
            volume_data._file_handles_tiff = file;

            TIFF.TIFFMetaData meta_data = new TIFF.TIFFMetaData();
            TIFF.TIFFStatus status_code = Diva.Utilities.TIFF.ReadMetadata(file, ref meta_data);
            meta_data._filename = filename;

            // Negative TIFFStatus values signal a read error; zero and positive values are
            // accepted.
            if (status_code < 0)
            {
                Debug.LogError("Volume::Context::LoadDataFromFile: Error while reading TIFF file metadata.");
                LibTiff.Wrapper.TIFFClose(file);
                return VolumeStatus.METADATA_READ_FAILED;
            }
            if (meta_data._bits_per_sample != 8 && meta_data._bits_per_sample != 16)
            {
                Debug.LogError("Volume::Context::LoadDataFromFile: Only 8-bits and 16-bits stacks are supported for now!");
                LibTiff.Wrapper.TIFFClose(file);
                return VolumeStatus.UNSUPPORTED_FORMAT;
            }

            // 16-bit data is limited to the one- and two-channel loaders that LoadFrame has for
            // that depth.
            if (meta_data._bits_per_sample == 16 && (meta_data._number_of_channels != 1 && meta_data._number_of_channels != 2))
            {
                Debug.LogError("Volume::Context::LoadDataFromFile: Only single and double channel 16-bits stack are supported for now!");
                LibTiff.Wrapper.TIFFClose(file);
                return VolumeStatus.UNSUPPORTED_FORMAT;
            }

            // This guard keeps the divisions below from dividing by zero frames or, for
            // hyperstacks, zero channels.
            if (meta_data._number_of_frames == 0 || (meta_data._is_hyperstack && meta_data._number_of_channels == 0))
            {
                Debug.LogError("Volume::Context::LoadDataFromFile: Invalid number of frames or channels in TIFF file metadata.");
                LibTiff.Wrapper.TIFFClose(file);
                return VolumeStatus.UNSUPPORTED_FORMAT;
            }

            // Directories are split evenly across channels and frames, with integer division.
            // Example: 120 directories, 2 channels and 3 frames give depth 20, and 121 directories
            // also give 20. A plain stack with 60 directories and 1 frame gives 60.
            uint depth;
            if (meta_data._is_hyperstack)
            {
                depth = meta_data._number_of_directories / meta_data._number_of_channels / meta_data._number_of_frames;
            }
            else
            {
                depth = meta_data._number_of_directories / meta_data._number_of_frames;
            }
            BrickInfo brick_info = new BrickInfo();
            // The brick grid comes from the volume size, and the nominal brick count is the
            // product of its three axis counts.
            Bricking.ComputeBrickInformation(meta_data._width, meta_data._height, depth, ref brick_info);
            uint number_of_bricks = brick_info._x_bricks * brick_info._y_bricks * brick_info._z_bricks;

            int num_of_channels = (int)meta_data._number_of_channels;
            // The buffer holds a single frame, because no frame factor is included: width × height
            // × depth × bytes per sample × channels. Example: 512 × 512 × 20 at 16 bits with 2
            // channels gives 20,971,520 bytes.
            byte[] image_data = new byte[meta_data._width * meta_data._height * depth * (meta_data._bits_per_sample / 8) * (uint)num_of_channels];
            // The feature buffer has the same voxel count and sample width, but only one channel.
            byte[] feature_data = new byte[meta_data._width * meta_data._height * depth * (meta_data._bits_per_sample / 8)];

            volume_data._feature_packet = new List<KeyValuePair<FeatureType, byte[]>>();

            // Each brick edge is padded by KERNEL_OFFSET on both sides, so edge B with offset K
            // gives a (B + 2K)³ byte scratch buffer.
            uint brick_size = brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
            volume_data._brick_feature_data = new byte[brick_size * brick_size * brick_size];
            volume_data._brick_data = null;
            volume_data._received_brick_data_list = new List<byte[]>();
            volume_data._interactive_projection = new float[262144];


            volume_data._width = meta_data._width;
            volume_data._height = meta_data._height;
            volume_data._depth = depth;
            // Orientation and spacing are not taken from the file here, so the volume gets no
            // orientation and unit voxel sizes on all axes.
            volume_data._image_orientation = Diva.Volume.ImageOrientation.None;
            volume_data._voxel_size_x = 1.0f;
            volume_data._voxel_size_y = 1.0f;
            volume_data._voxel_size_z = 1.0f;
            volume_data._number_of_channels = meta_data._number_of_channels;
            volume_data._bits_per_sample = meta_data._bits_per_sample;
            volume_data._samples_per_pixel = meta_data._samples_per_pixel;
            volume_data._scanline_size = meta_data._scanline_size;
            volume_data._is_hyperstack = meta_data._is_hyperstack;
            volume_data._nominal_number_of_bricks = number_of_bricks;
            volume_data._brick_info = brick_info;
            volume_data._number_of_frames = meta_data._number_of_frames;
            volume_data._current_frame = 0;
            volume_data._image_data = image_data;
            volume_data._feature = feature_data;
            volume_data._histograms = null;
            // The normalized log histograms use 256 bins per channel whatever the bit depth, and
            // the 2D histograms are 256 × 256.
            volume_data._normalized_log_histograms = new float[num_of_channels * 256];
            volume_data._feature_histogram = null;
            volume_data._normalized_log_feature_histogram = new float[256];
            volume_data._histogram_2d = new uint[256 * 256];
            volume_data._normalized_log_histogram_2d = new float[256 * 256];
            // The padding value is PowerOf2 of the bit depth, the same quantity ComputeHistogram
            // uses as its bin count per channel.
            volume_data._pixel_padding_value = (int)Diva.Utilities.Math.PowerOf2(volume_data._bits_per_sample);
            volume_data._tiff_metadata = meta_data;
            // The flag is set only after every field is assigned, because LoadFrame checks it
            // before reading those fields.
            volume_data.SetMetadataLoaded();
            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Opens every file in the sequence and validates each one's metadata. Each read fills the
        /// same meta_data struct, so the values kept are those of the last file, and any file that
        /// fails stops the load. The directory count is then replaced by the file count, so every
        /// file counts as one directory. _filename becomes the folder of the first file.
        /// </summary>
        public VolumeStatus LoadMetaDataFromSequence(VolumeData volume_data, string[] files)
        {
            TIFF.TIFFMetaData meta_data = new TIFF.TIFFMetaData();
            for (int i = 0; i < files.Length; i++)
            {
                LibTiff.TIFFFile file = LibTiff.Wrapper.TIFFOpen(files[i], "r");
                if (file.file == IntPtr.Zero)
                {
                    // Unlike the stack loader, an open failure here only logs and does not show a
                    // modal window.
                    Debug.LogError("Volume::Context::LoadDataFromFile: Could not open file " + files[i]);
                    return VolumeStatus.FILE_DOES_NOT_EXIST;
                }
                // The handle held so far is closed before the new one is stored, so one TIFF
                // handle stays open at a time and the last file's handle is the one kept.
                LibTiff.Wrapper.TIFFClose(volume_data._file_handles_tiff);
                volume_data._file_handles_tiff = file;

                TIFF.TIFFStatus status_code = Diva.Utilities.TIFF.ReadMetadata(file, ref meta_data);
                meta_data._filename = Path.GetDirectoryName(files[0]);

                if (status_code < 0)
                {
                    Debug.LogError("Volume::Context::LoadDataFromFile: Error while reading TIFF file metadata.");
                    LibTiff.Wrapper.TIFFClose(file);
                    return VolumeStatus.METADATA_READ_FAILED;
                }
                if (meta_data._bits_per_sample != 8 && meta_data._bits_per_sample != 16)
                {
                    Debug.LogError("Volume::Context::LoadDataFromFile: Only 8-bits and 16-bits stacks are supported for now!");
                    LibTiff.Wrapper.TIFFClose(file);
                    return VolumeStatus.UNSUPPORTED_FORMAT;
                }

                if (meta_data._bits_per_sample == 16 && (meta_data._number_of_channels != 1 && meta_data._number_of_channels != 2))
                {
                    Debug.LogError("Volume::Context::LoadDataFromFile: Only single and double channel 16-bits stack are supported for now!");
                    LibTiff.Wrapper.TIFFClose(file);
                    return VolumeStatus.UNSUPPORTED_FORMAT;
                }

                if (meta_data._number_of_frames == 0 || (meta_data._is_hyperstack && meta_data._number_of_channels == 0))
                {
                    Debug.LogError("Volume::Context::LoadDataFromFile: Invalid number of frames or channels in TIFF file metadata.");
                    LibTiff.Wrapper.TIFFClose(file);
                    return VolumeStatus.UNSUPPORTED_FORMAT;
                }
            }

            // Example: 200 files with 1 channel and 1 frame give depth 200 below; with 2 frames,
            // not a hyperstack, they give 100.
            meta_data._number_of_directories = (ushort)files.Length;

            uint depth;


            if (meta_data._is_hyperstack)
            {
                depth = meta_data._number_of_directories / meta_data._number_of_channels / meta_data._number_of_frames;
            }
            else
            {
                depth = meta_data._number_of_directories / meta_data._number_of_frames;
            }

            BrickInfo brick_info = new BrickInfo();
            Bricking.ComputeBrickInformation(meta_data._width, meta_data._height, depth, ref brick_info);
            uint number_of_bricks = brick_info._x_bricks * brick_info._y_bricks * brick_info._z_bricks;

            int num_of_channels = (int)meta_data._number_of_channels;
            byte[] image_data = new byte[meta_data._width * meta_data._height * depth * (meta_data._bits_per_sample / 8) * (uint)num_of_channels];
            byte[] feature_data = new byte[meta_data._width * meta_data._height * depth * (meta_data._bits_per_sample / 8)];

            volume_data._feature_packet = new List<KeyValuePair<FeatureType, byte[]>>();

            uint brick_size = brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
            volume_data._brick_feature_data = new byte[brick_size * brick_size * brick_size];
            volume_data._brick_data = null;
            volume_data._received_brick_data_list = new List<byte[]>();
            volume_data._interactive_projection = new float[262144];


            volume_data._width = meta_data._width;
            volume_data._height = meta_data._height;
            volume_data._depth = depth;
            volume_data._image_orientation = Diva.Volume.ImageOrientation.None;
            volume_data._voxel_size_x = 1.0f;
            volume_data._voxel_size_y = 1.0f;
            volume_data._voxel_size_z = 1.0f;
            volume_data._number_of_channels = meta_data._number_of_channels;
            volume_data._bits_per_sample = meta_data._bits_per_sample;
            volume_data._samples_per_pixel = meta_data._samples_per_pixel;
            volume_data._scanline_size = meta_data._scanline_size;
            volume_data._is_hyperstack = meta_data._is_hyperstack;
            volume_data._nominal_number_of_bricks = number_of_bricks;
            volume_data._brick_info = brick_info;
            volume_data._number_of_frames = meta_data._number_of_frames;
            volume_data._normalized_log_histograms = new float[num_of_channels * 256];
            volume_data._histograms = null;
            volume_data._feature_histogram = null;
            volume_data._normalized_log_feature_histogram = new float[256];
            volume_data._histogram_2d = new uint[256 * 256];
            volume_data._normalized_log_histogram_2d = new float[256 * 256];
            volume_data._current_frame = 0;
            volume_data._image_data = image_data;
            volume_data._feature = feature_data;
            volume_data._pixel_padding_value = (int)Diva.Utilities.Math.PowerOf2(volume_data._bits_per_sample);
            volume_data._tiff_metadata = meta_data;
            volume_data.SetMetadataLoaded();

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Reads every file's metadata and its instance and acquisition numbers. Distinct
        /// acquisition numbers become frames, and zero-based instance numbers become slice indices
        /// within a frame. For the multi-frame layout, sorted_files must be preallocated by the
        /// caller with at least files.Length slots. Two middle slices then give the orientation and
        /// slice spacing, some orientations reverse the slice order, and the buffers are allocated
        /// as in the TIFF loaders.
        /// </summary>
        public VolumeStatus LoadMetaDataFromDICOM(VolumeData volume_data, string[] files, ref string[] sorted_files)
        {
            float slice_delta;
            DICOM.DICOMMetadata meta_data = new DICOM.DICOMMetadata();

            int[] instance_numbers = new int[files.Length];
            int[] acquisition_numbers = new int[files.Length];
            List<int> acquisition_number_list = new List<int>();
            for (int i = 0; i < files.Length; i++)
            {
                DicomFile dicom_file = DicomFile.Open(files[i]);
                if (dicom_file == null)
                {
                    Debug.LogError("Volume::Context::LoadDataFromFile: Could not open file " + files[i]);
                    return VolumeStatus.FILE_DOES_NOT_EXIST;
                }
                // Only the last opened file's handle is kept. Being non-null marks the volume as
                // DICOM for LoadFrame and DestroyVolume.
                volume_data._file_handles_dicom = dicom_file;

                DicomDataset dicom_dataset = dicom_file.Dataset;
                int status_code = DICOM.ReadDICOMMetadata(dicom_dataset, ref meta_data);
                // InstanceNumber minus one gives a zero-based slice index, and Int32.Parse throws
                // on a non-numeric tag. A missing tag defaults to the loop index, so file 0
                // without the tag gets -1. That makes z_min negative and forces the single-frame
                // fallback below.
                instance_numbers[i] = Int32.Parse(dicom_dataset.Get<string>(DicomTag.InstanceNumber, i.ToString()), System.Globalization.CultureInfo.InvariantCulture) - 1;
                // A missing AcquisitionNumber counts as 0; each distinct value is collected once
                // to become one frame.
                acquisition_numbers[i] = Int32.Parse(dicom_dataset.Get<string>(DicomTag.AcquisitionNumber, 0.ToString()), System.Globalization.CultureInfo.InvariantCulture);
                if (!acquisition_number_list.Contains(acquisition_numbers[i]))
                {
                    acquisition_number_list.Add(acquisition_numbers[i]);
                }
                if (status_code == -1)
                {
                    Debug.LogError("Volume::Context::LoadDataFromFile: Error while reading DICOM file metadata.");
                    return VolumeStatus.METADATA_READ_FAILED;
                }
                if (meta_data._bits_per_sample != 8 && meta_data._bits_per_sample != 16)
                {
                    Debug.LogError("Volume::Context::LoadDataFromFile: Only 8-bits and 16-bits stacks are supported for now!");
                    return VolumeStatus.UNSUPPORTED_FORMAT;
                }
            }
            // After sorting, frame index a is the a-th smallest acquisition number.
            acquisition_number_list.Sort();
            // z_min starts at 0, so it only drops below zero when some index is negative; z_size
            // ends as the largest zero-based slice index.
            int z_size = -1;
            int z_min = 0;
            for (int i = 0; i < instance_numbers.Length; i++)
            {
                z_size = Mathf.Max(z_size, instance_numbers[i]);
                z_min = Mathf.Min(z_min, instance_numbers[i]);
            }
            uint frames = 1;
            uint depth = 1;
            // Every index must be non-negative, (largest index + 1) × acquisitions must fit in the
            // file count, and sorted_files must be big enough. Example: 60 files with acquisitions
            // {1,2,3} and instances 1 to 20 give 20 × 3 = 60 ≤ 60, so 3 frames of depth 20. A file
            // with acquisition 2 and instance 5 goes to slot 1 × 20 + 4 = 24. The long cast keeps
            // the product from overflowing int.
            if (z_min >= 0 && (long)(z_size + 1) * acquisition_number_list.Count <= files.Length
                && sorted_files != null && sorted_files.Length >= files.Length)
            {
                frames = (uint)acquisition_number_list.Count;
                depth = (uint)files.Length / frames;
                for (int a = 0; a < frames; a++)
                {
                    for (int z = 0; z < files.Length; z++)
                    {
                        if (acquisition_number_list[a] == acquisition_numbers[z])
                        {
                            sorted_files[(int)(a * depth + instance_numbers[z])] = files[z];
                        }
                    }
                }
            }
            else
            {
                // In the fallback everything is one frame. sorted_files becomes the same array as
                // files, so Array.Sort reorders the caller's files array, and instance_numbers
                // with it, by ascending instance number.
                sorted_files = files;
                Array.Sort(instance_numbers, sorted_files);
            }


            // Picks two neighbouring slices near the middle with half = max(0, min(len/2, len−2)).
            // Example: 60 files use slots 30 and 31, and 2 files use 0 and 1. A single file gives
            // half 0, and the second index clamps to 0 as well, so the same file is read twice.
            int half = Mathf.Max(0, Mathf.Min(sorted_files.Length / 2, sorted_files.Length - 2));

            DicomFile dicom_file0 = DicomFile.Open(sorted_files[half]);
            DicomFile dicom_file1 = DicomFile.Open(sorted_files[Mathf.Min(half + 1, sorted_files.Length - 1)]);

            DicomDataset dicom_dataset0 = dicom_file0.Dataset;
            DicomDataset dicom_dataset1 = dicom_file1.Dataset;
            DICOM.DICOMMetadata meta_data0 = new DICOM.DICOMMetadata();
            DICOM.DICOMMetadata meta_data1 = new DICOM.DICOMMetadata();

            DICOM.ReadDICOMMetadata(dicom_dataset0, ref meta_data0);
            DICOM.ReadDICOMMetadata(dicom_dataset1, ref meta_data1);

            Vector3 pos0 = meta_data0._image_position_patient;
            Vector3 pos1 = meta_data1._image_position_patient;

            slice_delta = 1;
            // slice_delta starts at 1 and is updated by reference from the two slice positions;
            // its absolute value becomes the slice spacing below.
            volume_data._image_orientation = DICOM.GetImageOrientation(pos0, pos1, ref slice_delta);
            volume_data._patient_position = DICOM.GetPatientPosition(meta_data0._patient_position);
            volume_data._volume_rotation = DICOM.GetVolumeRotation(volume_data._image_orientation, volume_data._patient_position);
            Debug.Log(volume_data._image_orientation + "\t" + volume_data._patient_position);
            // For these three orientations the slices are reversed inside each frame block of
            // files.Length / frames entries, so frames keep their places. Example: 60 files in 3
            // frames reverse ranges 0–19, 20–39 and 40–59. In the fallback this also reorders the
            // caller's files array, since the two are the same array.
            if (volume_data._image_orientation == ImageOrientation.PositiveY
                || volume_data._image_orientation == ImageOrientation.NegativeX
                || volume_data._image_orientation == ImageOrientation.PositiveZ)
            {
                for (int a = 0; a < frames; a++)
                {
                    Array.Reverse(sorted_files, (int)(a * (files.Length / frames)), (int)(files.Length / frames));
                }
            }
            meta_data._slice_location_delta = Mathf.Abs(slice_delta);
            meta_data._number_of_frames = frames;
            meta_data._number_of_images = (ushort)files.Length;

            // Depth is recomputed as images per frame through a string round trip. Example: 60
            // images in 3 frames give 20; the fallback gives 60 with 1 frame.
            uint.TryParse((meta_data._number_of_images / meta_data._number_of_frames).ToString(), out depth);
            BrickInfo brick_info = new BrickInfo();

            int number_of_channels;
            uint scan_line;
            volume_data._width = meta_data._width;
            volume_data._height = meta_data._height;
            volume_data._depth = depth;
            // Zero or negative spacing falls back to 1. X and Y share the pixel spacing, and Z
            // uses the slice delta.
            volume_data._voxel_size_x = meta_data._pixel_spacing > 0f ? meta_data._pixel_spacing : 1f;
            volume_data._voxel_size_y = meta_data._pixel_spacing > 0f ? meta_data._pixel_spacing : 1f;
            volume_data._voxel_size_z = meta_data._slice_location_delta > 0f ? meta_data._slice_location_delta : 1f;

            Diva.Utilities.Bricking.ComputeBrickInformation(volume_data._width, volume_data._height, volume_data._depth, ref brick_info);
            uint number_of_bricks = brick_info._x_bricks * brick_info._y_bricks * brick_info._z_bricks;

            number_of_channels = (int)meta_data._number_of_channels;
            byte[] image_data = new byte[volume_data._width * volume_data._height * volume_data._depth *
                (meta_data._bits_per_sample / 8) * (uint)number_of_channels];
            byte[] feature_data = new byte[volume_data._width * volume_data._height * volume_data._depth * (meta_data._bits_per_sample / 8)];

            // allocate memory for features
            volume_data._feature_packet = new List<KeyValuePair<FeatureType, byte[]>>();

            uint brick_size = brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
            volume_data._brick_feature_data = new byte[brick_size * brick_size * brick_size];
            volume_data._brick_data = null;
            volume_data._received_brick_data_list = new List<byte[]>();
            volume_data._interactive_projection = new float[262144];
            volume_data._number_of_channels = meta_data._number_of_channels;
            volume_data._bits_per_sample = meta_data._bits_per_sample;
            volume_data._samples_per_pixel = meta_data._samples_per_pixel;
            volume_data._nominal_number_of_bricks = number_of_bricks;
            volume_data._brick_info = brick_info;
            volume_data._number_of_frames = meta_data._number_of_frames;
            volume_data._histograms = null;
            volume_data._normalized_log_histograms = new float[number_of_channels * 256];
            volume_data._feature_histogram = null;
            volume_data._normalized_log_feature_histogram = new float[256];
            volume_data._histogram_2d = new uint[256 * 256];
            volume_data._normalized_log_histogram_2d = new float[256 * 256];
            volume_data._current_frame = 0;
            volume_data._image_data = image_data;
            volume_data._feature = feature_data;
            // Unlike the TIFF paths, DICOM keeps the padding value read from the file.
            volume_data._pixel_padding_value = meta_data._pixel_padding_value;
            volume_data._dicom_metadata = meta_data;
            volume_data.SetMetadataLoaded();

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Callback that Update runs after a load job has signaled its event. It marks the volume
        /// loaded and records the frame as current. It raises OnLoadFrame when is_film is set and
        /// OnLoadVolume otherwise, so each completed load raises only one of the two events.
        /// </summary>
        private void SetFrameLoaded(Diva.Volume.Volume volume, uint frame, bool is_film)
        {
            volume._volume_data.SetLoaded();
            volume._volume_data._current_frame = frame;
            if (is_film)
            {
                // Trigger the event handler
                OnLoadFrame?.Invoke(volume, frame);
            }
            else
            {
                OnLoadVolume?.Invoke(volume);
            }
        }

        /// <summary>
        /// Each pending load is checked with a zero timeout, so Update never blocks. The loop walks
        /// backwards so that RemoveAt does not skip the next entry. Loads that finish in any order
        /// are handled on whichever call first sees them signaled.
        /// </summary>
        public void Update()
        {
            for (int i = _events.Count - 1; i >= 0; i--)
            {
                if (_events[i].evt.WaitOne(0))
                {
                    _events[i].Invoke();
                    _events.RemoveAt(i);
                }
            }

            PollCLEvents();
        }

        /// <summary>
        /// Finished OpenCL jobs are removed first, then terminated and cleaned up; the list is
        /// walked backwards for the same RemoveAt reason as in Update.
        /// </summary>
        private void PollCLEvents()
        {
            for (int i = _compute_jobs.Count - 1; i >= 0; i--)
            {
                ComputeJob job = _compute_jobs[i];
                if (job.IsComplete())
                {
                    _compute_jobs.RemoveAt(i);
                    job.Terminate();
                    job.Cleanup();
                }
            }
        }

        /// <summary>
        /// Releases the compute buffer when present and drops the CPU image and feature arrays when
        /// the volume is loaded. A TIFF handle is closed only for volumes without a DICOM handle.
        /// It returns SUCCESS in every case.
        /// </summary>
        public VolumeStatus DestroyVolume(Diva.Volume.Volume volume)
        {
            if (volume._volume_data._volume_compute_buffer != null)
            {
                volume._volume_data._volume_compute_buffer.Delete();
                volume._volume_data._volume_compute_buffer = null;
            }
            if (volume._volume_data.IsLoaded())
            {
                volume._volume_data._feature = null;
                volume._volume_data._image_data = null;
                volume._volume_data.UnsetLoaded();
            }
            if (volume._volume_data._file_handles_dicom == null)
            {
                LibTiff.Wrapper.TIFFClose(volume._volume_data._file_handles_tiff);
            }
            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// On success data is the volume's own _image_data array, so changes to it change the
        /// volume; a volume that is not loaded yields null and NOT_LOADED.
        /// </summary>
        public VolumeStatus GetVolumeData(VolumeData volume_data, out byte[] data)
        {
            if (!volume_data.IsLoaded())
            {
                data = null;
                return VolumeStatus.NOT_LOADED;
            }

            data = volume_data._image_data;
            return VolumeStatus.SUCCESS;
        }

        public bool IsLoaded(VolumeData volume_data)
        {
            return volume_data.IsLoaded();
        }

        /// <summary>
        /// The scale values are stored as given, with no range check.
        /// </summary>
        public VolumeStatus SetScale(VolumeData volume_data, float scale_x, float scale_y, float scale_z)
        {
            volume_data._scale_x = scale_x;
            volume_data._scale_y = scale_y;
            volume_data._scale_z = scale_z;
            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Counts voxel values on the GPU for one compute buffer. It picks a kernel by channel
        /// count and bit depth, creates a zeroed device histogram, and runs one work item per
        /// voxel. It then reads the counts back with a blocking read into histogram, which is
        /// replaced by a new array, and hands the buffer to a HistogramComputeJob that PollCLEvents
        /// retires later. It can optionally stretch the result.
        /// </summary>
        public VolumeStatus ComputeHistogram
        (
            VolumeData volume_data,
            ref uint[] histogram,
            ref ComputeBuffer compute_buffer,
            bool stretch_histogram
        )
        {
            uint size_x = compute_buffer._size_x;
            uint size_y = compute_buffer._size_y;
            uint size_z = compute_buffer._size_z;

            cl_kernel kernel = new cl_kernel();
            // One and two channels choose a kernel by 8 or 16 bits, three and four channels only
            // have byte kernels, and any other channel count returns UNSUPPORTED_FORMAT before any
            // OpenCL object is created.
            switch (compute_buffer._number_of_channels)
            {
                case 1:
                    {
                        switch (compute_buffer._bits_per_sample)
                        {
                            case 8:
                                {
                                    kernel = _histogram_kernels[(int)VolumeType.UNSIGNED_BYTE_VOLUME];
                                    break;
                                }
                            case 16:
                                {
                                    kernel = _histogram_kernels[(int)VolumeType.UNSIGNED_SHORT_VOLUME];
                                    break;
                                }
                        }
                        break;
                    }
                case 2:
                    {
                        switch (compute_buffer._bits_per_sample)
                        {
                            case 8:
                                {
                                    kernel = _histogram_kernels[(int)VolumeType.RG_BYTE_VOLUME];
                                    break;
                                }
                            case 16:
                                {
                                    kernel = _histogram_kernels[(int)VolumeType.RG_SHORT_VOLUME];
                                    break;
                                }
                        }
                        break;
                    }
                case 3:
                    {
                        kernel = _histogram_kernels[(int)VolumeType.RGB_BYTE_VOLUME];
                        break;
                    }
                case 4:
                    {
                        kernel = _histogram_kernels[(int)VolumeType.RGBA_BYTE_VOLUME];
                        break;
                    }
                default:
                    {
                        Debug.LogError("Error in selecting the histogram kernel.");
                        return VolumeStatus.UNSUPPORTED_FORMAT;
                    }
            }

            cl_context context = new cl_context();
            cl_command_queue queue = new cl_command_queue();
            _compute_context.GetContextAndQueue(ref context, ref queue);

            // Local variables
            cl_mem memory_obj;

            // Memory handlers
            GCHandle volume_handle = compute_buffer._gc_handle;

            // The histogram has one block of PowerOf2(bits) bins for each channel, laid out in a
            // single flat array.
            histogram = new uint[compute_buffer._number_of_channels * Diva.Utilities.Math.PowerOf2(compute_buffer._bits_per_sample)];
            // The array is pinned so its address stays valid while OpenCL copies from it at buffer
            // creation and into it during the read.
            GCHandle histogram_handle = GCHandle.Alloc(histogram, GCHandleType.Pinned);
            IntPtr histogram_ptr = histogram_handle.AddrOfPinnedObject();


            ErrorCode error_code;

            // CL_MEM_COPY_HOST_PTR fills the device buffer from the newly allocated host array,
            // whose elements are zero in C#, so every count starts at 0.
            memory_obj = Wrapper.clCreateBuffer(context, cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR, sizeof(uint) * histogram.Length, histogram_ptr, out error_code);
            // clSetKernelArg takes a pointer to each argument value, including the cl_mem handle.
            // OpenCL copies the value during the call, which is why these pins are freed right
            // after the arguments are set.
            GCHandle memory_handle = GCHandle.Alloc(memory_obj, GCHandleType.Pinned);


            // Variable to be passed
            GCHandle size_x_handle = GCHandle.Alloc(size_x, GCHandleType.Pinned);
            GCHandle size_y_handle = GCHandle.Alloc(size_y, GCHandleType.Pinned);
            GCHandle size_z_handle = GCHandle.Alloc(size_z, GCHandleType.Pinned);
            IntPtr size_x_ptr = size_x_handle.AddrOfPinnedObject();
            IntPtr size_y_ptr = size_y_handle.AddrOfPinnedObject();
            IntPtr size_z_ptr = size_z_handle.AddrOfPinnedObject();

            GCHandle pixel_padding_value_handle = GCHandle.Alloc(volume_data._pixel_padding_value, GCHandleType.Pinned);
            IntPtr pixel_padding_value_ptr = pixel_padding_value_handle.AddrOfPinnedObject();

            // Set kernel arguments
            error_code = Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, volume_handle.AddrOfPinnedObject());
            error_code |= Wrapper.clSetKernelArg(kernel, 1, sizeof(uint), size_x_ptr);
            error_code |= Wrapper.clSetKernelArg(kernel, 2, sizeof(uint), size_y_ptr);
            error_code |= Wrapper.clSetKernelArg(kernel, 3, sizeof(uint), size_z_ptr);
            error_code |= Wrapper.clSetKernelArg(kernel, 4, sizeof(uint), pixel_padding_value_ptr);
            error_code |= Wrapper.clSetKernelArg(kernel, 5, IntPtr.Size, memory_handle.AddrOfPinnedObject());
            memory_handle.Free();
            size_x_handle.Free();
            size_y_handle.Free();
            size_z_handle.Free();
            pixel_padding_value_handle.Free();

            // Set event
            cl_event[] execution_event = new cl_event[1];
            // The job is created before the enqueue so the failure path can call its Cleanup.
            HistogramComputeJob compute_job = new HistogramComputeJob(volume_data, SetHistogramComputed, memory_obj);

            // The range is 3D, one work item per voxel (size_x × size_y × size_z), and the local
            // size is left to the runtime.
            error_code = Wrapper.clEnqueueNDRangeKernel(
                queue,
                kernel,
                3,
                null,
                new size_t[] { size_x, size_y, size_z },
                null,
                0,
                null,
                execution_event);

            if (error_code != ErrorCode.CL_SUCCESS)
            {
                Debug.LogError(error_code);
                histogram_handle.Free();
                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            // The job first gets the kernel's completion event and then, below, the event of the
            // read that follows it in the same queue.
            compute_job.SetTerminationEvent(execution_event[0]);

            cl_event[] read_histogram_event = new cl_event[1];

            // Bool.TRUE makes the read blocking, so histogram holds the device counts when the
            // call returns and its pin can be released.
            error_code = Wrapper.clEnqueueReadBuffer(queue, memory_obj, Bool.TRUE, 0, sizeof(uint) * histogram.Length, histogram_ptr, 0, null, read_histogram_event);
            histogram_handle.Free();
            compute_job.SetTerminationEvent(read_histogram_event[0]);

            if (error_code != ErrorCode.CL_SUCCESS)
            {
                Debug.LogError(error_code);
                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            // Only jobs whose enqueues succeeded are tracked; PollCLEvents cleans them up once
            // IsComplete reports true.
            _compute_jobs.Add(compute_job);

            // clFinish waits until every command queued so far has completed before the method
            // returns.
            Wrapper.clFinish(queue);
            Wrapper.clFlush(queue);

            if (stretch_histogram)
            {
                // StretchHistogram receives the freshly read histogram, and its status is returned
                // in place of SUCCESS.
                return StretchHistogram(volume_data, ref histogram, ref compute_buffer, false);
            }
            return VolumeStatus.SUCCESS;
        }
    }
}
