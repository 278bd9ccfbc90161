// Intensity projections of a volume (a 3D image) into width x height RGBA floats, one work item
// per pixel, x fastest, the first row at the bottom (v = -1).
// Positions are in the volume's box space (-0.5..0.5 on each axis, texture coordinate =
// position + 0.5); direction, up and right are unit vectors and view_size holds the half extents
// along right, up and direction. u and v run from -1 to 1 over the pixel centres.
// PLANAR: from the point u * right + v * up (times the half extents) away from origin, the ray runs
//   along direction from -view_size.z to view_size.z.
// SPHERICAL: the ray runs from origin out to the ellipsoid of the half extents, at azimuth
//   u * pi (from direction towards right) and elevation v * pi / 2 (towards up).
// CYLINDRICAL: the axis runs along direction through origin; from its point v * view_size.z the
//   ray runs out to the ellipse of the right and up half extents, at angle u * pi (from right
//   towards up).
// Samples outside the volume are left out, and so are channels outside min_value..max_value. With
// transfer functions, the colours of a sample's kept channels (row c of tf for channel c) are added.
// MAX, MIN and AVERAGE combine the kept samples, SUMMATION adds them times the step length; a pixel
// with no kept sample is 0.

#define SAMPLES 256

enum { PLANAR, SPHERICAL, CYLINDRICAL };
enum { MAX, SUMMATION, AVERAGE, MIN };

float4 project(read_only image3d_t volume, sampler_t sampler, float4 origin, float4 direction,
               float4 up, float4 right, float4 view_size, float min_value, float max_value,
               read_only image1d_array_t tf, sampler_t tf_sampler, float width, float height,
               int shape, int type, int use_tf)
{
    int id = get_global_id(0);
    float u = 2.0f * ((id % (int)width) + 0.5f) / width - 1.0f;
    float v = 2.0f * ((id / (int)width) + 0.5f) / height - 1.0f;

    // Sample k is at start + (k + 0.5) / SAMPLES * ray.
    float4 start = origin, ray;
    if (shape == PLANAR)
    {
        start = origin + u * view_size.x * right + v * view_size.y * up - view_size.z * direction;
        ray = 2.0f * view_size.z * direction;
    }
    else if (shape == SPHERICAL)
    {
        float a = u * M_PI_F, e = v * M_PI_2_F;
        ray = cos(e) * (cos(a) * view_size.z * direction + sin(a) * view_size.x * right) + sin(e) * view_size.y * up;
    }
    else
    {
        float a = u * M_PI_F;
        start = origin + v * view_size.z * direction;
        ray = cos(a) * view_size.x * right + sin(a) * view_size.y * up;
    }

    float4 result = (type == MIN) ? (float4)(INFINITY) : (float4)(0.0f);
    float4 count = (float4)(0.0f);
    for (int k = 0; k < SAMPLES; k++)
    {
        float4 p = start + ((k + 0.5f) / SAMPLES) * ray + 0.5f;
        if (any(p.xyz < 0.0f) || any(p.xyz > 1.0f))
        {
            continue;
        }
        float4 s = read_imagef(volume, sampler, p);
        int4 keep = s >= min_value && s <= max_value;
        if (use_tf)
        {
            float channels[4] = { s.x, s.y, s.z, s.w };
            int kept[4] = { keep.x, keep.y, keep.z, keep.w };
            int any_kept = 0;
            s = (float4)(0.0f);
            for (int c = 0; c < (int)get_image_array_size(tf); c++)
            {
                if (kept[c])
                {
                    s += read_imagef(tf, tf_sampler, (float2)(channels[c], c));
                    any_kept = -1;
                }
            }
            keep = (int4)(any_kept);
        }
        float4 combined = (type == MAX) ? fmax(result, s) : (type == MIN) ? fmin(result, s) : result + s;
        result = select(result, combined, keep);
        count += convert_float4(-keep);
    }
    if (type == AVERAGE)
    {
        result /= count;
    }
    if (type == SUMMATION)
    {
        result *= length(ray) / SAMPLES;
    }
    return select(result, (float4)(0.0f), count == 0.0f);
}

#define PROJECTION(NAME, SHAPE, TYPE, TF)                                                           \
__kernel void NAME(read_only image3d_t volume, sampler_t sampler, float4 origin, float4 direction,  \
                   float4 up, float4 right, float4 view_size, float min_value, float max_value,     \
                   read_only image1d_array_t tf, sampler_t tf_sampler, float width, float height,  \
                   __global float4 *projection)                                                    \
{                                                                                                   \
    projection[get_global_id(0)] = project(volume, sampler, origin, direction, up, right,          \
        view_size, min_value, max_value, tf, tf_sampler, width, height, SHAPE, TYPE, TF);          \
}

#define TYPES(SHAPE_NAME, SHAPE, TF_NAME, TF)                                                       \
    PROJECTION(projection_##SHAPE_NAME##_max##TF_NAME, SHAPE, MAX, TF)                              \
    PROJECTION(projection_##SHAPE_NAME##_summation##TF_NAME, SHAPE, SUMMATION, TF)                  \
    PROJECTION(projection_##SHAPE_NAME##_average##TF_NAME, SHAPE, AVERAGE, TF)                      \
    PROJECTION(projection_##SHAPE_NAME##_min##TF_NAME, SHAPE, MIN, TF)

#define SHAPES(TF_NAME, TF)                                                                         \
    TYPES(planar, PLANAR, TF_NAME, TF)                                                              \
    TYPES(spherical, SPHERICAL, TF_NAME, TF)                                                        \
    TYPES(cylindrical, CYLINDRICAL, TF_NAME, TF)

// projection_planar_max ... projection_cylindrical_min, and the same with _tf
SHAPES(, 0)
SHAPES(_tf, 1)
