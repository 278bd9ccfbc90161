using System;

namespace Diva.Utilities
{
    /// <summary>
    /// Reads the metadata and the voxels of TIFF stacks (one multi-page file) and sequences (one
    /// file per slice). Voxels go into the volume's byte array, channels interleaved, x fastest,
    /// then y, then z; 16-bit samples little endian.
    /// </summary>
    public static class TIFF
    {
        /// <summary>
        /// Result of ReadMetadata and of the loaders: SUCCESS or a negative error.
        /// </summary>
        public enum TIFFStatus
        {
            SUCCESS = 0,
            READ_FAILED = -1,
            MISSING_TAG = -2,
            UNSUPPORTED_FORMAT = -3
        }

        /// <summary>
        /// What ReadMetadata finds in a file. For a hyperstack the channels and frames come from
        /// its description; otherwise one channel, one frame, and one slice per page.
        /// </summary>
        public struct TIFFMetaData
        {
            public string _filename;
            public uint _width, _height;
            public ushort _bits_per_sample;
            public ushort _samples_per_pixel;
            public uint _number_of_channels;
            public uint _number_of_frames;
            // Pages of the file, or files of the sequence.
            public ushort _number_of_directories;
            public bool _is_hyperstack;
            // Bytes per scanline of one page.
            public int _scanline_size;
        }

        /// <summary>
        /// Reads size, sample format, page count and the hyperstack layout of an open file.
        /// </summary>
        public static TIFFStatus ReadMetadata(LibTiff.TIFFFile file, ref TIFFMetaData meta_data)
        {
            throw new NotImplementedException();
        }

        public static TIFFStatus Load8BitOneChannelHyperstack(LibTiff.TIFFFile file, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, null, scanline_size, height, depth, start_frame, bricks, percentage, 8, 1);
        }

        public static TIFFStatus Load8BitTwoChannelHyperstack(LibTiff.TIFFFile file, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, null, scanline_size, height, depth, start_frame, bricks, percentage, 8, 2);
        }

        public static TIFFStatus Load8BitThreeChannelHyperstack(LibTiff.TIFFFile file, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, null, scanline_size, height, depth, start_frame, bricks, percentage, 8, 3);
        }

        public static TIFFStatus Load8BitFourChannelHyperstack(LibTiff.TIFFFile file, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, null, scanline_size, height, depth, start_frame, bricks, percentage, 8, 4);
        }

        public static TIFFStatus Load16BitOneChannelHyperstack(LibTiff.TIFFFile file, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, null, scanline_size, height, depth, start_frame, bricks, percentage, 16, 1);
        }

        public static TIFFStatus Load16BitTwoChannelHyperstack(LibTiff.TIFFFile file, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, null, scanline_size, height, depth, start_frame, bricks, percentage, 16, 2);
        }

        public static TIFFStatus Load8BitOneChannelHyperstackSequence(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, filenames, scanline_size, height, depth, start_frame, bricks, percentage, 8, 1);
        }

        public static TIFFStatus Load8BitTwoChannelHyperstackSequence(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, filenames, scanline_size, height, depth, start_frame, bricks, percentage, 8, 2);
        }

        public static TIFFStatus Load8BitThreeChannelHyperstackSequence(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, filenames, scanline_size, height, depth, start_frame, bricks, percentage, 8, 3);
        }

        public static TIFFStatus Load8BitFourChannelHyperstackSequence(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, filenames, scanline_size, height, depth, start_frame, bricks, percentage, 8, 4);
        }

        public static TIFFStatus Load16BitOneChannelHyperstackSequence(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, filenames, scanline_size, height, depth, start_frame, bricks, percentage, 16, 1);
        }

        public static TIFFStatus Load16BitTwoChannelHyperstackSequence(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, filenames, scanline_size, height, depth, start_frame, bricks, percentage, 16, 2);
        }

        /// <summary>
        /// Reads frame start_frame (depth slices of every channel) from the open stack, or from
        /// the files of a sequence when filenames is not null, into bricks, and writes the share
        /// read so far into percentage[0].
        /// </summary>
        private static TIFFStatus LoadFrame(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage, int bits_per_sample, int number_of_channels)
        {
            throw new NotImplementedException();
        }
    }
}
