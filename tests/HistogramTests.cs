/*
 * Checks the histogram kernels on 5 x 4 x 3 volumes with one to four channels at 8 and 16 bits:
 * per-channel counts that skip a padding value, stretched histograms, feature histograms and 2D
 * joint histograms, each against counts built on the CPU. Normalized log histograms and 2D counts
 * are read only after Update, and the read calls answer UNAVAILABLE before it and
 * INVALID_PARAMETER for a bad channel or array length. Several tests also check that a count array
 * is collectable once the volume lets go of it.
 */
using System;
using System.Linq;

using OpenCL;
using Xunit;

using Diva.Compute;
using Diva.Volume;

namespace Diva.Tests
{
    [Collection("Compute")]
    public class HistogramTests
    {
        const int VOXELS = 5 * 4 * 3;
        readonly ContextCompute _context;

        public HistogramTests(ComputeFixture fixture)
        {
            _context = fixture._context_compute;
        }

        /// <summary>
        /// A 5 x 4 x 3 volume whose sample (voxel, channel) is value(voxel, channel), as the loaders leave it.
        /// </summary>
        static VolumeData Volume(uint channels, ushort bits, Func<int, int, int> value)
        {
            VolumeData v = new VolumeData { _width = 5, _height = 4, _depth = 3, _number_of_channels = channels, _bits_per_sample = bits };
            // 1 << bits is one past the largest sample, so no sample matches it unless a test sets
            // its own padding value.
            v._pixel_padding_value = 1 << bits;
            // A 60 x 1 x 1 layout makes the first coordinate the voxel index, with channels
            // interleaved.
            v._image_data = VolumeFiles.Voxels(VOXELS, 1, 1, (int)channels, bits, (i, _, _, c) => value(i, c));
            v._normalized_log_histograms = new float[channels * 256];
            v._normalized_log_feature_histogram = new float[256];
            v._histogram_2d = new uint[256 * 256];
            v._normalized_log_histogram_2d = new float[256 * 256];
            return v;
        }

        ComputeBuffer Buffer(uint channels, ushort bits, byte[] data)
        {
            ErrorCode error = ErrorCode.Success;
            ComputeBuffer buffer = new ComputeBuffer(5, 4, 3, channels, bits, ref data, _context.GetContext(), ref error);
            Assert.Equal(ErrorCode.Success, error);
            return buffer;
        }

        /// <summary>
        /// Counts of bin(voxel, channel) per channel, skipping the samples bin gives as null.
        /// </summary>
        static uint[] Expected(uint channels, ushort bits, Func<int, int, int?> bin)
        {
            // One block of 2^bits bins per channel; channel c starts at c << bits. With 2 channels
            // at 8 bits, channel 1's value 7 goes to bin 263.
            uint[] counts = new uint[channels << bits];
            for (int i = 0; i < VOXELS * channels; i++)
            {
                // Samples are interleaved: sample i is voxel i / channels, channel i % channels.
                int? b = bin(i / (int)channels, i % (int)channels);
                if (b != null)
                {
                    counts[(i % channels << bits) + b.Value]++;
                }
            }
            return counts;
        }

        /// <summary>
        /// After Update: each channel's 256 display bins (16-bit counts folded by 256) hold ln(count) / ln(voxels).
        /// </summary>
        void CheckNormalized(VolumeData v, uint[] counts, uint channel, bool feature = false)
        {
            float[] h = new float[256];
            Assert.Equal(VolumeStatus.SUCCESS, _context.GetNormalizedLogHistogram(v, channel, ref h, feature));
            // Bins folded into one display bin: 1 at 8 bits and 256 at 16 bits. A feature
            // histogram has a single channel whatever the volume has.
            int fold = counts.Length / 256 / (feature ? 1 : (int)v._number_of_channels);
            for (int b = 0; b < 256; b++)
            {
                // At 16 bits, display bin 3 of channel 0 sums counts 768 to 1023.
                long count = counts.Skip((int)channel * 256 * fold + b * fold).Take(fold).Sum(c => (long)c);
                // An empty bin gives ln(0), so negative infinity is expected there; a bin holding
                // all 60 voxels gives 1.
                Assert.Equal(MathF.Log(count) / MathF.Log(VOXELS), h[b], 5);
            }
        }

        /// <summary>
        /// Lets go of the array: once nothing pins it any more, the next collection frees it.
        /// </summary>
        static WeakReference Release(ref uint[] array)
        {
            // Nulls the caller's field through the ref, so the weak reference is the only
            // reference left here.
            WeakReference weak = new WeakReference(array);
            array = null;
            return weak;
        }

        [Theory]
        [InlineData(1, 8)]
        [InlineData(2, 8)]
        [InlineData(3, 8)]
        [InlineData(4, 8)]
        [InlineData(1, 16)]
        [InlineData(2, 16)]
        public void ChannelHistogramCountsEachValuePerChannelWithoutPadding(uint channels, ushort bits)
        {
            int scale = bits == 16 ? 997 : 1;
            // Values 0 to 59, scaled at 16 bits up to 58823.
            Func<int, int, int> value = (i, c) => (i * 7 + c * 50) % 60 * scale;
            VolumeData v = Volume(channels, bits, value);
            // Samples equal to 14 * scale are the padding and are left out of the counts.
            v._pixel_padding_value = 14 * scale;
            ComputeBuffer buffer = Buffer(channels, bits, v._image_data);

            Assert.Equal(VolumeStatus.SUCCESS, _context.ComputeHistogram(v, ref v._histograms, ref buffer, false));
            uint[] expected = Expected(channels, bits, (i, c) => value(i, c) == 14 * scale ? null : value(i, c));
            Assert.Equal(expected, v._histograms);
            _context.Update();
            for (uint c = 0; c < channels; c++)
            {
                CheckNormalized(v, expected, c);
            }
            buffer.Delete();
            // If the context still held the count array, it would survive the collection and the
            // assert would fail.
            WeakReference counts = Release(ref v._histograms);
            GC.Collect();
            Assert.False(counts.IsAlive);
        }

        [Theory]
        [InlineData(1, 8)]
        [InlineData(2, 8)]
        [InlineData(3, 8)]
        [InlineData(4, 8)]
        [InlineData(1, 16)]
        [InlineData(2, 16)]
        public void StretchedHistogramSpreadsEachChannelsOccupiedRangeOverAllBins(uint channels, ushort bits)
        {
            // Per channel the lowest value, and a range that divides 2^bits - 1: ratio 5, 17, 3, 15 or 255, 5.
            int[] min = { 10, 100, 0, 200 }, range = bits == 8 ? new[] { 51, 15, 85, 17 } : new[] { 257, 13107 };
            // Voxel 0 gives the minimum and voxel 1 the top of the range, so each channel occupies
            // exactly min to min + range.
            Func<int, int, int> value = (i, c) => min[c] + (i == 1 ? range[c] : i * 7 % (range[c] + 1));
            VolumeData v = Volume(channels, bits, value);
            ComputeBuffer buffer = Buffer(channels, bits, v._image_data);

            Assert.Equal(VolumeStatus.SUCCESS, _context.ComputeHistogram(v, ref v._histograms, ref buffer, true));
            // Stretching multiplies the offset from the minimum by (2^bits - 1) / range: at 8 bits
            // channel 0 has ratio 5, so min + 51 lands in bin 255.
            uint[] expected = Expected(channels, bits, (i, c) => (value(i, c) - min[c]) * (((1 << bits) - 1) / range[c]));
            Assert.Equal(expected, v._histograms);
            _context.Update();
            for (uint c = 0; c < channels; c++)
            {
                CheckNormalized(v, expected, c);
            }
            buffer.Delete();
        }

        [Theory]
        [InlineData(2, 8)]
        [InlineData(1, 16)]
        public void FeatureHistogramCountsEachFeatureValue(uint channels, ushort bits)
        {
            int scale = bits == 16 ? 257 : 1;
            // The image holds just the channel index; the feature histogram reads only the
            // separate one-channel feature buffer.
            VolumeData v = Volume(channels, bits, (i, c) => c);
            v._feature = VolumeFiles.Voxels(VOXELS, 1, 1, 1, bits, (i, _, _, c) => i % 9 * 20 * scale);
            ComputeBuffer buffer = Buffer(1, bits, v._feature);

            Assert.Equal(VolumeStatus.SUCCESS, _context.ComputeFeatureHistogram(v, ref v._feature_histogram, ref buffer));
            uint[] expected = Expected(1, bits, (i, c) => i % 9 * 20 * scale);
            Assert.Equal(expected, v._feature_histogram);
            _context.Update();
            CheckNormalized(v, expected, 0, true);
            buffer.Delete();
            WeakReference counts = Release(ref v._feature_histogram);
            GC.Collect();
            Assert.False(counts.IsAlive);
        }

        [Theory]
        [InlineData(8)]
        [InlineData(16)]
        public void Histogram2DCountsValuePairsFirstValueFastest(ushort bits)
        {
            int scale = bits == 16 ? 256 : 1;
            // At 16 bits each value is 40k * 256 + 255, whose top byte is 40k, so both depths give
            // bins 0, 40, 80, 120 and 160.
            VolumeData v = Volume(1, bits, (i, c) => i % 5 * 40 * scale + scale - 1);
            ComputeBuffer first = Buffer(1, bits, v._image_data);
            ComputeBuffer second = Buffer(1, bits, VolumeFiles.Voxels(VOXELS, 1, 1, 1, bits, (i, _, _, c) => i % 3 * scale));

            Assert.Equal(VolumeStatus.SUCCESS, _context.ComputeHistogram2D(v, first, second));
            int[] counts = new int[65536];
            // The counts are not ready until Update has run.
            Assert.Equal(VolumeStatus.UNAVAILABLE, _context.GetHistogram2D(v, ref counts));
            _context.Update();
            Assert.Equal(VolumeStatus.SUCCESS, _context.GetHistogram2D(v, ref counts));
            int[] expected = new int[65536];
            for (int i = 0; i < VOXELS; i++)
            {
                // The first volume's bin is the fast index and the second's picks the row of 256.
                expected[i % 5 * 40 + 256 * (i % 3)]++;
            }
            Assert.Equal(expected, counts);

            float[] h = new float[65536];
            Assert.Equal(VolumeStatus.SUCCESS, _context.GetNormalizedLogHistogram2D(v, ref h));
            // Each 2D bin is normalized by the log of the largest count, with empty bins read as
            // 0. The 15 value pairs each occur 4 times, so every occupied bin reads 1.
            Assert.Equal(expected.Select(n => n == 0 ? 0.0f : MathF.Log(n) / MathF.Log(expected.Max())), h);
            first.Delete();
            second.Delete();
        }

        [Fact]
        public void HistogramReadsRejectWrongChannelOrLengthAndUnfinishedJobs()
        {
            VolumeData v = Volume(1, 8, (i, c) => i);
            ComputeBuffer buffer = Buffer(1, 8, v._image_data);
            float[] h = new float[256];
            // One element short of 65536, so both 2D reads below must refuse these arrays.
            int[] h2d = new int[65535];
            float[] n2d = new float[65535];

            Assert.Equal(VolumeStatus.SUCCESS, _context.ComputeHistogram(v, ref v._histograms, ref buffer, false));
            Assert.Equal(VolumeStatus.UNAVAILABLE, _context.GetNormalizedLogHistogram(v, 0, ref h));
            _context.Update();
            Assert.Equal(VolumeStatus.SUCCESS, _context.GetNormalizedLogHistogram(v, 0, ref h));
            // The volume has one channel, so channel 4 is out of range.
            Assert.Equal(VolumeStatus.INVALID_PARAMETER, _context.GetNormalizedLogHistogram(v, 4, ref h));
            h = new float[255];
            Assert.Equal(VolumeStatus.INVALID_PARAMETER, _context.GetNormalizedLogHistogram(v, 0, ref h));
            Assert.Equal(VolumeStatus.INVALID_PARAMETER, _context.GetHistogram2D(v, ref h2d));
            Assert.Equal(VolumeStatus.INVALID_PARAMETER, _context.GetNormalizedLogHistogram2D(v, ref n2d));
            buffer.Delete();
        }
    }
}
