// OpenCL enums and structs for the P/Invoke binding to the system OpenCL ICD loader (libOpenCL.so.1),
// with the values of the Khronos headers and the spellings this project uses (e.g. both Success and CL_SUCCESS).
using System;
using System.Runtime.InteropServices;

namespace OpenCL
{
    /// <summary>cl_int error codes. Success and CL_SUCCESS are both 0.</summary>
    public enum ErrorCode : int
    {
        Success = 0,
        CL_SUCCESS = 0,
        DeviceNotFound = -1,
        DeviceNotAvailable = -2,
        CompilerNotAvailable = -3,
        MemObjectAllocationFailure = -4,
        OutOfResources = -5,
        OutOfHostMemory = -6,
        ProfilingInfoNotAvailable = -7,
        MemCopyOverlap = -8,
        ImageFormatMismatch = -9,
        ImageFormatNotSupported = -10,
        BuildProgramFailure = -11,
        MapFailure = -12,
        MisalignedSubBufferOffset = -13,
        ExecStatusErrorForEventsInWaitList = -14,
        CompileProgramFailure = -15,
        LinkerNotAvailable = -16,
        LinkProgramFailure = -17,
        DevicePartitionFailed = -18,
        KernelArgInfoNotAvailable = -19,
        InvalidValue = -30,
        InvalidDeviceType = -31,
        InvalidPlatform = -32,
        InvalidDevice = -33,
        InvalidContext = -34,
        InvalidQueueProperties = -35,
        InvalidCommandQueue = -36,
        InvalidHostPtr = -37,
        InvalidMemObject = -38,
        InvalidImageFormatDescriptor = -39,
        InvalidImageSize = -40,
        InvalidSampler = -41,
        InvalidBinary = -42,
        InvalidBuildOptions = -43,
        InvalidProgram = -44,
        InvalidProgramExecutable = -45,
        InvalidKernelName = -46,
        InvalidKernelDefinition = -47,
        InvalidKernel = -48,
        InvalidArgIndex = -49,
        InvalidArgValue = -50,
        InvalidArgSize = -51,
        InvalidKernelArgs = -52,
        InvalidWorkDimension = -53,
        InvalidWorkGroupSize = -54,
        InvalidWorkItemSize = -55,
        InvalidGlobalOffset = -56,
        InvalidEventWaitList = -57,
        InvalidEvent = -58,
        InvalidOperation = -59,
        InvalidGLObject = -60,
        InvalidBufferSize = -61,
        InvalidMipLevel = -62,
        InvalidGlobalWorkSize = -63,
        InvalidProperty = -64,
        InvalidImageDescriptor = -65,
        InvalidCompilerOptions = -66,
        InvalidLinkerOptions = -67,
        InvalidDevicePartitionCount = -68,
        InvalidPipeSize = -69,
        InvalidDeviceQueue = -70,
        /// <summary>
        /// Only these codes have names here; further Khronos codes such as -71 and -72 still cast
        /// to ErrorCode but print as their number.
        /// </summary>
        PlatformNotFoundKhr = -1001,
    }

    /// <summary>cl_bool.</summary>
    public enum Bool : uint
    {
        False = 0,
        TRUE = 1,
    }

    /// <summary>cl_mem_flags (cl_bitfield), in both the CL_MEM_* and the short spelling.</summary>
    [Flags]
    public enum cl_mem_flags : ulong
    {
        CL_MEM_READ_WRITE = 1 << 0,
        CL_MEM_COPY_HOST_PTR = 1 << 5,

        WRITE_ONLY = 1 << 1,
        READ_ONLY = 1 << 2,
        COPY_HOSTPTR = CL_MEM_COPY_HOST_PTR,
        HOST_WRITE_ONLY = 1 << 7,
        HOST_READ_ONLY = 1 << 8,
    }

    /// <summary>cl_device_type (cl_bitfield).</summary>
    [Flags]
    public enum cl_device_type : ulong
    {
        /// <summary>
        /// Only ALL is named here; the Khronos DEFAULT, CPU, GPU, ACCELERATOR and CUSTOM bits still
        /// cast to this type but have no member.
        /// </summary>
        CL_DEVICE_TYPE_ALL = 0xFFFFFFFF,
    }

    /// <summary>cl_command_queue_properties (cl_bitfield).</summary>
    [Flags]
    public enum cl_command_queue_properties : ulong
    {
        None = 0,
    }

    public enum cl_channel_order : uint
    {
        CL_R = 0x10B0,
        CL_RGBA = 0x10B5,
    }

    public enum cl_channel_type : uint
    {
        CL_UNORM_INT8 = 0x10D2,
        CL_UNORM_INT16 = 0x10D3,
        CL_FLOAT = 0x10DE,
    }

    public enum cl_mem_object_type : uint
    {
        CL_MEM_OBJECT_IMAGE3D = 0x10F2,
        CL_MEM_OBJECT_IMAGE1D_ARRAY = 0x10F5,
    }

    public enum cl_addressing_mode : uint
    {
        CL_ADDRESS_CLAMP_TO_EDGE = 0x1131,
    }

    public enum cl_filter_mode : uint
    {
        CL_FILTER_LINEAR = 0x1141,
    }

    /// <summary>Values of CL_EVENT_COMMAND_EXECUTION_STATUS; negative values are errors.</summary>
    public enum cl_command_execution_status : int
    {
        CL_COMPLETE = 0,
    }

    public enum cl_event_info : uint
    {
        CL_EVENT_COMMAND_EXECUTION_STATUS = 0x11D3,
    }

    public enum cl_program_build_info : uint
    {
        CL_PROGRAM_BUILD_LOG = 0x1183,
    }

    /// <summary>cl_image_format: channel order and channel data type.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct cl_image_format
    {
        public cl_channel_order image_channel_order;
        public cl_channel_type image_channel_data_type;
    }

    /// <summary>cl_image_desc as laid out by OpenCL 1.2 (buffer is the union's mem_object in 2.0).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct cl_image_desc
    {
        public cl_mem_object_type image_type;
        public size_t image_width;
        public size_t image_height;
        public size_t image_depth;
        public size_t image_array_size;
        public size_t image_row_pitch;
        public size_t image_slice_pitch;
        public uint num_mip_levels;
        public uint num_samples;
        public cl_mem buffer;
    }
}
