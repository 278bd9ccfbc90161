/*
 * Exercises ContextCompute loading of TIFF stacks and DICOM series that VolumeFiles writes to
 * temporary folders. Direct tests read metadata, then request a frame, then call Pump so Update
 * runs until the matching load event fires. Scene tests instead build an ExampleScene over a
 * folder and let it load. Expected buffers are rebuilt with VolumeFiles.Voxels from the same
 * generator used to write the files. Handlers are removed after use because the ContextCompute is
 * shared across the "Compute" collection.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

using Diva.Compute;
using Diva.Events;
using Diva.Example;
using Diva.Volume;

namespace Diva.Tests
{
    using Volume = Diva.Volume.Volume;

    /// <summary>
    /// xUnit runs the classes of one collection one after another and hands each the same
    /// ComputeFixture, so the ContextCompute is shared.
    /// </summary>
    [Collection("Compute")]
    public class LoadingTests
    {
        private readonly ContextCompute _context_compute;

        public LoadingTests(ComputeFixture fixture)
        {
            _context_compute = fixture._context_compute;
        }

        /// <summary>
        /// For every size used here the result stays within one byte: for the 9×6×5 stack with 4
        /// channels and 3 frames the largest value is 8 + 15 + 28 + 150 + 40 = 241.
        /// </summary>
        private static int Sample(int x, int y, int z, int c, int f)
        {
            return x + 3 * y + 7 * z + 50 * c + 20 * f;
        }

        // Channels interleaved, x fastest, then y, then z
        private void Pump(Func<bool> done)
        {
            // Checks done before each Update and gives up after 2000 tries with 2 ms sleeps, so a
            // load event that never fires fails the following asserts instead of hanging.
            for (int i = 0; i < 2000 && !done(); i++)
            {
                _context_compute.Update();
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Tears down the camera object, the master controller and the startup object the scene
        /// created.
        /// </summary>
        private static void Destroy(ExampleScene scene)
        {
            UnityEngine.Object.Destroy(scene._camera.gameObject);
            UnityEngine.Object.Destroy(scene._master_controller);
            UnityEngine.Object.Destroy(scene._startup.gameObject);
        }

        [Theory]
        [InlineData(1, 8, 1)]
        [InlineData(1, 16, 1)]
        [InlineData(2, 8, 1)]
        [InlineData(3, 8, 2)]
        [InlineData(4, 8, 1)]
        [InlineData(1, 16, 2)]
        [InlineData(2, 16, 3)]
        public void OpensStack(int channels, int bits, int frames)
        {
            // For 16 bits the 8-bit pattern is multiplied by 257, which maps 0..255 exactly onto
            // 0..65535 (255 × 257 = 65535).
            Func<int, int, int, int, int, int> value = (x, y, z, c, f) => Sample(x, y, z, c, f) * (bits == 16 ? 257 : 1);
            string path = VolumeFiles.WriteStack(Path.Combine(VolumeFiles.TempFolder(), "stack.tif"), 9, 6, 5, channels, bits, frames, value);
            Volume volume = new Volume();
            Volume loaded = null;
            // The handler is subscribed before LoadFrame so the event cannot fire unseen, and it
            // is removed right after Pump.
            LoadVolumeEventHandler handler = v => loaded = v;
            _context_compute.OnLoadVolume += handler;

            Assert.Equal(VolumeStatus.SUCCESS, _context_compute.LoadMetaDataFromStack(volume._volume_data, path));
            Assert.Equal(VolumeStatus.SUCCESS, _context_compute.LoadFrame(volume, 0, false));
            Pump(() => loaded != null);
            _context_compute.OnLoadVolume -= handler;

            Assert.Same(volume, loaded);
            Assert.Equal((uint)frames, volume._volume_data._number_of_frames);
            // Only frame 0 was requested, so the image data must hold frame 0 of every channel.
            Assert.Equal(VolumeFiles.Voxels(9, 6, 5, channels, bits, (x, y, z, c) => value(x, y, z, c, 0)), volume._volume_data._image_data);
            _context_compute.DestroyVolume(volume);
        }

        [Fact]
        public void OpensSequenceFromStart()
        {
            string folder = VolumeFiles.TempFolder();
            for (int z = 0; z < 4; z++)
            {
                // Each file is a one-slice stack; the lambda ignores its own z and uses the loop's
                // z, so slice n holds plane n.
                VolumeFiles.WriteStack(Path.Combine(folder, "slice" + z + ".tif"), 7, 5, 1, 1, 8, 1, (x, y, _, c, f) => Sample(x, y, z, c, f));
            }
            ExampleScene scene = ExampleScene.Build(folder);

            Assert.True(scene.RunUntilLoaded());
            // The four files are joined in name order along z into one 7×5×4 volume.
            Assert.Equal(VolumeFiles.Voxels(7, 5, 4, 1, 8, (x, y, z, c) => Sample(x, y, z, c, 0)), scene._startup._volume._volume_data._image_data);
            // Of the slices' files, only the one the volume keeps is still open
            Assert.Single(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget?.StartsWith(folder) == true);
            Destroy(scene);
        }

        [Theory]
        [InlineData(1, 1, 2f, ImageOrientation.None)]
        [InlineData(4, 1, -2f, ImageOrientation.NegativeZ)]
        [InlineData(3, 2, 2f, ImageOrientation.PositiveZ)]
        public void OpensDicomSeriesFromStart(int depth, int acquisitions, float step, ImageOrientation orientation)
        {
            // Increasing positions are stored from the last slice on
            Func<int, int, int, int, int, int> value = (x, y, z, c, a) => Sample(x, y, orientation == ImageOrientation.PositiveZ ? depth - 1 - z : z, 0, a) * 257;
            // As in OpensStack, each value is Sample × 257; step sets the z spacing between
            // slices, and acquisitions sets the frame count.
            string folder = VolumeFiles.WriteDicomSeries(VolumeFiles.TempFolder(), 6, 4, depth, (x, y, z, a) => Sample(x, y, z, 0, a) * 257, "FFS", step: new float[] { 0f, 0f, step }, acquisitions: acquisitions);
            ExampleScene scene = ExampleScene.Build(folder);

            Assert.True(scene.RunUntilLoaded());
            VolumeData data = scene._startup._volume._volume_data;
            // The z voxel size is the step's magnitude, 2 even for a step of -2, and 1 for a
            // single slice; the orientation follows the step's sign, and is None for one slice.
            Assert.Equal(new object[] { (uint)depth, (uint)acquisitions, 0.5f, depth > 1 ? 2f : 1f, orientation, PatientPosition.FeetFirstSupine },
                         new object[] { data._depth, data._number_of_frames, data._voxel_size_x, data._voxel_size_z, data._image_orientation, data._patient_position });
            // For PositiveZ, value reverses z: with a depth of 3, stored plane 0 holds Sample(x,
            // y, 2, 0, 0).
            Assert.Equal(VolumeFiles.Voxels(6, 4, depth, 1, 16, (x, y, z, c) => value(x, y, z, c, 0)), data._image_data);
            Destroy(scene);
        }

        [Fact]
        public void PlaysFramesThenDestroys()
        {
            string path = VolumeFiles.WriteStack(Path.Combine(VolumeFiles.TempFolder(), "film.tif"), 5, 4, 3, 1, 8, 3, Sample);
            Volume volume = new Volume();
            uint played = 0;
            // Records the index of the last frame reported loaded; Pump waits until it equals 2.
            LoadFrameEventHandler handler = (v, frame) => played = frame;
            _context_compute.OnLoadFrame += handler;
            _context_compute.LoadMetaDataFromStack(volume._volume_data, path);

            Assert.Equal(VolumeStatus.SUCCESS, _context_compute.LoadFrame(volume, 2, true));
            Pump(() => played == 2);
            _context_compute.OnLoadFrame -= handler;
            Assert.Equal(VolumeFiles.Voxels(5, 4, 3, 1, 8, (x, y, z, c) => Sample(x, y, z, c, 2)), volume._volume_data._image_data);
            // The stack has frames 0..2, so index 3 is refused.
            Assert.Equal(VolumeStatus.INVALID_FRAME, _context_compute.LoadFrame(volume, 3, true));

            byte[] data;
            _context_compute.DestroyVolume(volume);
            Assert.False(_context_compute.IsLoaded(volume._volume_data));
            Assert.Equal(VolumeStatus.NOT_LOADED, _context_compute.GetVolumeData(volume._volume_data, out data));
        }

        [Fact]
        public void RefusesMissingAnd32BitStacks()
        {
            string folder = VolumeFiles.TempFolder();
            Assert.Equal(VolumeStatus.FILE_DOES_NOT_EXIST, _context_compute.LoadMetaDataFromStack(new VolumeData(), Path.Combine(folder, "none.tif")));
            // Besides returning the status, the failure leaves a message naming the missing file
            // in Globals._modal_window_message.
            Assert.Contains("none.tif", Globals._modal_window_message);
            string path = VolumeFiles.WriteStack(Path.Combine(folder, "float.tif"), 4, 4, 2, 1, 32, 1, Sample);
            // A 32-bit stack is refused as soon as its metadata is read.
            Assert.Equal(VolumeStatus.UNSUPPORTED_FORMAT, _context_compute.LoadMetaDataFromStack(new VolumeData(), path));
        }
    }
}
