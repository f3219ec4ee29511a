// Part of the replacement of fo-dicom (stand-in, see README): the dataset, its items in tag order
// with typed access by the dictionary VR, and private blocks (PS3.5 7.8).
using System.Collections;
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom
{
    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<DicomTag, DicomItem> items = new SortedDictionary<DicomTag, DicomItem>();

        public DicomDataset()
        {
        }

        internal DicomDataset(params DicomItem[] items)
        {
            Add(items);
        }

        /// <summary>The transfer syntax the dataset was read in (explicit VR little endian for new ones).</summary>
        public DicomTransferSyntax InternalTransferSyntax { get; internal set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

        /// <summary>No validation is done here, so this only returns the dataset.</summary>
        public DicomDataset NotValidated() => this;

        public bool Contains(DicomTag tag) => items.ContainsKey(tag);

        /// <summary>
        /// A tag already in the dataset is replaced here, unlike fo-dicom, whose Add throws for a
        /// tag that is already present.
        /// </summary>
        public DicomDataset Add(params DicomItem[] items) => AddOrUpdate(items);

        public DicomDataset AddOrUpdate(params DicomItem[] items)
        {
            foreach (var item in items ?? Array.Empty<DicomItem>())
                if (item != null) this.items[item.Tag] = item;
            return this;
        }

        /// <summary>
        /// As with Add above, a present tag is overwritten in this stub; fo-dicom's Add throws
        /// instead.
        /// </summary>
        public DicomDataset Add<T>(DicomTag tag, params T[] values) => AddOrUpdate(tag, values);

        /// <summary>Sets the element from values, encoded by the tag's dictionary VR (datasets make a sequence).</summary>
        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values)
        {
            tag = GetPrivateTag(tag);
            var vr = DicomDictionary.GetVR(tag);
            if (vr == DicomVR.UN) vr = GuessVR(typeof(T));
            if (values is DicomDataset[] datasets || vr == DicomVR.SQ)
                return AddOrUpdate(new DicomSequence(tag, (values ?? Array.Empty<T>()).OfType<DicomDataset>().ToArray()));
            return AddOrUpdate(DicomElement.Create(tag, vr, values));
        }

        private static DicomVR GuessVR(Type t) =>
            t == typeof(ushort) ? DicomVR.US : t == typeof(short) ? DicomVR.SS : t == typeof(uint) ? DicomVR.UL
            : t == typeof(int) ? DicomVR.SL : t == typeof(float) ? DicomVR.FL : t == typeof(double) ? DicomVR.FD
            : t == typeof(byte) ? DicomVR.OB : t == typeof(DicomUID) ? DicomVR.UI : t == typeof(DicomDataset) ? DicomVR.SQ : DicomVR.LO;

        public DicomDataset Remove(DicomTag tag)
        {
            items.Remove(tag);
            return this;
        }

        public DicomDataset Remove(Func<DicomItem, bool> selector)
        {
            foreach (var item in items.Values.Where(selector).ToList()) items.Remove(item.Tag);
            return this;
        }

        /// <summary>The item, or null when it is absent or of another kind.</summary>
        public T GetDicomItem<T>(DicomTag tag) where T : DicomItem => items.TryGetValue(tag, out var item) ? item as T : null;

        /// <summary>The whole value as text; several values stay joined with '\'.</summary>
        public string GetString(DicomTag tag)
        {
            var element = Element(tag);
            var vr = element.ValueRepresentation;
            if (vr.IsString || vr == DicomVR.UN) return element.Text;
            return string.Join("\\", element.GetValues<string>());
        }

        public T GetSingleValue<T>(DicomTag tag)
        {
            var element = Element(tag);
            if (element.Count == 0) throw new DicomDataException($"{tag} has no value");
            return element.Get<T>(0);
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => TryGetSingleValue(tag, out T value) ? value : defaultValue;

        public bool TryGetSingleValue<T>(DicomTag tag, out T value)
        {
            value = default;
            try
            {
                var element = GetDicomItem<DicomElement>(tag);
                if (element == null || element.Count == 0) return false;
                value = element.Get<T>(0);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or IndexOutOfRangeException or ArgumentException)
            {
                return false;
            }
        }

        public T[] GetValues<T>(DicomTag tag) => Element(tag).GetValues<T>();

        public bool TryGetValues<T>(DicomTag tag, out T[] values)
        {
            values = null;
            try
            {
                var element = GetDicomItem<DicomElement>(tag);
                if (element == null) return false;
                values = element.GetValues<T>();
                return true;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                return false;
            }
        }

        public DicomSequence GetSequence(DicomTag tag) =>
            GetDicomItem<DicomSequence>(tag) ?? throw new DicomDataException($"{tag} is not a sequence in this dataset");

        public bool TryGetSequence(DicomTag tag, out DicomSequence sequence)
        {
            sequence = GetDicomItem<DicomSequence>(tag);
            return sequence != null;
        }

        /// <summary>Places a private tag in its creator's block (gggg,00bb), reserving the first free
        /// block for a creator not yet in the dataset.</summary>
        public DicomTag GetPrivateTag(DicomTag tag)
        {
            if (tag.PrivateCreator == null || (tag.Element & 0xFF00) != 0) return tag;
            int free = -1;
            for (int block = 0x10; block <= 0xFF; block++)
            {
                var creatorTag = new DicomTag(tag.Group, (ushort)block);
                if (items.TryGetValue(creatorTag, out var item))
                {
                    if (item is DicomElement e && e.Text.Trim() == tag.PrivateCreator.Creator)
                        return new DicomTag(tag.Group, (ushort)((block << 8) | (tag.Element & 0xFF)), tag.PrivateCreator);
                }
                else if (free < 0)
                {
                    free = block;
                }
            }
            if (free < 0) throw new DicomDataException($"No free private block in group {tag.Group:X4}");
            AddOrUpdate(DicomElement.Create(new DicomTag(tag.Group, (ushort)free), DicomVR.LO, new[] { tag.PrivateCreator.Creator }));
            return new DicomTag(tag.Group, (ushort)((free << 8) | (tag.Element & 0xFF)), tag.PrivateCreator);
        }

        public IEnumerator<DicomItem> GetEnumerator() => items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>A copy holding the same (unchanged) items; nested sequences are shared.</summary>
        internal DicomDataset Clone()
        {
            var copy = new DicomDataset { InternalTransferSyntax = InternalTransferSyntax };
            foreach (var item in items.Values) copy.items[item.Tag] = item;
            return copy;
        }

        private DicomElement Element(DicomTag tag) =>
            GetDicomItem<DicomElement>(tag) ?? throw new DicomDataException($"Tag {tag} not found in dataset");
    }

    public class DicomDataException : Exception
    {
        public DicomDataException(string message) : base(message)
        {
        }
    }
}
