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
        PlatformNotFoundKhr = -1001,
    }

    /// <summary>cl_bool.</summary>
    public enum Bool : uint
    {
        False = 0,
        FALSE = 0,
        True = 1,
        TRUE = 1,
    }

    /// <summary>cl_mem_flags (cl_bitfield), in both the CL_MEM_* and the short spelling.</summary>
    [Flags]
    public enum cl_mem_flags : ulong
    {
        CL_MEM_READ_WRITE = 1 << 0,
        CL_MEM_WRITE_ONLY = 1 << 1,
        CL_MEM_READ_ONLY = 1 << 2,
        CL_MEM_USE_HOST_PTR = 1 << 3,
        CL_MEM_ALLOC_HOST_PTR = 1 << 4,
        CL_MEM_COPY_HOST_PTR = 1 << 5,
        CL_MEM_HOST_WRITE_ONLY = 1 << 7,
        CL_MEM_HOST_READ_ONLY = 1 << 8,
        CL_MEM_HOST_NO_ACCESS = 1 << 9,

        READ_WRITE = CL_MEM_READ_WRITE,
        WRITE_ONLY = CL_MEM_WRITE_ONLY,
        READ_ONLY = CL_MEM_READ_ONLY,
        USE_HOSTPTR = CL_MEM_USE_HOST_PTR,
        ALLOC_HOSTPTR = CL_MEM_ALLOC_HOST_PTR,
        COPY_HOSTPTR = CL_MEM_COPY_HOST_PTR,
        HOST_WRITE_ONLY = CL_MEM_HOST_WRITE_ONLY,
        HOST_READ_ONLY = CL_MEM_HOST_READ_ONLY,
        HOST_NO_ACCESS = CL_MEM_HOST_NO_ACCESS,
    }

    /// <summary>cl_device_type (cl_bitfield).</summary>
    [Flags]
    public enum cl_device_type : ulong
    {
        CL_DEVICE_TYPE_DEFAULT = 1 << 0,
        CL_DEVICE_TYPE_CPU = 1 << 1,
        CL_DEVICE_TYPE_GPU = 1 << 2,
        CL_DEVICE_TYPE_ACCELERATOR = 1 << 3,
        CL_DEVICE_TYPE_CUSTOM = 1 << 4,
        CL_DEVICE_TYPE_ALL = 0xFFFFFFFF,
    }

    /// <summary>cl_command_queue_properties (cl_bitfield).</summary>
    [Flags]
    public enum cl_command_queue_properties : ulong
    {
        None = 0,
        CL_QUEUE_OUT_OF_ORDER_EXEC_MODE_ENABLE = 1 << 0,
        CL_QUEUE_PROFILING_ENABLE = 1 << 1,
    }

    public enum cl_channel_order : uint
    {
        CL_R = 0x10B0,
        CL_A = 0x10B1,
        CL_RG = 0x10B2,
        CL_RA = 0x10B3,
        CL_RGB = 0x10B4,
        CL_RGBA = 0x10B5,
        CL_BGRA = 0x10B6,
        CL_ARGB = 0x10B7,
        CL_INTENSITY = 0x10B8,
        CL_LUMINANCE = 0x10B9,
        CL_Rx = 0x10BA,
        CL_RGx = 0x10BB,
        CL_RGBx = 0x10BC,
        CL_DEPTH = 0x10BD,
        CL_DEPTH_STENCIL = 0x10BE,
    }

    public enum cl_channel_type : uint
    {
        CL_SNORM_INT8 = 0x10D0,
        CL_SNORM_INT16 = 0x10D1,
        CL_UNORM_INT8 = 0x10D2,
        CL_UNORM_INT16 = 0x10D3,
        CL_UNORM_SHORT_565 = 0x10D4,
        CL_UNORM_SHORT_555 = 0x10D5,
        CL_UNORM_INT_101010 = 0x10D6,
        CL_SIGNED_INT8 = 0x10D7,
        CL_SIGNED_INT16 = 0x10D8,
        CL_SIGNED_INT32 = 0x10D9,
        CL_UNSIGNED_INT8 = 0x10DA,
        CL_UNSIGNED_INT16 = 0x10DB,
        CL_UNSIGNED_INT32 = 0x10DC,
        CL_HALF_FLOAT = 0x10DD,
        CL_FLOAT = 0x10DE,
        CL_UNORM_INT24 = 0x10DF,
    }

    public enum cl_mem_object_type : uint
    {
        CL_MEM_OBJECT_BUFFER = 0x10F0,
        CL_MEM_OBJECT_IMAGE2D = 0x10F1,
        CL_MEM_OBJECT_IMAGE3D = 0x10F2,
        CL_MEM_OBJECT_IMAGE2D_ARRAY = 0x10F3,
        CL_MEM_OBJECT_IMAGE1D = 0x10F4,
        CL_MEM_OBJECT_IMAGE1D_ARRAY = 0x10F5,
        CL_MEM_OBJECT_IMAGE1D_BUFFER = 0x10F6,
        CL_MEM_OBJECT_PIPE = 0x10F7,
    }

    public enum cl_addressing_mode : uint
    {
        CL_ADDRESS_NONE = 0x1130,
        CL_ADDRESS_CLAMP_TO_EDGE = 0x1131,
        CL_ADDRESS_CLAMP = 0x1132,
        CL_ADDRESS_REPEAT = 0x1133,
        CL_ADDRESS_MIRRORED_REPEAT = 0x1134,
    }

    public enum cl_filter_mode : uint
    {
        CL_FILTER_NEAREST = 0x1140,
        CL_FILTER_LINEAR = 0x1141,
    }

    /// <summary>Values of CL_EVENT_COMMAND_EXECUTION_STATUS; negative values are errors.</summary>
    public enum cl_command_execution_status : int
    {
        CL_COMPLETE = 0,
        CL_RUNNING = 1,
        CL_SUBMITTED = 2,
        CL_QUEUED = 3,
    }

    public enum cl_event_info : uint
    {
        CL_EVENT_COMMAND_QUEUE = 0x11D0,
        CL_EVENT_COMMAND_TYPE = 0x11D1,
        CL_EVENT_REFERENCE_COUNT = 0x11D2,
        CL_EVENT_COMMAND_EXECUTION_STATUS = 0x11D3,
        CL_EVENT_CONTEXT = 0x11D4,
    }

    public enum cl_program_build_info : uint
    {
        CL_PROGRAM_BUILD_STATUS = 0x1181,
        CL_PROGRAM_BUILD_OPTIONS = 0x1182,
        CL_PROGRAM_BUILD_LOG = 0x1183,
    }

    public enum cl_platform_info : uint
    {
        CL_PLATFORM_PROFILE = 0x0900,
        CL_PLATFORM_VERSION = 0x0901,
        CL_PLATFORM_NAME = 0x0902,
        CL_PLATFORM_VENDOR = 0x0903,
        CL_PLATFORM_EXTENSIONS = 0x0904,
    }

    public enum cl_device_info : uint
    {
        CL_DEVICE_TYPE = 0x1000,
        CL_DEVICE_VENDOR_ID = 0x1001,
        CL_DEVICE_MAX_COMPUTE_UNITS = 0x1002,
        CL_DEVICE_MAX_WORK_ITEM_DIMENSIONS = 0x1003,
        CL_DEVICE_MAX_WORK_GROUP_SIZE = 0x1004,
        CL_DEVICE_MAX_WORK_ITEM_SIZES = 0x1005,
        CL_DEVICE_MAX_MEM_ALLOC_SIZE = 0x1010,
        CL_DEVICE_IMAGE2D_MAX_WIDTH = 0x1011,
        CL_DEVICE_IMAGE2D_MAX_HEIGHT = 0x1012,
        CL_DEVICE_IMAGE3D_MAX_WIDTH = 0x1013,
        CL_DEVICE_IMAGE3D_MAX_HEIGHT = 0x1014,
        CL_DEVICE_IMAGE3D_MAX_DEPTH = 0x1015,
        CL_DEVICE_IMAGE_SUPPORT = 0x1016,
        CL_DEVICE_GLOBAL_MEM_SIZE = 0x101F,
        CL_DEVICE_NAME = 0x102B,
        CL_DEVICE_VENDOR = 0x102C,
        CL_DRIVER_VERSION = 0x102D,
        CL_DEVICE_PROFILE = 0x102E,
        CL_DEVICE_VERSION = 0x102F,
        CL_DEVICE_EXTENSIONS = 0x1030,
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
