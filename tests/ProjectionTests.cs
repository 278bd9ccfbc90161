/*
 * Tests ContextCompute.ComputeIntensityProjection on volumes built in memory, then the Projections
 * tool in an ExampleScene. Project starts a job, and Finish polls GetProjection, calling Update
 * between tries, until the 256×256 RGBA result is ready. The data for pixel (x, y) starts at float
 * (y × 256 + x) × 4. Expected values are recomputed from each volume's generator, so every test
 * pairs a known voxel pattern with the pixels it must reach.
 */
using System;
using System.Linq;

using UnityEngine;
using Xunit;

using Diva.Compute;
using Diva.Example;
using Diva.Interface;
using Diva.Volume;
using Diva.Widgets;

namespace Diva.Tests
{
    [Collection("Compute")]
    public class ProjectionTests
    {
        /// <summary>
        /// 256 × 256 pixels of four floats each, 262144 floats in all.
        /// </summary>
        const int SIZE = 256 * 256 * 4;
        readonly ContextCompute _context;

        public ProjectionTests(ComputeFixture fixture)
        {
            _context = fixture._context_compute;
        }

        /// <summary>
        /// A volume whose sample (x, y, z, channel) is value(x, y, z, channel).
        /// </summary>
        static VolumeData Volume(uint width, uint height, uint depth, uint channels, ushort bits, Func<int, int, int, int, int> value)
        {
            VolumeData v = new VolumeData { _width = width, _height = height, _depth = depth, _number_of_channels = channels, _bits_per_sample = bits };
            v._image_data = VolumeFiles.Voxels((int)width, (int)height, (int)depth, (int)channels, bits, value);
            // The job writes into this buffer, so it is sized like the result and allocated before
            // any projection is requested.
            v._interactive_projection = new float[SIZE];
            return v;
        }

        /// <summary>
        /// Seen from the centre along +x, right -z, up +y (a controller turned to +x).
        /// </summary>
        static ProjectionParameters Along(ProjectionShape shape, ProjectionType type)
        {
            return new ProjectionParameters { shape = shape, type = type, direction_x = 1, up_y = 1, right_z = -1 };
        }

        float[] Project(VolumeData v, ProjectionParameters p)
        {
            Assert.Equal(VolumeStatus.SUCCESS, _context.ComputeIntensityProjection(v, p));
            return Finish(v);
        }

        float[] Finish(VolumeData v)
        {
            float[] projection = new float[SIZE];
            // Keeps polling while the result is UNAVAILABLE, for up to 10000 tries of 1 ms each;
            // the final read is asserted so that a timeout fails with the status seen.
            for (int i = 0; i < 10000 && _context.GetProjection(v, ref projection) == VolumeStatus.UNAVAILABLE; i++)
            {
                System.Threading.Thread.Sleep(1);
                _context.Update();
            }
            Assert.Equal(VolumeStatus.SUCCESS, _context.GetProjection(v, ref projection));
            return projection;
        }

        [Fact]
        public void PlanarMaxShowsABrightVoxelAtThePixelItsRayReaches()
        {
            VolumeData v = Volume(256, 256, 2, 1, 8, (x, y, z, c) => x == 37 && y == 201 && z == 1 ? 255 : 0);
            // Looking along +z with right +x and up +y, pixel (x, y) sees voxel column (x, y), so
            // the voxel at (37, 201) lands in that pixel.
            float[] projection = Project(v, new ProjectionParameters { direction_z = 1, up_y = 1, right_x = 1 });

            Assert.Equal(1.0f, projection[(201 * 256 + 37) * 4], 3);
            // The red values of all pixels add up to 1, so no other pixel picked up the voxel.
            Assert.Equal(1.0f, projection.Where((value, i) => i % 4 == 0).Sum(), 3);
        }

        /// <summary>
        /// A ramp along x (sample x / 255, 256 wide) in the window 0.25..0.75: along a ray whose x
        /// runs from x0 by dx over length, the test samples at (k + 0.5) / 256 as the kernel does;
        /// a pixel with no sample in the window is 0 (the first cylindrical one).
        /// </summary>
        [Fact]
        public void ShapesAndTypesAgreeWithSumsOverTheRay()
        {
            VolumeData v = Volume(256, 2, 2, 1, 8, (x, y, z, c) => x);
            // Pixel (x, y), then x0, dx and the ray's length, from the shapes' geometry (kernel comment)
            float e = 0.5f * MathF.Cos(MathF.PI / 512);
            // The cylindrical rays have dx = 0, so all their samples are equal. At y = 40 that
            // value is 40/255 ≈ 0.157, outside the window, so the pixel must be 0. At y = 170 it
            // is 170/255 ≈ 0.667, so max, min and average are 0.667 and the summation is 0.667 ×
            // 0.5 ≈ 0.333.
            var rays = new (ProjectionShape shape, int x, int y, float x0, float dx, float length)[] {
                (ProjectionShape.PLANAR, 10, 200, -0.5f, 1.0f, 1.0f),
                (ProjectionShape.SPHERICAL, 128, 128, 0.0f, e * MathF.Cos(MathF.PI / 256), 0.5f),
                (ProjectionShape.SPHERICAL, 0, 128, 0.0f, e * MathF.Cos(MathF.PI * 255 / 256), 0.5f),
                (ProjectionShape.CYLINDRICAL, 5, 40, (40.5f / 128 - 1) * 0.5f, 0.0f, 0.5f),
                (ProjectionShape.CYLINDRICAL, 5, 170, (170.5f / 128 - 1) * 0.5f, 0.0f, 0.5f)
            };
            foreach (ProjectionType type in Enum.GetValues(typeof(ProjectionType)))
            {
                foreach (ProjectionShape shape in Enum.GetValues(typeof(ProjectionShape)))
                {
                    ProjectionParameters p = Along(shape, type);
                    p.min = 0.25f;
                    p.max = 0.75f;
                    float[] projection = Project(v, p);
                    foreach (var ray in rays.Where(r => r.shape == shape))
                    {
                        // Sample k sits at fraction (k + 0.5) / 256 along the ray and is mapped
                        // back to a ramp value. For the planar ray (x0 = -0.5, dx = 1) that value
                        // is k / 255, and the window keeps k = 64..191, 128 samples. This gives
                        // max 191/255, min 64/255, average 0.5 and summation 64 / 256 = 0.25.
                        // DefaultIfEmpty turns an empty window into a single 0.
                        float[] kept = Enumerable.Range(0, 256).Select(k => Math.Clamp((256 * (ray.x0 + (k + 0.5f) / 256 * ray.dx + 0.5f) - 0.5f) / 255, 0.0f, 1.0f))
                            .Where(s => s >= 0.25f && s <= 0.75f).DefaultIfEmpty().ToArray();
                        // Any type other than MAX, MIN and AVERAGE is checked as a summation: the
                        // sum of the kept samples times the ray length, divided by the 256
                        // samples.
                        float expected = type == ProjectionType.MAX ? kept.Max() : type == ProjectionType.MIN ? kept.Min()
                            : type == ProjectionType.AVERAGE ? kept.Average() : kept.Sum() * ray.length / 256;
                        // The message names the shape and type that failed.
                        Assert.True(Math.Abs(expected - projection[(ray.y * 256 + ray.x) * 4]) < 2e-3, shape + " " + type);
                    }
                }
            }
        }

        /// <summary>
        /// Channel 0 a ramp along x, channel 1 at 128 (2 channels: padded to RGBA), in the window
        /// 0.1..0.9; tf row 0 puts the value in red (alpha 0.5), row 1 in blue (alpha 0.25), read
        /// with a linear filter, so v gives (256 v - 0.5) / 255.
        /// </summary>
        [Fact]
        public void TransferFunctionsColourTheKeptChannels()
        {
            VolumeData v = Volume(256, 2, 2, 2, 8, (x, y, z, c) => c == 0 ? x : 128);
            ProjectionParameters p = Along(ProjectionShape.PLANAR, ProjectionType.MAX);
            p.min = 0.1f;
            p.max = 0.9f;
            p.use_transfer_functions = true;
            // Two rows of 256 RGBA entries: row 0 starts at index 0 and row 1 at index 1024.
            p._tf_array = new float[2 * 1024];
            for (int i = 0; i < 256; i++)
            {
                p._tf_array[i * 4] = i / 255.0f;
                p._tf_array[i * 4 + 3] = 0.5f;
                p._tf_array[1024 + i * 4 + 2] = i / 255.0f;
                p._tf_array[1024 + i * 4 + 3] = 0.25f;
            }
            float[] projection = Project(v, p);

            Func<float, float> tf = s => (256 * s - 0.5f) / 255;
            // Along +x a ray meets every x, and the largest kept ramp value is 229/255 ≈ 0.898
            // (230/255 ≈ 0.902 is over 0.9), so red is tf(229/255) ≈ 0.8996. Blue comes from
            // channel 1's constant 128, green stays 0, and alpha is expected to be 0.5 + 0.25.
            float[] expected = { tf(229 / 255.0f), 0.0f, tf(128 / 255.0f), 0.75f };
            for (int c = 0; c < 4; c++)
            {
                Assert.Equal(expected[c], projection[(100 * 256 + 30) * 4 + c], 3);
            }
        }

        /// <summary>
        /// Channel c holds (c + 1) * 40 (8-bit) or (c + 1) * 10000 (16-bit) everywhere; channels
        /// the format lacks read as 0, alpha as 1.
        /// </summary>
        [Theory]
        [InlineData(1, 8)]
        [InlineData(2, 8)]
        [InlineData(3, 8)]
        [InlineData(4, 8)]
        [InlineData(1, 16)]
        [InlineData(2, 16)]
        public void ChannelsAndBitsReachTheirComponents(uint channels, ushort bits)
        {
            // These steps keep the largest value in range: 4 × 40 = 160 in 8 bits, and 2 × 10000 =
            // 20000 in 16 bits.
            int step = bits == 8 ? 40 : 10000;
            VolumeData v = Volume(4, 4, 4, channels, bits, (x, y, z, c) => (c + 1) * step);
            float[] projection = Project(v, Along(ProjectionShape.PLANAR, ProjectionType.AVERAGE));

            for (int c = 0; c < 4; c++)
            {
                // The volume is constant, so the average equals each sample: with 3 channels at 8
                // bits that is 40/255, 80/255, 120/255 and an alpha of 1, while with 4 channels
                // alpha is channel 3's 160/255.
                float expected = c < channels ? (c + 1) * step / (bits == 8 ? 255.0f : 65535.0f) : c == 3 ? 1.0f : 0.0f;
                Assert.Equal(expected, projection[(128 * 256 + 128) * 4 + c], 3);
            }
        }

        /// <summary>
        /// Invalid parameters, then a job not yet done; the read into _interactive_projection ends
        /// after the call returns, so a compacting collection meanwhile must not move the array.
        /// </summary>
        [Fact]
        public void InvalidParametersAndUnfinishedJobsGiveNoProjection()
        {
            for (int i = 0; i < 4; i++)
            {
                // Each 4 MiB array is far above the 85000-byte large object heap threshold, as is
                // the 1 MiB projection array allocated after them.
                GC.KeepAlive(new byte[4 << 20]);
            }
            VolumeData v = Volume(4, 4, 4, 1, 8, (x, y, z, c) => 200);
            // min above max, shapes 3 and -1, and type 4 are each refused with INVALID_PARAMETER.
            foreach (ProjectionParameters p in new[] { new ProjectionParameters { min = 0.6f, max = 0.5f },
                new ProjectionParameters { shape = (ProjectionShape)3 }, new ProjectionParameters { shape = (ProjectionShape)(-1) },
                new ProjectionParameters { type = (ProjectionType)4 } })
            {
                Assert.Equal(VolumeStatus.INVALID_PARAMETER, _context.ComputeIntensityProjection(v, p));
            }
            Assert.Equal(VolumeStatus.SUCCESS, _context.ComputeIntensityProjection(v, Along(ProjectionShape.PLANAR, ProjectionType.MAX)));
            float[] projection = new float[SIZE];
            // Read at once, before any Update, the job still reports UNAVAILABLE.
            Assert.Equal(VolumeStatus.UNAVAILABLE, _context.GetProjection(v, ref projection));

            // The next collection compacts the large object heap once, while the job still has to
            // write into _interactive_projection.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            // Finish completes the job, and the constant 200 gives 200/255 at the centre pixel.
            Assert.Equal(200 / 255.0f, Finish(v)[(128 * 256 + 128) * 4], 3);
        }

        /// <summary>
        /// Joins the names of the controller's active children with commas, giving "" when none is
        /// active.
        /// </summary>
        static string Avatar(ExampleScene scene)
        {
            Transform controller = scene._master_controller.transform;
            return string.Join(",", Enumerable.Range(0, controller.childCount).Select(controller.GetChild)
                .Where(t => t.gameObject.activeSelf).Select(t => t.gameObject.name));
        }

        /// <summary>
        /// A 16-cube of 10 with the slice z = 3 at 200; the controller at its centre looks along +z,
        /// so the planar summation is the mean along z: (15 * 10 + 200) / 16 / 255.
        /// </summary>
        [Fact]
        public void ProjectionsToolShowsTheControllersProjectionOnTheOverlay()
        {
            ExampleScene scene = VolumeFiles.LoadStack(16, 16, 16, (x, y, z) => z == 3 ? 200 : 10);
            RenderResourceHandle handle = scene._startup._render_resource_handle;
            var context_scene = scene._startup._context_scene;
            GameObject overlay = context_scene._render_volumes[handle._system_id]._view_instance._projections_instance._projection_overlay_widget_go;
            // The projection appears in the overlay's main texture, which is polled below.
            Texture2D texture = (Texture2D)overlay.GetComponent<ProjectionOverlayInstance>()._projection.material.GetTexture(Constants.SHADER_ID_MAIN_TEX);

            context_scene.SetActiveWidget(handle, WidgetType.Projections);
            Assert.True(overlay.activeSelf);
            Assert.Equal("Plane", Avatar(scene));
            scene.MoveController(new Vector3(8.0f, 8.0f, 8.0f));
            // North, East and West switch the shape, each with its own avatar; South then selects
            // SUMMATION.
            scene.Click(new Vector2(0.0f, 1.0f));
            Assert.Equal((ProjectionShape.SPHERICAL, "Sphere"), (context_scene.GetProjectionShape(handle), Avatar(scene)));
            scene.Click(new Vector2(1.0f, 0.0f));
            Assert.Equal((ProjectionShape.CYLINDRICAL, "Cylinder"), (context_scene.GetProjectionShape(handle), Avatar(scene)));
            scene.Click(new Vector2(-1.0f, 0.0f));
            Assert.Equal((ProjectionShape.PLANAR, "Plane"), (context_scene.GetProjectionShape(handle), Avatar(scene)));
            scene.Click(new Vector2(0.0f, -1.0f));
            Assert.Equal(ProjectionType.SUMMATION, context_scene.GetProjectionType(handle));

            // (15 × 10 + 200) / 16 / 255 ≈ 0.0858.
            float expected = (15 * 10 + 200) / 16.0f / 255.0f;
            // Frames run until the centre pixel's red matches the expected value or 2000 tries
            // pass, since the texture is not filled within a single frame.
            for (int i = 0; i < 2000 && Math.Abs(texture.GetPixel(128, 128).r - expected) > 1e-3f; i++)
            {
                Engine.Frame(0.02f);
                System.Threading.Thread.Sleep(5);
            }
            Assert.Equal(expected, texture.GetPixel(128, 128).r, 3);
            scene.Click(new Vector2(1.0f, 0.0f));
            // East was clicked just before, yet ResetProjections still returns to PLANAR, MAX and
            // the Plane avatar.
            context_scene.ResetProjections(handle);
            Assert.Equal((ProjectionShape.PLANAR, ProjectionType.MAX, "Plane"), (context_scene.GetProjectionShape(handle), context_scene.GetProjectionType(handle), Avatar(scene)));

            context_scene.SetActiveWidget(handle, WidgetType.Ruler);
            // Switching to another tool hides the overlay and every avatar.
            Assert.False(overlay.activeSelf);
            Assert.Equal("", Avatar(scene));
            scene.Destroy();
        }
    }
}
