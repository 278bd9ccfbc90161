using System;
using System.Collections.Generic;

using OpenCL;
using Diva.Events;
using Diva.Volume;
using Diva.Utilities;

namespace Diva.Compute
{
    public partial class ContextCompute
    {
        /// <summary>
        /// Frames being loaded on the thread pool; Update runs their callbacks once loaded.
        /// </summary>
        List<AsyncLoadFrameEvent> _events;

        /// <summary>
        /// Histogram kernels: 0-5 by VolumeType, 12-17 the stretch kernels in the same order, 18
        /// and 19 the 2D histogram of 8-bit and 16-bit data. Slots 6-11 are unused.
        /// </summary>
        cl_kernel[] _histogram_kernels;

        /// <summary>
        /// Feature kernels, indexed by KernelTypes (and by Diva.Utils.KernelType, same values).
        /// </summary>
        cl_kernel[] _feature_kernels;

        /// <summary>
        /// Programs the kernels come from, by file name, so that each file is built once.
        /// </summary>
        Dictionary<string, cl_program> _program_files;

        /// <summary>
        /// Integer Gaussian weights of the blur filters, x fastest, then y, then z: the product
        /// of binomial rows, e.g. 1 2 1 for 3x3x3 (sum 64).
        /// </summary>
        int[] _gaussian_kernel_3x3x3;
        int[] _gaussian_kernel_5x5x5;
        int[] _gaussian_kernel_7x7x7;

        /// <summary>
        /// A frame of a film has been loaded (LoadFrame with is_film).
        /// </summary>
        public event LoadFrameEventHandler OnLoadFrame;

        /// <summary>
        /// A volume has been loaded (LoadFrame without is_film).
        /// </summary>
        public event LoadVolumeEventHandler OnLoadVolume;

        /// <summary>
        /// Creates the OpenCL context and queue, the job lists, the weight tables and the kernels.
        /// Without an OpenCL device the context stays empty and every compute call fails.
        /// </summary>
        public ContextCompute()
        {
            _events = new List<AsyncLoadFrameEvent>();
            _compute_jobs = new List<ComputeJob>();
            _program_files = new Dictionary<string, cl_program>();

            _histogram_kernels = new cl_kernel[20];
            _feature_kernels = new cl_kernel[(int)KernelTypes.COUNT];
            _projection_kernels = new cl_kernel[2, (int)ProjectionShape.CYLINDRICAL + 1, (int)ProjectionType.MIN + 1];
            _projection_kind_min_value = (int)ProjectionShape.PLANAR;
            _projection_kind_max_value = (int)ProjectionShape.CYLINDRICAL;
            _projection_type_min_value = (int)ProjectionType.MAX;
            _projection_type_max_value = (int)ProjectionType.MIN;

            _gaussian_kernel_3x3x3 = GaussianKernel(new int[] { 1, 2, 1 });
            _gaussian_kernel_5x5x5 = GaussianKernel(new int[] { 1, 4, 6, 4, 1 });
            _gaussian_kernel_7x7x7 = GaussianKernel(new int[] { 1, 6, 15, 20, 15, 6, 1 });

            _compute_context = new OpenCLContext();
            if (_compute_context.Create() != 0)
            {
                return;
            }
            BuildHistogramKernels();
            BuildFeatureKernels();
            BuildProjectionKernels();
        }

        /// <summary>
        /// Fills _histogram_kernels from Kernels/histogram.cl.
        /// </summary>
        private void BuildHistogramKernels()
        {
            string[] names = { "histogram_8bit_1ch", "histogram_8bit_2ch", "histogram_8bit_3ch", "histogram_8bit_4ch", "histogram_16bit_1ch", "histogram_16bit_2ch" };
            for (int i = 0; i < names.Length; i++)
            {
                _histogram_kernels[i] = CreateKernel("histogram.cl", names[i]);
                _histogram_kernels[12 + i] = CreateKernel("histogram.cl", names[i] + "_stretch");
            }
            _histogram_kernels[18] = CreateKernel("histogram.cl", "histogram_2d_8bit");
            _histogram_kernels[19] = CreateKernel("histogram.cl", "histogram_2d_16bit");
        }

        /// <summary>
        /// The kernel kernel_name of Kernels/file_name; each file is built once.
        /// </summary>
        private cl_kernel CreateKernel(string file_name, string kernel_name)
        {
            cl_program program;
            ErrorCode error;
            if (!_program_files.TryGetValue(file_name, out program))
            {
                string source = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Kernels", file_name));
                program = Wrapper.clCreateProgramWithSource(_compute_context._context, 1, new string[] { source }, null, out error);
                _program_files[file_name] = program;
                if (error != ErrorCode.Success || Wrapper.clBuildProgram(program, 1, new cl_device_id[] { _compute_context._device }, null, IntPtr.Zero, IntPtr.Zero) != ErrorCode.Success)
                {
                    UnityEngine.Debug.Log("ContextCompute::CreateKernel: " + file_name + " failed to build\n" + Wrapper.GetProgramBuildLog(program, _compute_context._device));
                }
            }
            cl_kernel kernel = Wrapper.clCreateKernel(program, kernel_name, out error);
            if (error != ErrorCode.Success)
            {
                UnityEngine.Debug.Log("ContextCompute::CreateKernel: " + kernel_name + " (" + error + ")");
            }
            return kernel;
        }

        /// <summary>
        /// The n x n x n table w[x] * w[y] * w[z] of a row of n weights.
        /// </summary>
        private static int[] GaussianKernel(int[] weights)
        {
            int n = weights.Length;
            int[] kernel = new int[n * n * n];
            for (int z = 0; z < n; z++)
            {
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        kernel[x + y * n + z * n * n] = weights[x] * weights[y] * weights[z];
                    }
                }
            }
            return kernel;
        }

        //
        // Frame loading jobs, run on the thread pool: each reads one frame into job_data._bricks
        // and sets job_data._reset_event.
        //
        public static void _8BitOneChannelTIFFFileLoadingJob(object data)
        {
            TIFFFileLoadingJob(data, 8, 1);
        }

        public static void _8BitTwoChannelTIFFFileLoadingJob(object data)
        {
            TIFFFileLoadingJob(data, 8, 2);
        }

        public static void _8BitThreeChannelTIFFFileLoadingJob(object data)
        {
            TIFFFileLoadingJob(data, 8, 3);
        }

        public static void _8BitFourChannelTIFFFileLoadingJob(object data)
        {
            TIFFFileLoadingJob(data, 8, 4);
        }

        public static void _16BitOneChannelTIFFFileLoadingJob(object data)
        {
            TIFFFileLoadingJob(data, 16, 1);
        }

        private static void TIFFFileLoadingJob(object data, int bits_per_sample, int number_of_channels)
        {
            TIFFFileLoadingJobData job_data = (TIFFFileLoadingJobData)data;
            TIFF.LoadFrame(job_data._file, job_data._filenames, job_data._scanline_size,
                           job_data._height, job_data._depth, job_data._start_frame,
                           job_data._bricks, job_data._percentage, bits_per_sample, number_of_channels);
            job_data._reset_event.Set();
        }

        public static void _16BitOneChannelDICOMFileLoadingJob(object data)
        {
            DICOMFileLoadingJobData job_data = (DICOMFileLoadingJobData)data;
            DICOM.Load16BitOneChannelSeries(job_data._filenames, job_data._width, job_data._height, job_data._depth,
                                            job_data._frame, job_data._bricks, job_data._percentage);
            job_data._reset_event.Set();
        }
    }
}
