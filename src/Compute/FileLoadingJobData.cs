using System.Threading;

using Dicom;
using Diva.Volume;

namespace Diva.Compute
{
    /// <summary>
    /// What a TIFF loading job needs: the open file (or the files of a sequence), the frame's
    /// layout, the destination array and the progress value. The job sets _reset_event when done.
    /// </summary>
    public class TIFFFileLoadingJobData
    {
        public ManualResetEvent _reset_event;
        public LibTiff.TIFFFile _file;
        // Files of a sequence; null for a stack.
        public string[] _filenames;
        public int _scanline_size;
        public uint _height, _depth;
        public uint _start_frame;
        public byte[] _bricks;
        public float[] _percentage;
    }

    /// <summary>
    /// What a DICOM loading job needs: the files of the series in slice order, the frame's size
    /// and orientation, the destination array, the padding value and the progress value.
    /// </summary>
    public class DICOMFileLoadingJobData
    {
        public ManualResetEvent _reset_event;
        public DicomFile _file;
        public string[] _filenames;
        public uint _width, _height, _depth;
        public ImageOrientation _image_orientation;
        public uint _frame;
        public byte[] _bricks;
        public int _pixel_padding_value;
        public float[] _percentage;
    }
}
