// Voxel feature filters: one work item per voxel, x fastest, then y, then z. Each kernel comes
// in a uint8 and a uint16 variant of its input. The output holds one value per voxel, a uchar
// when out8 is set, else a ushort; values keep the input's range (a 16-bit input written to 8
// bits is divided by 256), rounded to nearest and saturated. Neighbours outside the volume are
// read at the nearest edge voxel.

typedef __global const uchar* src_t;

// Voxel (x, y, z) clamped into the volume.
inline float load(src_t in, int in16, int dx, int dy, int dz, int x, int y, int z)
{
    size_t i = clamp(x, 0, dx - 1) + (size_t)dx * (clamp(y, 0, dy - 1) + (size_t)dy * clamp(z, 0, dz - 1));
    return in16 ? ((__global const ushort*)in)[i] : in[i];
}

inline void store(__global uchar* out, int in16, int out8, float v)
{
    size_t i = get_global_id(0) + get_global_size(0) * (get_global_id(1) + get_global_size(1) * get_global_id(2));
    if (out8)
        out[i] = convert_uchar_sat_rte(in16 ? v / 256.0f : v);
    else
        ((__global ushort*)out)[i] = convert_ushort_sat_rte(v);
}

// Loops i, j, k over the (2r+1)^3 cube around the work item; AT reads an offset from it.
#define FOR_CUBE(r) for (int k = -(r); k <= (r); k++) for (int j = -(r); j <= (r); j++) for (int i = -(r); i <= (r); i++)
#define AT(i, j, k) load(in, in16, dx, dy, dz, (int)get_global_id(0) + (i), (int)get_global_id(1) + (j), (int)get_global_id(2) + (k))

enum { MINIMUM, MAXIMUM, MEAN, STDDEV, LAPLACE, GRADIENT };

// Minimum, maximum, mean and standard deviation of the cube of radius r; Laplacian (absolute)
// and gradient magnitude from central differences at distance r along each axis.
inline float neighbourhood(src_t in, int in16, int dx, int dy, int dz, int r, int op)
{
    float c = AT(0, 0, 0);
    if (op == LAPLACE)
        return fabs(AT(r, 0, 0) + AT(-r, 0, 0) + AT(0, r, 0) + AT(0, -r, 0) + AT(0, 0, r) + AT(0, 0, -r) - 6.0f * c) / (r * r);
    if (op == GRADIENT)
        return length((float3)(AT(r, 0, 0) - AT(-r, 0, 0), AT(0, r, 0) - AT(0, -r, 0), AT(0, 0, r) - AT(0, 0, -r))) / (2 * r);
    float lo = c, hi = c, sum = 0.0f, var = 0.0f, n = (2 * r + 1) * (2 * r + 1) * (2 * r + 1);
    FOR_CUBE(r)
    {
        float v = AT(i, j, k);
        lo = fmin(lo, v);
        hi = fmax(hi, v);
        sum += v;
    }
    if (op == STDDEV)
        FOR_CUBE(r)
        {
            float d = AT(i, j, k) - sum / n;
            var += d * d;
        }
    return op == MINIMUM ? lo : op == MAXIMUM ? hi : op == MEAN ? sum / n : sqrt(var / n);
}

// Gaussian blur with the integer weights w of a kdim^3 cube, x fastest, divided by their sum.
inline float blur(src_t in, int in16, int dx, int dy, int dz, int kdim, int wsum, __global const int* w)
{
    int r = kdim / 2;
    float sum = 0.0f;
    FOR_CUBE(r)
        sum += w[(i + r) + kdim * ((j + r) + kdim * (k + r))] * AT(i, j, k);
    return sum / wsum;
}

// Median of the cube of radius r (at most 7^3 values), by Hoare's selection.
inline float median(src_t in, int in16, int dx, int dy, int dz, int r)
{
    float a[343];
    int n = 0;
    FOR_CUBE(r)
        a[n++] = AT(i, j, k);
    int m = n / 2, lo = 0, hi = n - 1;
    while (lo < hi)
    {
        float p = a[m];
        int i = lo, j = hi;
        do
        {
            while (a[i] < p) i++;
            while (p < a[j]) j--;
            if (i <= j)
            {
                float t = a[i];
                a[i++] = a[j];
                a[j--] = t;
            }
        } while (i <= j);
        if (j < m) lo = i;
        if (m < i) hi = j;
    }
    return a[m];
}

// Shannon entropy in bits of the cube's values in 256 bins (the high byte of 16-bit values),
// scaled so that 8 bits give the input's full range.
inline float entropy(src_t in, int in16, int dx, int dy, int dz, int r)
{
    int h[256];
    for (int b = 0; b < 256; b++)
        h[b] = 0;
    FOR_CUBE(r)
        h[(int)AT(i, j, k) >> (in16 ? 8 : 0)]++;
    float n = (2 * r + 1) * (2 * r + 1) * (2 * r + 1), e = 0.0f;
    for (int b = 0; b < 256; b++)
        if (h[b] > 0)
            e -= h[b] / n * log2(h[b] / n);
    return e * (in16 ? 65535.0f : 255.0f) / 8.0f;
}

// Both input depths of a kernel, NAME_uint8 and NAME_uint16: the data buffers and dimensions,
// then the arguments given after EXPR, the last being the 8-bit-output flag.
#define BOTH(NAME, EXPR, ...) \
    __kernel void NAME##_uint8(__global const uchar* in, __global uchar* out, uint dx, uint dy, uint dz, __VA_ARGS__) \
    { const int in16 = 0; store(out, in16, out8, EXPR); } \
    __kernel void NAME##_uint16(__global const ushort* in_16, __global uchar* out, uint dx, uint dy, uint dz, __VA_ARGS__) \
    { const int in16 = 1; src_t in = (src_t)in_16; store(out, in16, out8, EXPR); }

BOTH(pixelvalue, AT(0, 0, 0), int out8)

// Weighted filters: edge length, sum of the weights, the weights.
BOTH(gaussianblur, blur(in, in16, dx, dy, dz, kdim, wsum, w), uint kdim, int wsum, __global const int* w, int out8)
BOTH(valueminusblur, fabs(AT(0, 0, 0) - blur(in, in16, dx, dy, dz, kdim, wsum, w)), uint kdim, int wsum, __global const int* w, int out8)

// Neighbourhood filters: n is 1, 3 or 5 for 3x3x3, 5x5x5 and 7x7x7 (radius (n + 1) / 2).
BOTH(minimum, neighbourhood(in, in16, dx, dy, dz, (n + 1) / 2, MINIMUM), uint n, int out8)
BOTH(maximum, neighbourhood(in, in16, dx, dy, dz, (n + 1) / 2, MAXIMUM), uint n, int out8)
BOTH(mean, neighbourhood(in, in16, dx, dy, dz, (n + 1) / 2, MEAN), uint n, int out8)
BOTH(stddev, neighbourhood(in, in16, dx, dy, dz, (n + 1) / 2, STDDEV), uint n, int out8)
BOTH(laplace, neighbourhood(in, in16, dx, dy, dz, (n + 1) / 2, LAPLACE), uint n, int out8)
BOTH(gradient, neighbourhood(in, in16, dx, dy, dz, (n + 1) / 2, GRADIENT), uint n, int out8)

// One kernel per neighbourhood size.
BOTH(median_3x3x3, median(in, in16, dx, dy, dz, 1), int out8)
BOTH(median_5x5x5, median(in, in16, dx, dy, dz, 2), int out8)
BOTH(median_7x7x7, median(in, in16, dx, dy, dz, 3), int out8)
BOTH(entropy_3x3x3, entropy(in, in16, dx, dy, dz, 1), int out8)
BOTH(entropy_5x5x5, entropy(in, in16, dx, dy, dz, 2), int out8)
BOTH(entropy_7x7x7, entropy(in, in16, dx, dy, dz, 3), int out8)
