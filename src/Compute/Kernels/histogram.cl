// Histograms of a volume: channels interleaved per voxel, one work item per voxel, BINS bins per
// channel (channel c's bins start at c * BINS).

#define VOXEL (get_global_id(0) + width * (get_global_id(1) + height * get_global_id(2)))

// Counts every sample that is not the padding value.
#define HISTOGRAM(NAME, T, CHANNELS, BINS) \
__kernel void NAME(__global const T *volume, uint width, uint height, uint depth, int padding, \
                   __global uint *histogram) \
{ \
    size_t i = VOXEL * CHANNELS; \
    for (uint c = 0; c < CHANNELS; c++) \
    { \
        if ((int)volume[i + c] != padding) \
        { \
            atomic_inc(&histogram[c * BINS + volume[i + c]]); \
        } \
    } \
} \
\
/* Counts (value - min_value[c]) * ratio[c], rounded: the occupied range spread over all bins. */ \
__kernel void NAME##_stretch(__global const T *volume, uint width, uint height, uint depth, \
                             __global const float *ratio, __global const uint *min_value, \
                             __global uint *histogram) \
{ \
    size_t i = VOXEL * CHANNELS; \
    for (uint c = 0; c < CHANNELS; c++) \
    { \
        uint bin = volume[i + c] < min_value[c] ? BINS : \
                   (uint)((float)(volume[i + c] - min_value[c]) * ratio[c] + 0.5f); \
        if (bin < BINS) \
        { \
            atomic_inc(&histogram[c * BINS + bin]); \
        } \
    } \
}

HISTOGRAM(histogram_8bit_1ch, uchar, 1, 256)
HISTOGRAM(histogram_8bit_2ch, uchar, 2, 256)
HISTOGRAM(histogram_8bit_3ch, uchar, 3, 256)
HISTOGRAM(histogram_8bit_4ch, uchar, 4, 256)
HISTOGRAM(histogram_16bit_1ch, ushort, 1, 65536)
HISTOGRAM(histogram_16bit_2ch, ushort, 2, 65536)

// 256 x 256 counts of value pairs, first value fastest; 16-bit values keep their high byte.
#define HISTOGRAM_2D(NAME, T, SHIFT) \
__kernel void NAME(__global const T *first, __global const T *second, uint width, uint height, \
                   uint depth, __global uint *histogram) \
{ \
    size_t i = VOXEL; \
    atomic_inc(&histogram[(first[i] >> SHIFT) + 256 * (second[i] >> SHIFT)]); \
}

HISTOGRAM_2D(histogram_2d_8bit, uchar, 0)
HISTOGRAM_2D(histogram_2d_16bit, ushort, 8)
