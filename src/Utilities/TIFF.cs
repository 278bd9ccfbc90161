using System.Collections.Generic;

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
            MISSING_TAG = -2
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
            uint width, height, bits_per_sample, samples_per_pixel;
            if (LibTiff.Wrapper.TIFFGetField(file, LibTiff.TiffTag.IMAGEWIDTH, out width) == 0
                || LibTiff.Wrapper.TIFFGetField(file, LibTiff.TiffTag.IMAGELENGTH, out height) == 0)
            {
                return TIFFStatus.MISSING_TAG;
            }
            LibTiff.Wrapper.TIFFGetFieldDefaulted(file, LibTiff.TiffTag.BITSPERSAMPLE, out bits_per_sample);
            LibTiff.Wrapper.TIFFGetFieldDefaulted(file, LibTiff.TiffTag.SAMPLESPERPIXEL, out samples_per_pixel);
            meta_data._width = width;
            meta_data._height = height;
            meta_data._bits_per_sample = (ushort)bits_per_sample;
            meta_data._samples_per_pixel = (ushort)samples_per_pixel;
            meta_data._scanline_size = LibTiff.Wrapper.TIFFScanlineSize(file);
            meta_data._number_of_directories = (ushort)LibTiff.Wrapper.TIFFNumberOfDirectories(file);

            // ImageJ describes a hyperstack as "ImageJ=...\nchannels=2\nslices=5\nframes=3\nhyperstack=true\n"
            BitMiracle.LibTiff.Classic.FieldValue[] description = file.tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEDESCRIPTION);
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in description == null ? new string[0] : description[0].ToString().Split('\n'))
            {
                string[] pair = line.Trim().Split('=');
                if (pair.Length == 2)
                {
                    values[pair[0]] = pair[1];
                }
            }
            uint channels, frames;
            meta_data._number_of_channels = values.ContainsKey("channels") && uint.TryParse(values["channels"], out channels) ? channels : 1;
            meta_data._number_of_frames = values.ContainsKey("frames") && uint.TryParse(values["frames"], out frames) ? frames : 1;
            meta_data._is_hyperstack = values.ContainsKey("ImageJ") && (values.ContainsKey("hyperstack") || meta_data._number_of_channels > 1 || meta_data._number_of_frames > 1);
            return TIFFStatus.SUCCESS;
        }

        public static TIFFStatus Load16BitTwoChannelHyperstack(LibTiff.TIFFFile file, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage)
        {
            return LoadFrame(file, null, scanline_size, height, depth, start_frame, bricks, percentage, 16, 2);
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
        public static TIFFStatus LoadFrame(LibTiff.TIFFFile file, string[] filenames, int scanline_size, uint height, uint depth, uint start_frame, byte[] bricks, float[] percentage, int bits_per_sample, int number_of_channels)
        {
            int bytes = bits_per_sample / 8;
            byte[] scanline = new byte[scanline_size];
            for (int z = 0; z < depth; z++)
            {
                for (int c = 0; c < number_of_channels; c++)
                {
                    // ImageJ order: channel fastest, then slice, then frame
                    int page = (int)((start_frame * depth + z) * number_of_channels + c);
                    LibTiff.TIFFFile page_file = filenames == null ? file : LibTiff.Wrapper.TIFFOpen(filenames[page], "r");
                    if (filenames == null && LibTiff.Wrapper.TIFFSetDirectory(file, (short)page) == 0)
                    {
                        return TIFFStatus.READ_FAILED;
                    }
                    for (int y = 0; y < height; y++)
                    {
                        if (LibTiff.Wrapper.TIFFReadScanline(page_file, scanline, y) < 0)
                        {
                            return TIFFStatus.READ_FAILED;
                        }
                        int row = (int)(z * height + y) * scanline_size * number_of_channels;
                        for (int i = 0; i < scanline_size; i++)
                        {
                            bricks[row + (i / bytes * number_of_channels + c) * bytes + i % bytes] = scanline[i];
                        }
                    }
                    if (filenames != null)
                    {
                        LibTiff.Wrapper.TIFFClose(page_file);
                    }
                }
                percentage[0] = (z + 1) / (float)depth;
            }
            return TIFFStatus.SUCCESS;
        }
    }
}
