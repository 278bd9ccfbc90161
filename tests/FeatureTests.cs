/*
 * Runs the feature kernels of the shared OpenCL context on small synthetic volumes and compares
 * each result with the same statistic computed on the CPU: the 3x3x3 mean, minimum and median at
 * every voxel, every feature type at one centre voxel at 8 and 16 bits, a brick's feature packet,
 * TIFF export read back with LibTiff, and feature sampling at voxel positions. Results arrive
 * asynchronously, so Wait calls the context's Update until a callback has fired or a condition
 * holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using BitMiracle.LibTiff.Classic;
using OpenCL;
using Xunit;

using Diva.Compute;
using Bricking = Diva.Utilities.Bricking;
using Diva.Volume;

namespace Diva.Tests
{
    [Collection("Compute")]
    public class FeatureTests
    {
        readonly ContextCompute _context;

        public FeatureTests(ComputeFixture fixture)
        {
            _context = fixture._context_compute;
        }

        /// <summary>
        /// A one-channel w x h x d volume of value(x, y, z), with the feature fields as LoadMetaDataFromStack sets them.
        /// </summary>
        static VolumeData Volume(int w, int h, int d, ushort bits, Func<int, int, int, int> value)
        {
            // Fields as the loader sets them; _feature gets the same byte count as the one-channel
            // image, so 16-bit volumes take two bytes per voxel.
            VolumeData v = new VolumeData { _width = (uint)w, _height = (uint)h, _depth = (uint)d, _number_of_channels = 1, _bits_per_sample = bits };
            v._image_data = VolumeFiles.Voxels(w, h, d, 1, bits, (x, y, z, c) => value(x, y, z));
            v._feature = new byte[w * h * d * bits / 8];
            Bricking.ComputeBrickInformation(v._width, v._height, v._depth, ref v._brick_info);
            // A brick's feature buffer spans the brick plus KERNEL_OFFSET voxels of border on each
            // side, one byte per voxel.
            int edge = (int)v._brick_info._brick_size + 2 * Constants.KERNEL_OFFSET;
            v._brick_feature_data = new byte[edge * edge * edge];
            v._feature_packet = new List<KeyValuePair<FeatureType, byte[]>>();
            return v;
        }

        /// <summary>
        /// value clamped to the volume, as the kernels read past its faces.
        /// </summary>
        static Func<int, int, int, int> Clamped(Func<int, int, int, int> value, int w, int h, int d)
        {
            // Out-of-range coordinates read the nearest edge voxel, matching what the kernels see
            // past the volume's faces.
            return (x, y, z) => value(Math.Clamp(x, 0, w - 1), Math.Clamp(y, 0, h - 1), Math.Clamp(z, 0, d - 1));
        }

        static int[] Cube(Func<int, int, int, int> at, int x, int y, int z, int r)
        {
            // Offsets -r to r; x varies fastest, then y, then z, as voxels are stored. For r = 1
            // that gives 27 values, with the centre at index 13.
            IEnumerable<int> range = Enumerable.Range(-r, 2 * r + 1);
            return (from k in range from j in range from i in range select at(x + i, y + j, z + k)).ToArray();
        }

        /// <summary>
        /// Runs ComputeFeature from _image_data into _feature (the volume's bit depth) and waits for its callback.
        /// </summary>
        void Compute(VolumeData v, FeatureType feature)
        {
            ErrorCode error = ErrorCode.Success;
            // Both buffers wrap the volume's own arrays; the kernel reads _image_data and writes
            // the result into _feature.
            ComputeBuffer input = new ComputeBuffer(v._width, v._height, v._depth, 1, v._bits_per_sample, ref v._image_data, _context.GetContext(), ref error);
            ComputeBuffer output = new ComputeBuffer(v._width, v._height, v._depth, 1, v._bits_per_sample, ref v._feature, _context.GetContext(), ref error);
            bool called = false;
            // The callback counts only when it is handed this same volume.
            _context.ComputeFeature(v, input, output, feature, volume_data => called = volume_data == v);
            Wait(() => called);
            Assert.True(v.IsFeatureComputed(feature));
            input.Delete();
            output.Delete();
        }

        void Wait(Func<bool> done)
        {
            // At most 2000 rounds of Update plus a 5 ms sleep; the final assert fails the test if
            // done never became true.
            for (int i = 0; i < 2000 && !done(); i++)
            {
                _context.Update();
                Thread.Sleep(5);
            }
            Assert.True(done());
        }

        [Fact]
        public void ComputeFeatureGivesEachVoxelTheMeanMinimumAndMedianOfItsNeighbours()
        {
            Func<int, int, int, int> value = (x, y, z) => (x * 37 + y * 101 + z * 59 + x * y * z * 13) % 256;
            Func<int, int, int, int> at = Clamped(value, 6, 5, 4);
            VolumeData v = Volume(6, 5, 4, 8, value);
            foreach (FeatureType feature in new[] { FeatureType.MEAN_3x3x3, FeatureType.MINIMUM_3x3x3, FeatureType.MEDIAN_3x3x3 })
            {
                Compute(v, feature);
                for (int i = 0; i < 6 * 5 * 4; i++)
                {
                    // Voxel i sits at x = i % 6, y = i / 6 % 5, z = i / 30; for example, i = 37
                    // gives (1, 1, 1).
                    int[] cube = Cube(at, i % 6, i / 6 % 5, i / 30, 1);
                    // The mean is rounded; the median is the 14th of the 27 sorted values, index
                    // 13.
                    double expected = feature == FeatureType.MEAN_3x3x3 ? Math.Round(cube.Average()) : feature == FeatureType.MINIMUM_3x3x3 ? cube.Min() : cube.Order().ElementAt(13);
                    Assert.Equal(expected, v._feature[i]);
                }
            }
        }

        /// <summary>
        /// Every feature at the centre of a 9 x 9 x 9 volume: a slope plus noise, so no family shares another's value.
        /// </summary>
        [Theory]
        [InlineData(8)]
        [InlineData(16)]
        public void EachFeatureFamilyGivesItsOwnValueAtOneVoxel(ushort bits)
        {
            int scale = bits == 16 ? 251 : 1, full = bits == 16 ? 65535 : 255;
            // Radius at most 3 around (4, 4, 4) stays inside the 9 x 9 x 9 volume, so no clamping
            // is needed. The largest value is (175 + 30) * 251 = 51455, which fits 16 bits.
            Func<int, int, int, int> at = (x, y, z) => (x * 17 + y * 5 + z * 3 + (x * 7 + y * 13 + z * 29 + x * y * z) % 31) * scale;
            VolumeData v = Volume(9, 9, 9, bits, at);
            // Binomial rows for radii 1 to 3; their products give the 3D blur weights, for example
            // 64 in all at radius 1.
            int[][] rows = { null, new[] { 1, 2, 1 }, new[] { 1, 4, 6, 4, 1 }, new[] { 1, 6, 15, 20, 15, 6, 1 } };
            foreach (FeatureType feature in Enum.GetValues<FeatureType>())
            {
                // Types after PIXEL_VALUE come in threes with radii 1, 2 and 3: value 1 gives r 1
                // and family 0, and value 5 gives r 2 and family 1.
                int r = ((int)feature + 2) % 3 + 1, c = at(4, 4, 4);
                int[] cube = Cube(at, 4, 4, 4, r);
                int[] weights = (from k in rows[r] from j in rows[r] from i in rows[r] select i * j * k).ToArray();
                double mean = cube.Average(), blur = cube.Select((s, i) => (double)s * weights[i]).Sum() / weights.Sum();
                // In order: minimum, maximum, mean, standard deviation, Laplacian magnitude over
                // step r divided by r squared, central-difference gradient magnitude, centre minus
                // blur, blur, median, and entropy of the top eight bits scaled so that 8 bits of
                // entropy maps to full.
                double[] family =
                {
                    cube.Min(), cube.Max(), mean, Math.Sqrt(cube.Average(s => (s - mean) * (s - mean))),
                    Math.Abs(at(4 + r, 4, 4) + at(4 - r, 4, 4) + at(4, 4 + r, 4) + at(4, 4 - r, 4) + at(4, 4, 4 + r) + at(4, 4, 4 - r) - 6.0 * c) / (r * r),
                    Math.Sqrt(Math.Pow(at(4 + r, 4, 4) - at(4 - r, 4, 4), 2) + Math.Pow(at(4, 4 + r, 4) - at(4, 4 - r, 4), 2) + Math.Pow(at(4, 4, 4 + r) - at(4, 4, 4 - r), 2)) / (2 * r),
                    Math.Abs(c - blur), blur, cube.Order().ElementAt(cube.Length / 2),
                    -cube.GroupBy(s => s >> (bits - 8)).Sum(g => (double)g.Count() / cube.Length * Math.Log2((double)g.Count() / cube.Length)) * full / 8
                };
                double expected = feature == FeatureType.PIXEL_VALUE ? c : family[((int)feature - 1) / 3];
                Compute(v, feature);
                // (4, 4, 4) is at flat index 4 + 36 + 324 = 364.
                int i404 = 4 + 4 * 9 + 4 * 81;
                double actual = bits == 8 ? v._feature[i404] : BitConverter.ToUInt16(v._feature, 2 * i404);
                // A tolerance of 0.51 allows for rounding the result to an integer.
                Assert.True(Math.Abs(actual - expected) <= 0.51, feature + ": " + actual + " != " + expected);
            }
        }

        [Fact]
        public void ComputeFeaturePacketAddsTheBricksFeatureUnderItsType()
        {
            VolumeData v = Volume(4, 4, 4, 16, (x, y, z) => 0);
            // The brick is 64 voxels wide plus its border.
            int edge = 64 + 2 * Constants.KERNEL_OFFSET;
            // Prime multipliers spread the 16-bit values; clamping repeats edge voxels for
            // neighbours beyond the brick.
            Func<int, int, int, int> brick = Clamped((x, y, z) => (x * 7919 + y * 104729 + z * 15485863) % 65536, edge, edge, edge);
            v._brick_data = new byte[edge * edge * edge * 2];
            for (int i = 0; i < edge * edge * edge; i++)
            {
                // Each voxel goes into two bytes at 2 * i, x fastest.
                BitConverter.GetBytes((ushort)brick(i % edge, i / edge % edge, i / edge / edge)).CopyTo(v._brick_data, 2 * i);
            }
            bool called = false;
            _context.ComputeFeaturePacket(v, FeatureType.MAXIMUM_3x3x3, volume_data => called = true);
            Wait(() => called);

            Assert.Equal(1, v._number_of_feature_packets);
            KeyValuePair<FeatureType, byte[]> packet = Assert.Single(v._feature_packet);
            Assert.Equal(FeatureType.MAXIMUM_3x3x3, packet.Key);
            // A 16-bit brick gives an 8-bit feature: the maximum divided by 256, rounded and saturated.
            for (int i = 0; i < edge * edge * edge; i++)
            {
                // For example, a maximum of 65535 gives 255.996, which rounds to 256 and saturates
                // to 255.
                Assert.Equal(Math.Min(255, Math.Round(Cube(brick, i % edge, i / edge % edge, i / edge / edge, 1).Max() / 256.0)), packet.Value[i]);
            }

            // The brick's buffers go with the call, so even a slow feature's result is back by then
            _context.ComputeFeaturePacket(v, FeatureType.MEDIAN_7x7x7, null);
            // Copied straight after the call, before any Update, and then compared with the packet
            // once it is recorded.
            byte[] returned = (byte[])v._brick_feature_data.Clone();
            Wait(() => v._number_of_feature_packets == 2);
            Assert.Equal(v._feature_packet[1].Value, returned);
        }

        /// <summary>
        /// The pages' strips one after the other, as written (the decoder counts strips by IMAGEDEPTH).
        /// </summary>
        static byte[] ReadTiff(string path)
        {
            List<byte> data = new List<byte>();
            using (Tiff tiff = Tiff.Open(path, "r"))
            {
                // Every directory (page) is read in turn, its raw strips appended in order, until
                // ReadDirectory finds no further page.
                do
                {
                    int[] counts = tiff.GetField(TiffTag.STRIPBYTECOUNTS)[0].ToIntArray();
                    for (int strip = 0; strip < counts.Length; strip++)
                    {
                        byte[] bytes = new byte[counts[strip]];
                        tiff.ReadRawStrip(strip, bytes, 0, bytes.Length);
                        data.AddRange(bytes);
                    }
                } while (tiff.ReadDirectory());
            }
            return data.ToArray();
        }

        [Fact]
        public void SavedFeatureTIFFsReadBackAsTheFeaturesSlices()
        {
            string folder = VolumeFiles.TempFolder(), current = Directory.GetCurrentDirectory();
            VolumeData v = Volume(5, 4, 3, 8, (x, y, z) => 0);
            v._file_path = Path.Combine(folder, "volume.tif");
            // The brick index appears in the packet file's name below.
            v._brick_data_index = 7;
            // 60 bytes, one per voxel of 5 x 4 x 3, with values 0, 3, ... 177.
            v._feature = Enumerable.Range(0, 60).Select(i => (byte)(i * 3)).ToArray();
            new Random(1).NextBytes(v._brick_feature_data);

            // The file is written beside the volume, named after its stem, a space and the feature
            // name.
            _context.SaveFeatureTIFF(v, FeatureType.GRADIENT_5x5x5);
            Assert.Equal(v._feature, ReadTiff(Path.Combine(folder, "volume GRADIENT_5x5x5.tif")));
            try
            {
                // The packet file lands in the current directory, so the test points it at the
                // temp folder and the finally block restores it for later tests.
                Directory.SetCurrentDirectory(folder);
                _context.SaveFeaturePacketTIFF(v, FeatureType.MEDIAN_7x7x7);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
            Assert.Equal(v._brick_feature_data, ReadTiff(Path.Combine(folder, "brick_7_MEDIAN_7x7x7.tif")));
        }

        [Fact]
        public void AppendFeatureSamplesTheFeatureAtVoxelsAfterTheLabels()
        {
            VolumeData v = Volume(4, 3, 2, 8, (x, y, z) => 0);
            v._feature = Enumerable.Range(100, 24).Select(i => (byte)i).ToArray();
            byte[] labels = { 1, 2, 1, 3 };
            // (1, 2, 1) is voxel 1 + 8 + 12 = 21, value 121; 3.7 samples voxel 3 (103), -0.5
            // samples voxel 0 (100), and x = 4, past the width, reads 0.
            UnityEngine.Vector3[] voxels = { new UnityEngine.Vector3(1, 2, 1), new UnityEngine.Vector3(3.7f, 0, 0), new UnityEngine.Vector3(-0.5f, 0, 0), new UnityEngine.Vector3(4, 0, 0) };

            _context.AppendFeature(v, FeatureType.MEAN_3x3x3, labels, voxels);
            _context.AppendFeature(v, FeatureType.MAXIMUM_3x3x3, labels, voxels);
            // The labels form the first row, once; each AppendFeature adds one row of samples.
            Assert.Equal(new[] { labels, new byte[] { 121, 103, 100, 0 }, new byte[] { 121, 103, 100, 0 } }, v._voxel_features_list);

            _context.ClearVoxelFeatures(v);
            Assert.Null(v._voxel_features_list);
            byte[] other = { 4, 4, 4, 4 };
            _context.AppendFeature(v, FeatureType.MEAN_3x3x3, other, voxels);
            // After clearing, the next append stores the caller's label array itself as the first
            // row.
            Assert.Same(other, v._voxel_features_list[0]);
            Assert.Equal(2, v._voxel_features_list.Count);
        }
    }
}
