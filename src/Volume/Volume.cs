namespace Diva.Volume
{
    /// <summary>
    /// One opened volume: its data and format in VolumeData, and the loading progress that the
    /// loading job writes while a frame is read.
    /// </summary>
    public class Volume
    {
        // Format, voxels, histograms, features and compute buffers of the volume.
        public VolumeData _volume_data;

        // One value, 0 to 1, written by the loading job and read by the host; an array so the job
        // can hold the same storage.
        public float[] _progress_pointer;

        public Volume()
        {
            _volume_data = new VolumeData();
            _progress_pointer = new float[1];
        }
    }
}
