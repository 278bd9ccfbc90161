// Small DICOM Part-10 reader (explicit and implicit VR little endian, uncompressed pixels) with the members
// this project calls: DicomFile.Open, DicomFile.Dataset, DicomDataset.Get<T>, DicomTag.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dicom
{
    /// <summary>A data element tag (group, element).</summary>
    public sealed class DicomTag : IEquatable<DicomTag>
    {
        public readonly ushort Group;
        public readonly ushort Element;

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public uint Key
        {
            get { return ((uint)Group << 16) | Element; }
        }

        public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010);
        public static readonly DicomTag SpecificCharacterSet = new DicomTag(0x0008, 0x0005);
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018);
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060);
        public static readonly DicomTag SliceThickness = new DicomTag(0x0018, 0x0050);
        public static readonly DicomTag SpacingBetweenSlices = new DicomTag(0x0018, 0x0088);
        public static readonly DicomTag PatientPosition = new DicomTag(0x0018, 0x5100);
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E);
        public static readonly DicomTag AcquisitionNumber = new DicomTag(0x0020, 0x0012);
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013);
        public static readonly DicomTag ImagePositionPatient = new DicomTag(0x0020, 0x0032);
        public static readonly DicomTag ImageOrientationPatient = new DicomTag(0x0020, 0x0037);
        public static readonly DicomTag SliceLocation = new DicomTag(0x0020, 0x1041);
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002);
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004);
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006);
        public static readonly DicomTag NumberOfFrames = new DicomTag(0x0028, 0x0008);
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010);
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011);
        public static readonly DicomTag PixelSpacing = new DicomTag(0x0028, 0x0030);
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100);
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101);
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102);
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103);
        public static readonly DicomTag PixelPaddingValue = new DicomTag(0x0028, 0x0120);
        public static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052);
        public static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053);
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010);

        public bool Equals(DicomTag other)
        {
            return other != null && other.Key == Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DicomTag);
        }

        public override int GetHashCode()
        {
            return (int)Key;
        }

        public override string ToString()
        {
            return string.Format("({0:X4},{1:X4})", Group, Element);
        }
    }

    /// <summary>One element: its tag, value representation and raw little-endian value bytes.</summary>
    public sealed class DicomElement
    {
        public DicomTag Tag;
        public string VR;
        public byte[] Bytes;
    }

    /// <summary>The top-level elements of a data set (sequences are skipped).</summary>
    public class DicomDataset
    {
        private readonly Dictionary<uint, DicomElement> _elements = new Dictionary<uint, DicomElement>();
        internal Encoding _encoding = Encoding.Latin1;

        internal void Add(DicomElement element)
        {
            _elements[element.Tag.Key] = element;
        }

        public bool Contains(DicomTag tag)
        {
            return tag != null && _elements.ContainsKey(tag.Key);
        }

        /// <summary>The element, or null.</summary>
        public DicomElement GetElement(DicomTag tag)
        {
            DicomElement element;
            return tag != null && _elements.TryGetValue(tag.Key, out element) ? element : null;
        }

        public int GetValueCount(DicomTag tag)
        {
            DicomElement element = GetElement(tag);
            return element == null ? 0 : Values(element).Length;
        }

        /// <summary>
        /// The value as T: string (the whole text; binary values joined by '\'), a number (the first
        /// value), an array of strings or numbers (all values), or byte[] (the raw bytes, e.g. PixelData).
        /// defaultValue when the element is missing, empty or does not convert.
        /// </summary>
        public T Get<T>(DicomTag tag, T defaultValue)
        {
            DicomElement element = GetElement(tag);
            if (element == null || element.Bytes.Length == 0)
            {
                return defaultValue;
            }
            Type type = typeof(T);
            if (type == typeof(byte[]))
            {
                return (T)(object)element.Bytes;
            }
            try
            {
                if (type == typeof(string))
                {
                    string text = IsText(element.VR)
                        ? Text(element)
                        : string.Join("\\", Array.ConvertAll(Values(element), v => (string)Convert(v, typeof(string))));
                    return (T)(object)text;
                }
                if (type.IsArray)
                {
                    object[] values = Values(element);
                    Type item_type = type.GetElementType();
                    Array result = Array.CreateInstance(item_type, values.Length);
                    for (int i = 0; i < values.Length; i++)
                    {
                        result.SetValue(Convert(values[i], item_type), i);
                    }
                    return (T)(object)result;
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
            return Get<T>(tag, 0, defaultValue);
        }

        /// <summary>Value number index (0-based) of a multi-valued element as T, else defaultValue.</summary>
        public T Get<T>(DicomTag tag, int index, T defaultValue)
        {
            DicomElement element = GetElement(tag);
            if (element == null)
            {
                return defaultValue;
            }
            object[] values = Values(element);
            if (index < 0 || index >= values.Length)
            {
                return defaultValue;
            }
            try
            {
                return (T)Convert(values[index], typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private static bool IsText(string vr)
        {
            return "AE AS CS DA DS DT IS LO LT PN SH ST TM UC UI UR UT".Contains(vr) && vr.Length == 2;
        }

        private static bool IsFreeText(string vr)
        {
            return vr == "LT" || vr == "ST" || vr == "UT";
        }

        // The text value without its padding (leading spaces too, except in free text).
        private string Text(DicomElement e)
        {
            string text = _encoding.GetString(e.Bytes).TrimEnd(' ', '\0');
            return IsFreeText(e.VR) ? text : text.TrimStart(' ');
        }

        private static object Convert(object value, Type type)
        {
            string text = value as string;
            if (text == null || type == typeof(string))
            {
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            text = text.Trim();
            try
            {
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // e.g. "12.0" (DS) asked for as an integer.
                return System.Convert.ChangeType(double.Parse(text, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            }
        }

        private object[] Values(DicomElement e)
        {
            byte[] b = e.Bytes;
            if (IsText(e.VR))
            {
                string[] parts = IsFreeText(e.VR) ? new string[] { Text(e) } : Text(e).Split('\\');
                return Array.ConvertAll(parts, p => (object)p.Trim(' ', '\0'));
            }
            int size;
            Func<int, object> read;
            switch (e.VR)
            {
                case "US": case "OW": size = 2; read = i => BitConverter.ToUInt16(b, i); break;
                case "SS": size = 2; read = i => BitConverter.ToInt16(b, i); break;
                case "UL": case "OL": size = 4; read = i => BitConverter.ToUInt32(b, i); break;
                case "SL": size = 4; read = i => BitConverter.ToInt32(b, i); break;
                case "AT": size = 4; read = i => ((uint)BitConverter.ToUInt16(b, i) << 16) | BitConverter.ToUInt16(b, i + 2); break;
                case "FL": case "OF": size = 4; read = i => BitConverter.ToSingle(b, i); break;
                case "FD": case "OD": size = 8; read = i => BitConverter.ToDouble(b, i); break;
                case "SV": size = 8; read = i => BitConverter.ToInt64(b, i); break;
                case "UV": case "OV": size = 8; read = i => BitConverter.ToUInt64(b, i); break;
                default: size = 1; read = i => b[i]; break;
            }
            object[] values = new object[b.Length / size];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = read(i * size);
            }
            return values;
        }
    }

    /// <summary>A DICOM Part-10 file: preamble, "DICM", group 0002 (explicit VR LE), then the data set.</summary>
    public class DicomFile
    {
        public string FilePath;
        public string TransferSyntaxUID;
        public DicomDataset FileMetaInfo;
        public DicomDataset Dataset;

        private const uint ItemTag = 0xFFFEE000, ItemDelimitationTag = 0xFFFEE00D, SequenceDelimitationTag = 0xFFFEE0DD;
        private const uint Undefined = 0xFFFFFFFF;

        // VRs of the tags a loader reads, for implicit VR data sets (others are UN).
        private static readonly Dictionary<uint, string> ImplicitVRs = new Dictionary<uint, string>
        {
            { 0x00080005, "CS" }, { 0x00080008, "CS" }, { 0x00080016, "UI" }, { 0x00080018, "UI" }, { 0x00080060, "CS" },
            { 0x00100010, "PN" }, { 0x00100020, "LO" }, { 0x00180050, "DS" }, { 0x00180088, "DS" }, { 0x00185100, "CS" },
            { 0x0020000D, "UI" }, { 0x0020000E, "UI" }, { 0x00200011, "IS" }, { 0x00200012, "IS" }, { 0x00200013, "IS" },
            { 0x00200032, "DS" }, { 0x00200037, "DS" }, { 0x00200052, "UI" }, { 0x00201041, "DS" }, { 0x00280002, "US" },
            { 0x00280004, "CS" }, { 0x00280006, "US" }, { 0x00280008, "IS" }, { 0x00280010, "US" }, { 0x00280011, "US" },
            { 0x00280030, "DS" }, { 0x00280100, "US" }, { 0x00280101, "US" }, { 0x00280102, "US" }, { 0x00280103, "US" },
            { 0x00280106, "US" }, { 0x00280107, "US" }, { 0x00280120, "US" }, { 0x00281050, "DS" }, { 0x00281051, "DS" },
            { 0x00281052, "DS" }, { 0x00281053, "DS" }, { 0x7FE00010, "OW" },
        };

        /// <summary>The parsed file, or null if it is missing, not DICOM Part 10, truncated or of an unsupported transfer syntax.</summary>
        public static DicomFile Open(string path)
        {
            try
            {
                if (path == null || !File.Exists(path))
                {
                    return null;
                }
                return Parse(File.ReadAllBytes(path), path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static DicomFile Parse(byte[] d, string path)
        {
            if (d.Length < 132 || d[128] != 'D' || d[129] != 'I' || d[130] != 'C' || d[131] != 'M')
            {
                return null;
            }
            DicomFile file = new DicomFile { FilePath = path, FileMetaInfo = new DicomDataset(), Dataset = new DicomDataset() };
            int pos = 132;
            ReadElements(d, ref pos, true, file.FileMetaInfo, true);
            string ts = file.FileMetaInfo.Get<string>(DicomTag.TransferSyntaxUID, null);
            ts = ts == null ? null : ts.TrimEnd('\0', ' ');
            bool explicit_vr;
            if (ts == "1.2.840.10008.1.2")
            {
                explicit_vr = false;
            }
            else if (ts == "1.2.840.10008.1.2.2" || ts == "1.2.840.10008.1.2.1.99")
            {
                return null; // big endian and deflated are not supported
            }
            else if (ts == null)
            {
                explicit_vr = pos + 6 <= d.Length && char.IsUpper((char)d[pos + 4]) && char.IsUpper((char)d[pos + 5]);
            }
            else
            {
                explicit_vr = true; // explicit VR LE, or an encapsulated syntax (its pixel data is skipped)
            }
            file.TransferSyntaxUID = ts ?? (explicit_vr ? "1.2.840.10008.1.2.1" : "1.2.840.10008.1.2");
            ReadElements(d, ref pos, explicit_vr, file.Dataset, false);

            string charset = file.Dataset.Get<string>(DicomTag.SpecificCharacterSet, "");
            if (charset.Contains("ISO_IR 192"))
            {
                file.Dataset._encoding = Encoding.UTF8;
            }
            if (!explicit_vr && file.Dataset.Get<int>(DicomTag.PixelRepresentation, 0) == 1)
            {
                foreach (uint key in new uint[] { 0x00280106, 0x00280107, 0x00280120, 0x00280121 })
                {
                    DicomElement e = file.Dataset.GetElement(new DicomTag((ushort)(key >> 16), (ushort)key));
                    if (e != null && e.VR == "US")
                    {
                        e.VR = "SS";
                    }
                }
            }
            return file;
        }

        // Reads elements up to the end of data, an item delimitation (nested) or, for the meta group,
        // the first tag outside group 0002. target null: parse only to skip.
        private static void ReadElements(byte[] d, ref int pos, bool explicit_vr, DicomDataset target, bool meta_only)
        {
            while (pos + 8 <= d.Length)
            {
                ushort group = BitConverter.ToUInt16(d, pos);
                if (meta_only && group != 0x0002)
                {
                    return;
                }
                ushort element = BitConverter.ToUInt16(d, pos + 2);
                uint tag = ((uint)group << 16) | element;
                pos += 4;
                string vr;
                uint length;
                if (group == 0xFFFE || !explicit_vr)
                {
                    if (!ImplicitVRs.TryGetValue(tag, out vr))
                    {
                        vr = "UN";
                    }
                    length = BitConverter.ToUInt32(d, pos);
                    pos += 4;
                }
                else
                {
                    vr = Encoding.ASCII.GetString(d, pos, 2);
                    if ("OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(vr))
                    {
                        length = BitConverter.ToUInt32(d, pos + 4);
                        pos += 8;
                    }
                    else
                    {
                        length = BitConverter.ToUInt16(d, pos + 2);
                        pos += 4;
                    }
                }
                if (tag == ItemDelimitationTag)
                {
                    return;
                }
                if (length == Undefined)
                {
                    // A sequence, UN sequence (implicit VR inside) or encapsulated pixel data: skipped.
                    SkipItems(d, ref pos, explicit_vr && vr != "UN");
                    continue;
                }
                if (length > d.Length - pos)
                {
                    throw new InvalidDataException("Element " + tag.ToString("X8") + " runs past the end of the file.");
                }
                if (target != null && vr != "SQ" && group != 0xFFFE)
                {
                    byte[] value = new byte[length];
                    Buffer.BlockCopy(d, pos, value, 0, (int)length);
                    target.Add(new DicomElement { Tag = new DicomTag(group, element), VR = vr, Bytes = value });
                }
                pos += (int)length;
            }
        }

        // Skips items up to and including the sequence delimitation.
        private static void SkipItems(byte[] d, ref int pos, bool explicit_vr)
        {
            while (pos + 8 <= d.Length)
            {
                uint tag = ((uint)BitConverter.ToUInt16(d, pos) << 16) | BitConverter.ToUInt16(d, pos + 2);
                uint length = BitConverter.ToUInt32(d, pos + 4);
                pos += 8;
                if (tag == SequenceDelimitationTag)
                {
                    return;
                }
                if (tag != ItemTag)
                {
                    throw new InvalidDataException("Expected an item, found " + tag.ToString("X8") + ".");
                }
                if (length == Undefined)
                {
                    ReadElements(d, ref pos, explicit_vr, null, false);
                }
                else
                {
                    if (length > d.Length - pos)
                    {
                        throw new InvalidDataException("Item runs past the end of the file.");
                    }
                    pos += (int)length;
                }
            }
            throw new InvalidDataException("Sequence without delimitation.");
        }
    }
}
