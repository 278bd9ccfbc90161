// libtiff-style API (TIFFOpen, TIFFSetField, TIFFWriteScanline, ...) as this project calls it, handed on to
// NuGet BitMiracle.LibTiff.NET (BitMiracle.LibTiff.Classic.Tiff).
using System;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace LibTiff
{
    /// <summary>TIFF tags by libtiff's names; values equal libtiff's and BitMiracle's tag numbers.</summary>
    public enum TiffTag
    {
        IMAGEWIDTH = 256,
        IMAGELENGTH = 257,
        BITSPERSAMPLE = 258,
        SAMPLESPERPIXEL = 277,
        IMAGEDEPTH = 32997,
    }

    /// <summary>A 32-bit field value for TIFFSetField.</summary>
    public class UInt32Field
    {
        public uint value;
    }

    /// <summary>A 16-bit field value for TIFFSetField.</summary>
    public class UInt16Field
    {
        public ushort value;
    }

    /// <summary>An open TIFF file. <c>file</c> is non-zero while it is open; <c>tiff</c> is the BitMiracle object.</summary>
    public class TIFFFile
    {
        public IntPtr file;
        public Tiff tiff;

        // Whether the current directory being written has had its missing required tags filled in.
        internal bool directory_prepared;
        internal GCHandle self_handle;
    }

    /// <summary>libtiff's calls, as static methods (return values as libtiff's: 1 ok, 0 or -1 failure).</summary>
    public static class Wrapper
    {
        /// <summary>Opens path with libtiff's mode ("r", "w", "a", plus option letters); a closed TIFFFile (file zero) if it cannot.
        /// "a" appends directories to an existing file and creates a missing one, as libtiff does.</summary>
        public static TIFFFile TIFFOpen(string path, string mode)
        {
            if (path == null || mode == null)
            {
                return new TIFFFile();
            }
            // libtiff's "a" creates a missing file; BitMiracle's does not, so a new file is opened with "w".
            string open_mode = mode;
            if (mode.StartsWith("a", StringComparison.Ordinal) && !System.IO.File.Exists(path))
            {
                open_mode = "w" + mode.Substring(1);
            }
            Tiff tiff;
            try
            {
                tiff = Tiff.Open(path, open_mode);
            }
            catch (Exception)
            {
                return new TIFFFile();
            }
            if (tiff == null)
            {
                return new TIFFFile();
            }
            TIFFFile result = new TIFFFile();
            result.tiff = tiff;
            result.self_handle = GCHandle.Alloc(result, GCHandleType.Normal);
            result.file = GCHandle.ToIntPtr(result.self_handle);
            return result;
        }

        /// <summary>Writes what is pending and closes; a null or already closed file is ignored.</summary>
        public static void TIFFClose(TIFFFile file)
        {
            if (file == null || file.tiff == null)
            {
                return;
            }
            try
            {
                file.tiff.Close();
            }
            finally
            {
                file.tiff.Dispose();
                file.tiff = null;
                file.file = IntPtr.Zero;
                if (file.self_handle.IsAllocated)
                {
                    file.self_handle.Free();
                }
            }
        }

        public static int TIFFSetField(TIFFFile file, TiffTag tag, UInt32Field field)
        {
            if (file == null || file.tiff == null || field == null)
            {
                return 0;
            }
            return file.tiff.SetField(ToBitMiracle(tag), field.value) ? 1 : 0;
        }

        public static int TIFFSetField(TIFFFile file, TiffTag tag, UInt16Field field)
        {
            if (file == null || file.tiff == null || field == null)
            {
                return 0;
            }
            return file.tiff.SetField(ToBitMiracle(tag), field.value) ? 1 : 0;
        }

        /// <summary>
        /// Writes one row of the current directory (sample 0). Before the first row of a directory,
        /// the tags libtiff needs and the callers do not set are filled in: PHOTOMETRIC min-is-black,
        /// PLANARCONFIG contig, ROWSPERSTRIP.
        /// </summary>
        public static int TIFFWriteScanline(TIFFFile file, byte[] buffer, int row)
        {
            if (file == null || file.tiff == null || buffer == null)
            {
                return -1;
            }
            if (!file.directory_prepared)
            {
                PrepareDirectory(file.tiff);
                file.directory_prepared = true;
            }
            return file.tiff.WriteScanline(buffer, row) ? 1 : -1;
        }

        /// <summary>Ends the current directory (page); the next rows go to a new one.</summary>
        public static int TIFFWriteDirectory(TIFFFile file)
        {
            if (file == null || file.tiff == null)
            {
                return 0;
            }
            file.directory_prepared = false;
            return file.tiff.WriteDirectory() ? 1 : 0;
        }

        /// <summary>Reads one row of the current directory (sample 0) into buffer.</summary>
        public static int TIFFReadScanline(TIFFFile file, byte[] buffer, int row)
        {
            if (file == null || file.tiff == null || buffer == null)
            {
                return -1;
            }
            return file.tiff.ReadScanline(buffer, row) ? 1 : -1;
        }

        public static int TIFFScanlineSize(TIFFFile file)
        {
            return file == null || file.tiff == null ? 0 : file.tiff.ScanlineSize();
        }

        public static int TIFFNumberOfDirectories(TIFFFile file)
        {
            return file == null || file.tiff == null ? 0 : file.tiff.NumberOfDirectories();
        }

        public static int TIFFSetDirectory(TIFFFile file, short directory)
        {
            if (file == null || file.tiff == null)
            {
                return 0;
            }
            return file.tiff.SetDirectory(directory) ? 1 : 0;
        }

        /// <summary>An integer tag of the current directory; 0 (and value 0) if it is not set.</summary>
        public static int TIFFGetField(TIFFFile file, TiffTag tag, out uint value)
        {
            value = 0;
            if (file == null || file.tiff == null)
            {
                return 0;
            }
            FieldValue[] values = file.tiff.GetField(ToBitMiracle(tag));
            if (values == null || values.Length == 0)
            {
                return 0;
            }
            value = (uint)values[0].ToInt();
            return 1;
        }

        /// <summary>Like TIFFGetField, falling back to the TIFF default value of the tag.</summary>
        public static int TIFFGetFieldDefaulted(TIFFFile file, TiffTag tag, out uint value)
        {
            value = 0;
            if (file == null || file.tiff == null)
            {
                return 0;
            }
            FieldValue[] values = file.tiff.GetFieldDefaulted(ToBitMiracle(tag));
            if (values == null || values.Length == 0)
            {
                return 0;
            }
            value = (uint)values[0].ToInt();
            return 1;
        }

        public static BitMiracle.LibTiff.Classic.TiffTag ToBitMiracle(TiffTag tag)
        {
            return (BitMiracle.LibTiff.Classic.TiffTag)(int)tag;
        }

        private static bool IsSet(Tiff tiff, BitMiracle.LibTiff.Classic.TiffTag tag)
        {
            FieldValue[] values = tiff.GetField(tag);
            return values != null && values.Length > 0;
        }

        private static void PrepareDirectory(Tiff tiff)
        {
            if (!IsSet(tiff, BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC))
            {
                tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            }
            if (!IsSet(tiff, BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG))
            {
                tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            }
            if (!IsSet(tiff, BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP))
            {
                tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, tiff.DefaultStripSize(0));
            }
        }
    }
}
