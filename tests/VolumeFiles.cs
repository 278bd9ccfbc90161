/*
 * Generates test volumes on disk from a value function supplied by the caller. LoadStack writes a
 * one-channel 8-bit TIFF into a fresh temporary folder through WriteStack, builds an example scene
 * from it and fails the test if loading does not finish. WriteStack writes one TIFF page per plane
 * and adds an ImageJ-style description when there is more than one channel or frame.
 * WriteDicomSeries hand-builds one Part-10 file per slice and acquisition through the Element and
 * Text helpers. Voxels builds the same samples as an in-memory byte array with interleaved
 * channels and x fastest.
 */
using System;
using System.IO;
using System.Text;
using static System.FormattableString;
using BitMiracle.LibTiff.Classic;
using Xunit;

using Diva.Example;

namespace Diva.Tests
{
    /// <summary>
    /// Writes the test volumes: TIFF stacks and ImageJ hyperstacks, and DICOM series.
    /// </summary>
    public static class VolumeFiles
    {
        /// <summary>
        /// A one-channel 8-bit stack of value(x, y, z), opened through the start in the example's
        /// scene.
        /// </summary>
        public static ExampleScene LoadStack(int w, int h, int d, Func<int, int, int, int> value)
        {
            // The value function ignores channel and frame; with channels and frames both 1, the
            // file gets no description.
            string path = WriteStack(Path.Combine(TempFolder(), "v.tif"), w, h, d, 1, 8, 1, (x, y, z, c, f) => value(x, y, z));
            ExampleScene scene = ExampleScene.Build(path);
            // RunUntilLoaded must report success before the scene is handed to the test.
            Assert.True(scene.RunUntilLoaded());
            return scene;
        }

        /// <summary>
        /// Voxels as the loaders lay them out: channels interleaved, x fastest, then y, then z;
        /// 16-bit samples little endian.
        /// </summary>
        public static byte[] Voxels(int w, int h, int d, int channels, int bits, Func<int, int, int, int, int> value)
        {
            // bits must be a multiple of 8, so 8 gives one byte per sample, 16 gives two and 32
            // gives four.
            int bytes = bits / 8;
            byte[] data = new byte[w * h * d * channels * bytes];
            // Index example for w 4, h 3, two channels and 16 bits: sample (x 1, y 2, z 0, c 1) is
            // sample number ((0·3 + 2)·4 + 1)·2 + 1 = 19, so it starts at byte 38. Byte b takes
            // bits 8b upward, so the low byte comes first.
            for (int z = 0; z < d; z++)
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < channels; c++)
                            for (int b = 0; b < bytes; b++)
                                data[(((z * h + y) * w + x) * channels + c) * bytes + b] = (byte)(value(x, y, z, c) >> (8 * b));
            return data;
        }

        /// <summary>
        /// A new empty folder in the temporary folder.
        /// </summary>
        public static string TempFolder()
        {
            // A GUID in N format gives 32 hex digits with no hyphens, so each call gets its own
            // folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "diva-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// A plain stack when channels == 1 and frames == 1, else an ImageJ hyperstack (channel
        /// fastest, then slice, then frame, one page per plane); value(x, y, z, channel, frame)
        /// gives each sample of 8, 16 or 32 bits.
        /// </summary>
        public static string WriteStack(string path, int width, int height, int depth, int channels, int bits, int frames, Func<int, int, int, int, int, int> value)
        {
            // A stack with channels and frames both 1 gets no description at all.
            bool hyperstack = channels != 1 || frames != 1;
            // images is the page count written below; for example, 2 channels, 5 slices and 3
            // frames give 30 pages.
            string description = $"ImageJ=1.53t\nimages={channels * depth * frames}\nchannels={channels}\nslices={depth}\nframes={frames}\nhyperstack=true\n";
            int bytes = bits / 8;
            // One row buffer is reused for every scanline of every page.
            byte[] row = new byte[width * bytes];
            using (Tiff tiff = Tiff.Open(path, "w"))
            {
                // Channel varies fastest, then slice, then frame, so page (f, z, c) is number
                // (f·depth + z)·channels + c.
                for (int f = 0; f < frames; f++)
                    for (int z = 0; z < depth; z++)
                        for (int c = 0; c < channels; c++)
                        {
                            // Tags are set again for each page because WriteDirectory ends the
                            // current directory and the next page starts a new one.
                            tiff.SetField(TiffTag.IMAGEWIDTH, width);
                            tiff.SetField(TiffTag.IMAGELENGTH, height);
                            tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
                            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                            if (hyperstack)
                                tiff.SetField(TiffTag.IMAGEDESCRIPTION, description);
                            for (int y = 0; y < height; y++)
                            {
                                for (int x = 0; x < width; x++)
                                    for (int b = 0; b < bytes; b++)
                                        row[x * bytes + b] = (byte)(value(x, y, z, c, f) >> (8 * b));
                                tiff.WriteScanline(row, y);
                            }
                            tiff.WriteDirectory();
                        }
            }
            return path;
        }

        /// <summary>
        /// One Part-10 file (explicit VR little endian, 16 bits, pixel spacing 0.5) per slice z of
        /// acquisition a, at z * step, named in reverse instance order; value(x, y, z, a) -> sample.
        /// </summary>
        public static string WriteDicomSeries(string folder, int width, int height, int depth, Func<int, int, int, int, int> value,
            string patient_position = "HFS", float[] step = null, int acquisitions = 1)
        {
            // The default step puts slice z at (0, 0, 2z).
            step = step ?? new float[] { 0f, 0f, 2f };
            Directory.CreateDirectory(folder);
            for (int a = 0; a < acquisitions; a++)
                for (int z = 0; z < depth; z++)
                {
                    // Invariant formatting keeps '.' as the decimal separator, and backslashes
                    // separate the three coordinates.
                    string position = Invariant($"{step[0] * z}\\{step[1] * z}\\{step[2] * z}");
                    byte[] pixels = new byte[width * height * 2];
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                            BitConverter.GetBytes((ushort)value(x, y, z, a)).CopyTo(pixels, (y * width + x) * 2);
                    // The buffer starts with a 128-byte zero preamble and the DICM prefix,
                    // followed by the elements in ascending tag order.
                    MemoryStream s = new MemoryStream();
                    s.Write(new byte[128]);
                    s.Write(Encoding.ASCII.GetBytes("DICM"));
                    Element(s, 0x0002, 0x0010, "UI", Text("1.2.840.10008.1.2.1", '\0'));
                    Element(s, 0x0018, 0x5100, "CS", Text(patient_position, ' '));
                    // Acquisition and instance numbers are counted from 1.
                    Element(s, 0x0020, 0x0012, "IS", Text((a + 1).ToString(), ' '));
                    Element(s, 0x0020, 0x0013, "IS", Text((z + 1).ToString(), ' '));
                    Element(s, 0x0020, 0x0032, "DS", Text(position, ' '));
                    Element(s, 0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)1));
                    Element(s, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)height));
                    Element(s, 0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)width));
                    Element(s, 0x0028, 0x0030, "DS", Text("0.5\\0.5", ' '));
                    Element(s, 0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)16));
                    Element(s, 0x7FE0, 0x0010, "OW", pixels);
                    // The name number is acquisitions·depth − a·depth − z. With 2 acquisitions of
                    // depth 3, a 0 z 0 becomes im0006.dcm and a 1 z 2 becomes im0001.dcm, so
                    // file-name order runs opposite to acquisition-then-slice order.
                    File.WriteAllBytes(Path.Combine(folder, "im" + (acquisitions * depth - a * depth - z).ToString("D4") + ".dcm"), s.ToArray());
                }
            return folder;
        }

        /// <summary>
        /// Values must have even length, so an odd one gets one pad character: NUL for the UID and
        /// a space for the text elements, turning HFS into "HFS ".
        /// </summary>
        private static byte[] Text(string text, char pad)
        {
            return Encoding.ASCII.GetBytes(text.Length % 2 == 0 ? text : text + pad);
        }

        /// <summary>
        /// Writes one explicit-VR element as group, element, two-letter VR and then the length. OW
        /// takes two zero bytes and a 32-bit length, while every other VR used here takes a 16-bit
        /// length; numbers go through BitConverter in the machine's byte order.
        /// </summary>
        private static void Element(Stream s, ushort group, ushort element, string vr, byte[] data)
        {
            s.Write(BitConverter.GetBytes(group));
            s.Write(BitConverter.GetBytes(element));
            s.Write(Encoding.ASCII.GetBytes(vr));
            if (vr == "OW")
            {
                s.Write(new byte[2]);
                s.Write(BitConverter.GetBytes(data.Length));
            }
            else
                s.Write(BitConverter.GetBytes((ushort)data.Length));
            s.Write(data);
        }
    }
}
