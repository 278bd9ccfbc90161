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

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_device_id
    {
        public IntPtr handle;

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_context
    {
        public IntPtr handle;

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_command_queue
    {
        public IntPtr handle;

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_program
    {
        public IntPtr handle;

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cl_kernel
    {
        public IntPtr handle;

        public bool IsNull
        {
            get { return handle == IntPtr.Zero; }
        }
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
    /// callers pass (negative values are rejected) and explicitly back to them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct size_t : IEquatable<size_t>
    {
        private UIntPtr value;

        public size_t(ulong v)
        {
            value = (UIntPtr)v;
        }

        public ulong Value
        {
            get { return (ulong)value; }
        }

        public static implicit operator size_t(int v)
        {
            if (v < 0)
            {
                throw new OverflowException("size_t cannot hold a negative value: " + v);
            }
            return new size_t((ulong)v);
        }

        public static implicit operator size_t(ushort v)
        {
            return new size_t(v);
        }

        public static implicit operator size_t(uint v)
        {
            return new size_t(v);
        }

        public static implicit operator size_t(long v)
        {
            if (v < 0)
            {
                throw new OverflowException("size_t cannot hold a negative value: " + v);
            }
            return new size_t((ulong)v);
        }

        public static implicit operator size_t(ulong v)
        {
            return new size_t(v);
        }

        public static explicit operator int(size_t s)
        {
            return checked((int)(ulong)s.value);
        }

        public static explicit operator uint(size_t s)
        {
            return checked((uint)(ulong)s.value);
        }

        public static explicit operator long(size_t s)
        {
            return checked((long)(ulong)s.value);
        }

        public static explicit operator ulong(size_t s)
        {
            return (ulong)s.value;
        }

        public static bool operator ==(size_t a, size_t b)
        {
            return a.value == b.value;
        }

        public static bool operator !=(size_t a, size_t b)
        {
            return a.value != b.value;
        }

        public bool Equals(size_t other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is size_t && Equals((size_t)obj);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return ((ulong)value).ToString();
        }
    }
}
