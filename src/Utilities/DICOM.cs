using System;

using UnityEngine;

using Dicom;
using Diva.Volume;

namespace Diva.Utilities
{
    /// <summary>
    /// Reads the metadata and the pixels of a DICOM series (one file per slice) and derives the
    /// slice direction and patient position.
    /// </summary>
    public static class DICOM
    {
        /// <summary>
        /// What ReadDICOMMetadata finds in one file, plus the series figures that
        /// LoadMetaDataFromDICOM adds (images, frames, slice distance).
        /// </summary>
        public struct DICOMMetadata
        {
            public uint _width, _height;
            public ushort _number_of_images;
            public uint _number_of_frames;
            public ushort _bits_per_sample;
            public ushort _samples_per_pixel;
            public uint _number_of_channels;
            // In-plane pixel spacing and distance between slices, in mm.
            public float _pixel_spacing;
            public float _slice_location_delta;
            public Vector3 _image_position_patient;
            // The Patient Position code string, e.g. "HFS".
            public string _patient_position;
            public int _pixel_padding_value;
        }

        /// <summary>
        /// Fills meta_data from one file's data set; returns 0, or -1 when a required element is
        /// missing or the pixels are not supported.
        /// </summary>
        public static int ReadDICOMMetadata(DicomDataset dataset, ref DICOMMetadata meta_data)
        {
            if (!dataset.Contains(DicomTag.Rows) || !dataset.Contains(DicomTag.Columns) || !dataset.Contains(DicomTag.PixelData))
            {
                return -1;
            }
            meta_data._width = dataset.Get<uint>(DicomTag.Columns, 0);
            meta_data._height = dataset.Get<uint>(DicomTag.Rows, 0);
            meta_data._bits_per_sample = dataset.Get<ushort>(DicomTag.BitsAllocated, 16);
            meta_data._samples_per_pixel = dataset.Get<ushort>(DicomTag.SamplesPerPixel, 1);
            meta_data._number_of_channels = meta_data._samples_per_pixel;
            meta_data._pixel_spacing = dataset.Get<float>(DicomTag.PixelSpacing, 0, 0.0f);
            meta_data._image_position_patient = new Vector3(dataset.Get<float>(DicomTag.ImagePositionPatient, 0, 0.0f),
                                                            dataset.Get<float>(DicomTag.ImagePositionPatient, 1, 0.0f),
                                                            dataset.Get<float>(DicomTag.ImagePositionPatient, 2, 0.0f));
            meta_data._patient_position = dataset.Get<string>(DicomTag.PatientPosition, "");
            // Without a padding value, one that no sample can hold, as for TIFF
            meta_data._pixel_padding_value = dataset.Get<int>(DicomTag.PixelPaddingValue, (int)Math.PowerOf2(meta_data._bits_per_sample));
            return 0;
        }

        /// <summary>
        /// The axis along which two consecutive slices are apart (the largest component of
        /// position_1 - position_0) and its direction; slice_delta receives that signed
        /// component. Positions that do not differ give None and leave slice_delta as it is.
        /// </summary>
        public static ImageOrientation GetImageOrientation(Vector3 position_0, Vector3 position_1, ref float slice_delta)
        {
            float dx = position_1.x - position_0.x;
            float dy = position_1.y - position_0.y;
            float dz = position_1.z - position_0.z;
            float ax = Mathf.Abs(dx), ay = Mathf.Abs(dy), az = Mathf.Abs(dz);

            if (ax == 0.0f && ay == 0.0f && az == 0.0f)
            {
                return ImageOrientation.None;
            }
            if (ax >= ay && ax >= az)
            {
                slice_delta = dx;
                return dx > 0.0f ? ImageOrientation.PositiveX : ImageOrientation.NegativeX;
            }
            if (ay >= az)
            {
                slice_delta = dy;
                return dy > 0.0f ? ImageOrientation.PositiveY : ImageOrientation.NegativeY;
            }
            slice_delta = dz;
            return dz > 0.0f ? ImageOrientation.PositiveZ : ImageOrientation.NegativeZ;
        }

        /// <summary>
        /// Maps a Patient Position code string to PatientPosition; an empty or unknown code gives
        /// None.
        /// </summary>
        public static PatientPosition GetPatientPosition(string patient_position)
        {
            switch ((patient_position ?? "").Trim().ToUpperInvariant())
            {
                case "HFP":
                    return PatientPosition.HeadFirstProne;
                case "HFS":
                    return PatientPosition.HeadFirstSupine;
                case "FFP":
                    return PatientPosition.FeetFirstProne;
                case "FFS":
                    return PatientPosition.FeetFirstSupine;
                // Head first, decubitus left.
                case "HFDL":
                    return PatientPosition.HandFirstLeft;
                default:
                    return PatientPosition.None;
            }
        }

        /// <summary>
        /// Rotation that turns the volume so that the patient is shown upright for this slice
        /// direction and patient position.
        /// </summary>
        public static Quaternion GetVolumeRotation(ImageOrientation image_orientation, PatientPosition patient_position)
        {
            // The patient axes of the headers move with the patient, so only the slice axis counts:
            // the head (slice 0 of an axial series, row 0 of the others) goes up, the anterior side
            // to the camera
            switch (image_orientation)
            {
                case ImageOrientation.PositiveX:
                case ImageOrientation.NegativeX:
                    return new Quaternion(0.7071068f, 0.0f, 0.7071068f, 0.0f);
                case ImageOrientation.PositiveY:
                case ImageOrientation.NegativeY:
                    return Quaternion.Euler(180.0f, 0.0f, 0.0f);
                case ImageOrientation.PositiveZ:
                case ImageOrientation.NegativeZ:
                    return Quaternion.Euler(90.0f, 0.0f, 0.0f);
                default:
                    return Quaternion.identity;
            }
        }

        /// <summary>
        /// Reads frame `frame` (depth files from filenames, in slice order) of a 16-bit, one
        /// channel series into bricks, and writes the share read so far into percentage[0].
        /// </summary>
        public static int Load16BitOneChannelSeries(string[] filenames, uint width, uint height, uint depth, uint frame, byte[] bricks, float[] percentage)
        {
            int slice_size = (int)(width * height * 2);
            for (int z = 0; z < depth; z++)
            {
                DicomFile slice = DicomFile.Open(filenames[frame * depth + z]);
                byte[] pixels = slice == null ? null : slice.Dataset.Get<byte[]>(DicomTag.PixelData, null);
                if (pixels == null || pixels.Length < slice_size)
                {
                    Debug.LogError("DICOM::Load16BitOneChannelSeries: Could not read the pixels of " + filenames[frame * depth + z]);
                    return -1;
                }
                Buffer.BlockCopy(pixels, 0, bricks, z * slice_size, slice_size);
                percentage[0] = (z + 1) / (float)depth;
            }
            return 0;
        }
    }
}
