// OpenCL handle types and size_t for the P/Invoke binding to the system OpenCL ICD loader (libOpenCL.so.1).
// Each handle is a blittable struct of exactly one IntPtr, so a pinned handle's address can go to clSetKernelArg.
using System;
using System.Runtime.InteropServices;

namespace OpenCL
{
    [StructLayout(LayoutKind.Sequential)]
    public struct cl_platform_id
    {
        public IntPtr handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_device_id
    {
        public IntPtr handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_context
    {
        public IntPtr handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_command_queue
    {
        public IntPtr handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_program
    {
        public IntPtr handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_kernel
    {
        public IntPtr handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_event
    {
        public IntPtr handle;

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_mem
    {
        public IntPtr mem;

        public bool IsNull
        {
            get { return mem == IntPtr.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_sampler
    {
        public IntPtr handle;

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    /// <summary>
    /// C's size_t: pointer-sized and unsigned. Converts implicitly from the integer types the
    /// callers pass (negative values are rejected) and explicitly back to ulong.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct size_t
    {
        private UIntPtr value;

        public size_t(ulong v)
        {
            value = (UIntPtr)v;
        }

        public static implicit operator size_t(int v)
        {
            if (v < 0)
            {
                throw new OverflowException("size_t cannot hold a negative value: " + v);
            }
            return new size_t((ulong)v);
        }

        public static implicit operator size_t(uint v)
        {
            return new size_t(v);
        }

        public static explicit operator ulong(size_t s)
        {
            return (ulong)s.value;
        }
    }
}
