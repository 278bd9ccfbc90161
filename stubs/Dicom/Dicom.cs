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
    public sealed class DicomTag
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
        public static readonly DicomTag PatientPosition = new DicomTag(0x0018, 0x5100);
        public static readonly DicomTag AcquisitionNumber = new DicomTag(0x0020, 0x0012);
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013);
        public static readonly DicomTag ImagePositionPatient = new DicomTag(0x0020, 0x0032);
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002);
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010);
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011);
        public static readonly DicomTag PixelSpacing = new DicomTag(0x0028, 0x0030);
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100);
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103);
        public static readonly DicomTag PixelPaddingValue = new DicomTag(0x0028, 0x0120);
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010);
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

        /// <summary>
        /// The value as T: string (the whole text; binary values joined by '\'), a number (the first
        /// value), or byte[] (the raw bytes, e.g. PixelData).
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
            // Values are decoded as ASCII, and the Specific Character Set element is not applied
            // here; fo-dicom decodes text with the character set that the data set names.
            string text = Encoding.ASCII.GetString(e.Bytes).TrimEnd(' ', '\0');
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
                case "US": size = 2; read = i => BitConverter.ToUInt16(b, i); break;
                case "SS": size = 2; read = i => BitConverter.ToInt16(b, i); break;
                // Any VR other than US and SS is split into single bytes here, including UL, SL,
                // FL, FD and OW, so a number read from such an element is its first byte; fo-dicom
                // decodes each binary VR to its own type.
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
        public DicomDataset FileMetaInfo;
        public DicomDataset Dataset;

        private const uint ItemTag = 0xFFFEE000, ItemDelimitationTag = 0xFFFEE00D, SequenceDelimitationTag = 0xFFFEE0DD;
        private const uint Undefined = 0xFFFFFFFF;

        // VRs of the tags a loader reads, for implicit VR data sets (others are UN).
        private static readonly Dictionary<uint, string> ImplicitVRs = new Dictionary<uint, string>
        {
            { 0x00080005, "CS" }, { 0x00185100, "CS" }, { 0x00200012, "IS" }, { 0x00200013, "IS" }, { 0x00200032, "DS" },
            { 0x00280002, "US" }, { 0x00280010, "US" }, { 0x00280011, "US" }, { 0x00280030, "DS" }, { 0x00280100, "US" },
            { 0x00280103, "US" }, { 0x00280120, "US" }, { 0x7FE00010, "OW" },
        };

        /// <summary>The parsed file, or null if it is missing, not DICOM Part 10, truncated or of an unsupported transfer syntax.</summary>
        public static DicomFile Open(string path)
        {
            try
            {
                // A missing, non-Part-10 or unreadable file gives null in this stub; fo-dicom's
                // DicomFile.Open throws an exception instead.
                if (path == null || !File.Exists(path))
                {
                    return null;
                }
                return Parse(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static DicomFile Parse(byte[] d)
        {
            if (d.Length < 132 || d[128] != 'D' || d[129] != 'I' || d[130] != 'C' || d[131] != 'M')
            {
                return null;
            }
            DicomFile file = new DicomFile { FileMetaInfo = new DicomDataset(), Dataset = new DicomDataset() };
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
                // Explicit VR big endian and deflated files give null here, although fo-dicom
                // reads both transfer syntaxes.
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
            ReadElements(d, ref pos, explicit_vr, file.Dataset, false);

            if (!explicit_vr && file.Dataset.Get<int>(DicomTag.PixelRepresentation, 0) == 1)
            {
                DicomElement e = file.Dataset.GetElement(DicomTag.PixelPaddingValue);
                if (e != null && e.VR == "US")
                {
                    e.VR = "SS";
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
                    // In implicit VR, tags outside the small table above get VR UN, so their
                    // values are read as single bytes; fo-dicom looks each tag up in its full data
                    // dictionary.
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
                // Sequence elements and item tags are never stored, and encapsulated pixel data is
                // skipped, so Contains is false for them and Get<byte[]> of compressed PixelData
                // gives the default; fo-dicom keeps sequences with their items and pixel data as
                // fragments.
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
