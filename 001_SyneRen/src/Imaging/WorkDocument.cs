/*
 * Holds a saved work session as plain mutable data: a header (format tag, version, save time,
 * computer, author) plus a list of annotated shots and a list of key images. Each property simply
 * reads or writes its private field with no checks, so any rules on these values have to be kept
 * by the code that fills or reads it.
 */
using System;
using System.Collections.Generic;
using Resources;

namespace Imaging
{
    internal sealed class WorkDocument
    {
        /// <summary>
        /// The format field below takes its default from StringTable, not from this constant, so
        /// nothing here ties the two together.
        /// </summary>
        public const string FormatId = "VetSlice-Work";
        private string format = StringTable.pcs();
        /// <summary>
        /// Starts at 1; the setter takes any int, including zero or negative values.
        /// </summary>
        private int version = 1;
        /// <summary>
        /// Stays DateTime.MinValue until assigned; the setter does not check or convert
        /// DateTime.Kind.
        /// </summary>
        private DateTime savedAtUtc;
        private string computer = StringTable.GetString15();
        private string author = StringTable.GetString15();
        /// <summary>
        /// Both lists start empty rather than null, but their setters accept null.
        /// </summary>
        private List<ShotRecord> shots = new();
        private List<KeyImageRecord> keyImages = new();

        public string Format
        {
            get => format;
            set => format = value;
        }

        public int Version
        {
            get => version;
            set => version = value;
        }

        public DateTime SavedAtUtc
        {
            get => savedAtUtc;
            set => savedAtUtc = value;
        }

        public string Computer
        {
            get => computer;
            set => computer = value;
        }

        public string Author
        {
            get => author;
            set => author = value;
        }

        public List<ShotRecord> Shots
        {
            get => shots;
            set => shots = value;
        }

        public List<KeyImageRecord> KeyImages
        {
            get => keyImages;
            set => keyImages = value;
        }

        /// <summary>
        /// Locates one image by series UID, Sop and frame, and carries the annotations drawn on it.
        /// </summary>
        public sealed class ShotRecord
        {
            private string seriesUid = StringTable.GetString15();
            private string sop = StringTable.GetString15();
            /// <summary>
            /// Defaults to 0 when no frame is assigned.
            /// </summary>
            private int frame;
            private List<Annotation> items = new();

            public string SeriesUid
            {
                get => seriesUid;
                set => seriesUid = value;
            }

            public string Sop
            {
                get => sop;
                set => sop = value;
            }

            public int Frame
            {
                get => frame;
                set => frame = value;
            }

            public List<Annotation> Items
            {
                get => items;
                set => items = value;
            }
        }

        /// <summary>
        /// Uses the same series, Sop and frame location as ShotRecord, adds an instance number, and
        /// holds no annotations.
        /// </summary>
        public sealed class KeyImageRecord
        {
            private string seriesUid = StringTable.GetString15();
            private string sop = StringTable.GetString15();
            private int frame;
            private int instanceNumber;

            public string SeriesUid
            {
                get => seriesUid;
                set => seriesUid = value;
            }

            public string Sop
            {
                get => sop;
                set => sop = value;
            }

            public int Frame
            {
                get => frame;
                set => frame = value;
            }

            public int InstanceNumber
            {
                get => instanceNumber;
                set => instanceNumber = value;
            }
        }
    }
}
