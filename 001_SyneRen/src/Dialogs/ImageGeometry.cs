/*
 * Reads the 3-D geometry of one DICOM slice from a file header into an immutable object, maps
 * between pixel indices and patient coordinates, and derives anatomical edge labels for a
 * displayed image. LoadFromFile first looks for position, orientation and spacing as top-level
 * tags, then in the first item of the shared or per-frame functional groups, and also reads the
 * patient orientation label pair as a fallback for slices with no geometry. GetOrientationPair
 * turns the direction cosines, or else those fallback labels, into a pair of labels after applying
 * a horizontal flip, a vertical flip and quarter-turn rotation. FindBestOrientation searches flip
 * and rotation combinations by calling GetOrientationPair repeatedly, and GetAxisLabels expands
 * one pair into left and right display text. Instance state is set once through init accessors,
 * and the static helpers keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FellowOakDicom;
using Resources;

namespace Dialogs
{
    /// <summary>
    /// Immutable 3-D geometry for a single DICOM slice, derived from the per-slice header.
    /// </summary>
    internal sealed class ImageGeometry
    {
        /// <summary>
        /// Patient-space position that PixelToPatient assigns to pixel (0,0); LoadFromFile leaves
        /// it at three zeros when no position was found.
        /// </summary>
        public double[] Origin
        {
            get
            {
                return this.origin;
            }
            init
            {
                this.origin = value;
            }
        }

        /// <summary>
        /// First three orientation values; PixelToPatient scales this vector by the column index,
        /// so it is the patient direction in which column index grows.
        /// </summary>
        public double[] RowCos
        {
            get
            {
                return this.rowCos;
            }
            init
            {
                this.rowCos = value;
            }
        }

        /// <summary>
        /// Last three orientation values; PixelToPatient scales this vector by the row index, so it
        /// is the direction in which row index grows.
        /// </summary>
        public double[] ColCos
        {
            get
            {
                return this.colCos;
            }
            init
            {
                this.colCos = value;
            }
        }

        /// <summary>
        /// First PixelSpacing value, which scales the row index in PixelToPatient; LoadFromFile
        /// substitutes 1.0 when it is missing, zero or negative.
        /// </summary>
        public double RowSpacing
        {
            get
            {
                return this.rowSpacing;
            }
            init
            {
                this.rowSpacing = value;
            }
        }

        /// <summary>
        /// Second PixelSpacing value, which scales the column index; the same 1.0 substitution
        /// applies.
        /// </summary>
        public double ColSpacing
        {
            get
            {
                return this.colSpacing;
            }
            init
            {
                this.colSpacing = value;
            }
        }

        /// <summary>
        /// Pixel row count from the header, or 0 when it is absent or unreadable.
        /// </summary>
        public int Rows
        {
            get
            {
                return this.rows;
            }
            init
            {
                this.rows = value;
            }
        }

        public int Cols
        {
            get
            {
                return this.cols;
            }
            init
            {
                this.cols = value;
            }
        }

        /// <summary>
        /// True only when both position and orientation were read; when false, the cosines hold the
        /// identity defaults and GetOrientationPair falls back to the patient orientation labels.
        /// </summary>
        public bool Valid
        {
            get
            {
                return this.valid;
            }
            init
            {
                this.valid = value;
            }
        }

        /// <summary>
        /// First PatientOrientation entry after NormalizeLabel, or null when there is none.
        /// </summary>
        public string PatientOrientRow
        {
            get
            {
                return this.patientOrientRow;
            }
            init
            {
                this.patientOrientRow = value;
            }
        }

        /// <summary>
        /// Second PatientOrientation entry after NormalizeLabel, or null; GetOrientationPair
        /// substitutes StringTable.GetString15() when it is missing.
        /// </summary>
        public string PatientOrientCol
        {
            get
            {
                return this.patientOrientCol;
            }
            init
            {
                this.patientOrientCol = value;
            }
        }

        /// <summary>
        /// Returns null if opening or parsing the file throws, or if the header has neither
        /// geometry nor any orientation label. ReadLargeOnDemand defers loading large values such
        /// as pixel data, so only header tags are read here.
        /// </summary>
        public static ImageGeometry LoadFromFile(string filePath)
        {
            try
            {
                DicomDataset dataset = DicomFile.Open(filePath, FileReadOption.ReadLargeOnDemand, 0).Dataset;
                // Each value is tried as a top-level tag first and then inside the functional
                // group sequences, which is where multi-frame objects keep it.
                double[] position = ReadDoubles(dataset, DicomTag.ImagePositionPatient, 3) ?? ReadFunctionalGroupDoubles(dataset, DicomTag.PlanePositionSequence, DicomTag.ImagePositionPatient, 3);
                double[] orientation = ReadDoubles(dataset, DicomTag.ImageOrientationPatient, 6) ?? ReadFunctionalGroupDoubles(dataset, DicomTag.PlaneOrientationSequence, DicomTag.ImageOrientationPatient, 6);
                double[] spacing = ReadDoubles(dataset, DicomTag.PixelSpacing, 2) ?? ReadFunctionalGroupDoubles(dataset, DicomTag.PixelMeasuresSequence, DicomTag.PixelSpacing, 2);
                int rowCount = 0;
                int colCount = 0;
                // A failed read of Rows or Columns is swallowed and leaves the count at 0, which
                // ImageCenter handles as index 0.
                try
                {
                    rowCount = dataset.GetSingleValueOrDefault<int>(DicomTag.Rows, 0);
                }
                catch
                {
                }
                try
                {
                    colCount = dataset.GetSingleValueOrDefault<int>(DicomTag.Columns, 0);
                }
                catch
                {
                }
                string orientRow;
                string orientCol;
                ReadPatientOrientation(dataset, out orientRow, out orientCol);
                // Geometry needs both position and orientation; spacing alone does not make the
                // slice valid.
                bool hasGeometry = position != null && orientation != null;
                // For example, "0.5\0.7" gives row spacing 0.5 and column spacing 0.7, while
                // "0\0.7" gives 1.0 and 0.7; the positive values keep the later divisions in
                // ProjectToSlice meaningful.
                double rowSpacing = ((spacing != null && spacing[0] > 0.0) ? spacing[0] : 1.0);
                double colSpacing = ((spacing != null && spacing[1] > 0.0) ? spacing[1] : 1.0);
                // Only a header with no geometry and no label at all is rejected; labels alone
                // still yield an instance, with Valid false.
                if (!hasGeometry && string.IsNullOrEmpty(orientRow) && string.IsNullOrEmpty(orientCol))
                {
                    return null;
                }
                // The orientation is split into two new three-element arrays, so RowCos and ColCos
                // never share storage with each other.
                return new ImageGeometry
                {
                    Origin = position ?? new double[3],
                    RowCos = (hasGeometry ? new double[]
                    {
                        orientation[0],
                        orientation[1],
                        orientation[2]
                    } : new double[]
                    {
                        1.0,
                        0.0,
                        0.0
                    }),
                    ColCos = (hasGeometry ? new double[]
                    {
                        orientation[3],
                        orientation[4],
                        orientation[5]
                    } : new double[]
                    {
                        0.0,
                        1.0,
                        0.0
                    }),
                    RowSpacing = rowSpacing,
                    ColSpacing = colSpacing,
                    Rows = rowCount,
                    Cols = colCount,
                    Valid = hasGeometry,
                    PatientOrientRow = orientRow,
                    PatientOrientCol = orientCol
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns exactly the first n values, ignoring extras, or null when fewer than n exist or
        /// any of them cannot be parsed. Typed access is tried first, and the raw string is parsed
        /// only if that throws or comes back short; exceptions from either attempt are swallowed.
        /// </summary>
        private static double[] ReadDoubles(DicomDataset ds, DicomTag tag, int n)
        {
            try
            {
                double[] values = ds.GetValues<double>(tag);
                if (values != null && values.Length >= n)
                {
                    double[] array = new double[n];
                    Array.Copy(values, array, n);
                    return array;
                }
            }
            catch
            {
            }
            try
            {
                // For example, "1.2\3.4\5.6" with n = 3 yields {1.2, 3.4, 5.6}.
                string @string = ds.GetString(tag);
                if (string.IsNullOrWhiteSpace(@string))
                {
                    return null;
                }
                // Backslash is the DICOM multi-value delimiter; forward slash is accepted as well.
                string[] array2 = @string.Split(new char[]
                {
                    '\\',
                    '/'
                });
                if (array2.Length < n)
                {
                    return null;
                }
                double[] array = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Parsing uses the invariant culture, so a period is always the decimal
                    // separator whatever the machine locale; a single bad component rejects the
                    // whole result.
                    if (!double.TryParse(array2[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out array[i]))
                    {
                        return null;
                    }
                }
                return array;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Checks the shared functional groups before the per-frame ones and reads only the first
        /// item of each sequence, so a per-frame value always comes from the first frame. Returns
        /// null when neither sequence contains the value; exceptions are swallowed for each
        /// sequence separately.
        /// </summary>
        private static double[] ReadFunctionalGroupDoubles(DicomDataset ds, DicomTag fgTag, DicomTag valTag, int n)
        {
            foreach (DicomTag tag in new DicomTag[]
            {
                DicomTag.SharedFunctionalGroupsSequence,
                DicomTag.PerFrameFunctionalGroupsSequence
            })
            {
                try
                {
                    DicomSequence sequence;
                    if (ds.TryGetSequence(tag, out sequence) && sequence.Items.Count != 0)
                    {
                        DicomSequence sequence2;
                        if (sequence.Items[0].TryGetSequence(fgTag, out sequence2) && sequence2.Items.Count != 0)
                        {
                            double[] array = ReadDoubles(sequence2.Items[0], valTag, n);
                            if (array != null)
                            {
                                return array;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts fractional indices. With origin (0,0,0), RowCos (1,0,0), ColCos (0,1,0) and both
        /// spacings 0.5, column 10 and row 4 map to (5, 2, 0).
        /// </summary>
        public double[] PixelToPatient(double col, double row)
        {
            return new double[]
            {
                this.Origin[0] + col * this.ColSpacing * this.RowCos[0] + row * this.RowSpacing * this.ColCos[0],
                this.Origin[1] + col * this.ColSpacing * this.RowCos[1] + row * this.RowSpacing * this.ColCos[1],
                this.Origin[2] + col * this.ColSpacing * this.RowCos[2] + row * this.RowSpacing * this.ColCos[2]
            };
        }

        /// <summary>
        /// Uses the midpoint between the first and last pixel centres: 512 columns give column
        /// index 255.5. When a count is 0 the index is 0, so an instance without Rows and Cols
        /// returns the origin.
        /// </summary>
        public double[] ImageCenter()
        {
            return this.PixelToPatient(this.Cols > 0 ? (this.Cols - 1) / 2.0 : 0.0, this.Rows > 0 ? (this.Rows - 1) / 2.0 : 0.0);
        }

        /// <summary>
        /// Cross product RowCos × ColCos, so (1,0,0) × (0,1,0) gives (0,0,1); it has unit length
        /// only when the two cosines are orthonormal.
        /// </summary>
        public double[] NormalVector()
        {
            return new double[]
            {
                this.RowCos[1] * this.ColCos[2] - this.RowCos[2] * this.ColCos[1],
                this.RowCos[2] * this.ColCos[0] - this.RowCos[0] * this.ColCos[2],
                this.RowCos[0] * this.ColCos[1] - this.RowCos[1] * this.ColCos[0]
            };
        }

        /// <summary>
        /// Signed offset of p from the slice plane: positive on the side the normal points to,
        /// negative on the other side. It equals a true distance only when the normal has unit
        /// length.
        /// </summary>
        public double DistanceAlongNormal(double[] p)
        {
            double[] normal = this.NormalVector();
            double dx = p[0] - this.Origin[0];
            double dy = p[1] - this.Origin[1];
            double dz = p[2] - this.Origin[2];
            return dx * normal[0] + dy * normal[1] + dz * normal[2];
        }

        /// <summary>
        /// Returns the fractional (column, row) of p projected onto the plane, plus its unsigned
        /// distance from the plane. With the example from PixelToPatient, p = (5, 2, 3) gives
        /// column 10, row 4 and distance 3. When the cosines are orthonormal this inverts
        /// PixelToPatient.
        /// </summary>
        public ValueTuple<double, double, double> ProjectToSlice(double[] p)
        {
            double dx = p[0] - this.Origin[0];
            double dy = p[1] - this.Origin[1];
            double dz = p[2] - this.Origin[2];
            double distance = Math.Abs(this.DistanceAlongNormal(p));
            // Each spacing is clamped to at least 1e-12, so an instance built with zero spacing
            // does not divide by zero.
            double column = (dx * this.RowCos[0] + dy * this.RowCos[1] + dz * this.RowCos[2]) / Math.Max(1E-12, this.ColSpacing);
            double row = (dx * this.ColCos[0] + dy * this.ColCos[1] + dz * this.ColCos[2]) / Math.Max(1E-12, this.RowSpacing);
            return new ValueTuple<double, double, double>(column, row, distance);
        }

        /// <summary>
        /// Makes two attempts, first typed values and then the raw string split on several
        /// separators; both outputs stay null if neither attempt yields a label.
        /// </summary>
        private static void ReadPatientOrientation(DicomDataset ds, out string row, out string col)
        {
            row = (col = null);
            try
            {
                string[] values = ds.GetValues<string>(DicomTag.PatientOrientation);
                if (values != null && values.Length != 0)
                {
                    row = NormalizeLabel(values[0]);
                }
                if (values != null && values.Length > 1)
                {
                    col = NormalizeLabel(values[1]);
                }
                // If the typed read produced at least one label, the string fallback is skipped;
                // otherwise it runs, even after a typed read that returned nothing.
                if (row != null || col != null)
                {
                    return;
                }
            }
            catch
            {
            }
            try
            {
                string @string = ds.GetString(DicomTag.PatientOrientation);
                if (string.IsNullOrWhiteSpace(@string))
                {
                    return;
                }
                // Empty entries are removed, so repeated separators such as a comma followed by a
                // space do not produce blank labels.
                string[] array = @string.Split(new char[]
                {
                    '\\',
                    '/',
                    ',',
                    ' '
                }, StringSplitOptions.RemoveEmptyEntries);
                if (array.Length != 0)
                {
                    row = NormalizeLabel(array[0]);
                }
                if (array.Length > 1)
                {
                    col = NormalizeLabel(array[1]);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims and uppercases the text, then tests prefixes against StringTable entries in a
        /// fixed order; the first match wins, so the order decides any overlap. Two pairs of
        /// prefixes collapse onto one result each, and two further prefixes are mapped to entries
        /// other than themselves. Text that matches none is cut to its first character, and blank
        /// input gives null.
        /// </summary>
        private static string NormalizeLabel(string t)
        {
            if (string.IsNullOrWhiteSpace(t))
            {
                return null;
            }
            string text = t.Trim().ToUpperInvariant();
            if (text.StartsWith(StringTable.GetString225()))
            {
                return StringTable.GetString225();
            }
            if (text.StartsWith(StringTable.GetString226()))
            {
                return StringTable.GetString226();
            }
            if (text.StartsWith(StringTable.mim()))
            {
                return StringTable.mim();
            }
            if (text.StartsWith(StringTable.mko()))
            {
                return StringTable.mko();
            }
            if (text.StartsWith(StringTable.oom()) || text.StartsWith(StringTable.ljt()))
            {
                return StringTable.ljt();
            }
            if (text.StartsWith(StringTable.oon()) || text.StartsWith(StringTable.mil()))
            {
                return StringTable.mil();
            }
            if (text.StartsWith(StringTable.ntc()))
            {
                return StringTable.ntc();
            }
            if (text.StartsWith(StringTable.ntd()))
            {
                return StringTable.ntd();
            }
            if (text.StartsWith(StringTable.mqu()))
            {
                return StringTable.ljt();
            }
            if (text.StartsWith(StringTable.ooo()))
            {
                return StringTable.mil();
            }
            if (text.Length <= 0)
            {
                return null;
            }
            return text.Substring(0, 1);
        }

        /// <summary>
        /// Chooses the axis with the largest absolute component, with ties going to x, then y, then
        /// z; the sign picks one of two labels, and zero counts as non-negative. For example, (0.3,
        /// -0.9, 0.1) is dominated by y, which is negative, so the result is StringTable.mim().
        /// </summary>
        public static string DominantAxisLabel(double x, double y, double z)
        {
            double absX = Math.Abs(x);
            double absY = Math.Abs(y);
            double absZ = Math.Abs(z);
            if (absX >= absY && absX >= absZ)
            {
                if (!(x >= 0.0))
                {
                    return StringTable.GetString225();
                }
                return StringTable.GetString226();
            }
            else if (absY >= absX && absY >= absZ)
            {
                if (!(y >= 0.0))
                {
                    return StringTable.mim();
                }
                return StringTable.mko();
            }
            else
            {
                if (!(z >= 0.0))
                {
                    return StringTable.mil();
                }
                return StringTable.ljt();
            }
        }

        /// <summary>
        /// Returns a (row-direction label, column-direction label) pair, or null when the geometry
        /// is null, or is not valid and has no row label. The rotation is normalised to 0–359 and
        /// divided by 90 with truncation: -90 gives 270 and three quarter turns, 135 gives one, and
        /// 45 gives none.
        /// </summary>
        public static ValueTuple<string, string>? GetOrientationPair(ImageGeometry geometry, bool flipH, bool flipV, int rotation)
        {
            int quarterTurns = (rotation % 360 + 360) % 360 / 90;
            if (geometry != null && geometry.Valid)
            {
                double rowX = geometry.RowCos[0];
                double rowY = geometry.RowCos[1];
                double rowZ = geometry.RowCos[2];
                double colX = geometry.ColCos[0];
                double colY = geometry.ColCos[1];
                double colZ = geometry.ColCos[2];
                // A flip negates one direction vector; flips are applied before rotation, so their
                // order relative to the turns matters.
                if (flipH)
                {
                    rowX = -rowX;
                    rowY = -rowY;
                    rowZ = -rowZ;
                }
                if (flipV)
                {
                    colX = -colX;
                    colY = -colY;
                    colZ = -colZ;
                }
                // Each quarter turn sets the new row vector to the negated old column vector and
                // the new column vector to the old row vector. Starting from row (1,0,0) and
                // column (0,1,0), one turn gives row (0,-1,0) and column (1,0,0).
                for (int i = 0; i < quarterTurns; i++)
                {
                    double nextRowX = -colX;
                    double nextRowY = -colY;
                    double nextRowZ = -colZ;
                    colX = rowX;
                    colY = rowY;
                    colZ = rowZ;
                    rowX = nextRowX;
                    rowY = nextRowY;
                    rowZ = nextRowZ;
                }
                return new ValueTuple<string, string>?(new ValueTuple<string, string>(DominantAxisLabel(rowX, rowY, rowZ), DominantAxisLabel(colX, colY, colZ)));
            }
            // This fallback is reached for invalid geometry; it works on the stored labels instead
            // of vectors and needs at least the row label.
            if (string.IsNullOrEmpty(geometry?.PatientOrientRow))
            {
                return null;
            }
            string patientOrientRow = geometry.PatientOrientRow;
            string patientOrientCol = geometry.PatientOrientCol ?? StringTable.GetString15();
            // Label counterpart of the vector path: a flip passes the label through
            // ParseLabelLetter, and each quarter turn makes the new row ParseLabelLetter(old
            // column) and the new column the old row.
            if (flipH)
            {
                patientOrientRow = ParseLabelLetter(patientOrientRow);
            }
            if (flipV)
            {
                patientOrientCol = ParseLabelLetter(patientOrientCol);
            }
            for (int j = 0; j < quarterTurns; j++)
            {
                string text = ParseLabelLetter(patientOrientCol);
                patientOrientCol = patientOrientRow;
                patientOrientRow = text;
            }
            return new ValueTuple<string, string>?(new ValueTuple<string, string>(patientOrientRow, patientOrientCol));
        }

        /// <summary>
        /// Chooses a (flipH, flipV, rotation) triple in three stages, keeping the caller's values
        /// when no stage finds anything. Stage one tries flipH off, then on, with no rotation and
        /// no vertical flip, taking the first whose row label equals StringTable.GetString226().
        /// Stage two is the fallback described below, and stage three then searches all sixteen
        /// combinations for one that puts a posterior label on the column direction.
        /// </summary>
        public static ValueTuple<bool, bool, int> FindBestOrientation(ImageGeometry geometry, bool flipH = false, bool flipV = false, int rotation = 0)
        {
            ValueTuple<bool, int>? valueTuple = null;
            foreach (bool flag in new bool[]
            {
                false,
                true
            })
            {
                ValueTuple<string, string>? valueTuple2 = GetOrientationPair(geometry, flag, false, 0);
                if (valueTuple2?.Item1 == StringTable.GetString226())
                {
                    valueTuple = new ValueTuple<bool, int>?(new ValueTuple<bool, int>(flag, 0));
                    break;
                }
            }
            if (valueTuple == null)
            {
                // With no unrotated match, rotations 90 and 270 are tried with each flipH.
                // Candidates whose row label matches are scored by their column label after
                // ParseLabelLetter: 2 for StringTable.ljt(), 1 for an anterior label, else 0.
                // Because the comparison is strictly greater, the first candidate with the top
                // score is kept.
                int num = -1;
                foreach (int num2 in new int[]
                {
                    90,
                    270
                })
                {
                    foreach (bool flag2 in new bool[]
                    {
                        false,
                        true
                    })
                    {
                        ValueTuple<string, string>? valueTuple2 = GetOrientationPair(geometry, flag2, false, num2);
                        bool flag3 = valueTuple2?.Item1 != StringTable.GetString226();
                        if (!flag3)
                        {
                            string str = ParseLabelLetter(valueTuple2.Value.Item2);
                            int num3 = (str == StringTable.ljt()) ? 2 : (IsAnteriorLabel(str) ? 1 : 0);
                            if (num3 > num)
                            {
                                num = num3;
                                valueTuple = new ValueTuple<bool, int>?(new ValueTuple<bool, int>(flag2, num2));
                            }
                        }
                    }
                }
            }
            bool item = flipH;
            bool item2 = flipV;
            int item3 = rotation;
            // A candidate from either stage replaces the caller's flipH and rotation and always
            // clears flipV.
            if (valueTuple != null)
            {
                ValueTuple<bool, int> valueOrDefault = valueTuple.GetValueOrDefault();
                item = valueOrDefault.Item1;
                item2 = false;
                item3 = valueOrDefault.Item2;
            }
            ValueTuple<string, string>? valueTuple3 = GetOrientationPair(geometry, item, item2, item3);
            if (valueTuple3 != null)
            {
                ValueTuple<string, string> valueOrDefault2 = valueTuple3.GetValueOrDefault();
                // The search below runs only while the column label is not already posterior.
                if (!IsPosteriorLabel(valueOrDefault2.Item2))
                {
                    ValueTuple<bool, bool, int>? valueTuple4 = null;
                    int num4 = int.MaxValue;
                    // The first search mode applies when an earlier stage found a candidate or the
                    // column label is anterior. The second applies only without that, when the
                    // geometry is valid and the row label itself is anterior or posterior.
                    bool flag4 = valueTuple != null || IsAnteriorLabel(valueOrDefault2.Item2);
                    bool flag5 = !flag4 && geometry != null && geometry.Valid && (IsPosteriorLabel(valueOrDefault2.Item1) || IsAnteriorLabel(valueOrDefault2.Item1));
                    if (flag4 || flag5)
                    {
                        foreach (int num5 in new int[]
                        {
                            0,
                            90,
                            180,
                            270
                        })
                        {
                            foreach (bool flag6 in new bool[]
                            {
                                false,
                                true
                            })
                            {
                                foreach (bool flag7 in new bool[]
                                {
                                    false,
                                    true
                                })
                                {
                                    valueTuple3 = GetOrientationPair(geometry, flag6, flag7, num5);
                                    if (valueTuple3 != null)
                                    {
                                        ValueTuple<string, string> valueOrDefault3 = valueTuple3.GetValueOrDefault();
                                        if (IsPosteriorLabel(valueOrDefault3.Item2))
                                        {
                                            int num6;
                                            if (flag4)
                                            {
                                                if (valueOrDefault3.Item1 != valueOrDefault2.Item1)
                                                {
                                                    continue;
                                                }
                                                // Minimal-change cost: 10 if the rotation differs,
                                                // plus 1 for each flip that differs, and the row
                                                // label must stay the same. From (true, false, 90),
                                                // the candidate (true, true, 90) costs 1 and (false,
                                                // false, 0) costs 11.
                                                num6 = ((num5 == item3) ? 0 : 10) + ((flag6 != item) ? 1 : 0) + ((flag7 != item2) ? 1 : 0);
                                            }
                                            else
                                            {
                                                // Preference cost: 100 unless the row label is
                                                // StringTable.mil(), plus 10 for a 90 or 270
                                                // rotation or 20 for 180, plus 1 for each flip that
                                                // is set. For example, rotation 180 with only flipV
                                                // set and a matching row label costs 21.
                                                int num7 = (valueOrDefault3.Item1 == StringTable.mil()) ? 0 : 100;
                                                int num8;
                                                switch (num5)
                                                {
                                                    case 0:
                                                        num8 = 0;
                                                        break;
                                                    case 180:
                                                        num8 = 2;
                                                        break;
                                                    default:
                                                        num8 = 1;
                                                        break;
                                                }
                                                num6 = num7 + num8 * 10 + (flag6 ? 1 : 0) + (flag7 ? 1 : 0);
                                            }
                                            // Strict less-than keeps the first lowest cost in loop
                                            // order: rotation 0, 90, 180, 270, then flipH off and
                                            // on, then flipV off and on.
                                            if (num6 < num4)
                                            {
                                                num4 = num6;
                                                valueTuple4 = new ValueTuple<bool, bool, int>?(new ValueTuple<bool, bool, int>(flag6, flag7, num5));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (valueTuple4 != null)
                    {
                        ValueTuple<bool, bool, int> valueOrDefault4 = valueTuple4.GetValueOrDefault();
                        item = valueOrDefault4.Item1;
                        item2 = valueOrDefault4.Item2;
                        item3 = valueOrDefault4.Item3;
                    }
                }
            }
            return new ValueTuple<bool, bool, int>(item, item2, item3);
        }

        /// <summary>
        /// True for StringTable.mim(), which DominantAxisLabel returns for a negative y direction,
        /// and for StringTable.ntc(); any other value, including null, gives false.
        /// </summary>
        public static bool IsPosteriorLabel(string t)
        {
            bool result;
            if (!(t == StringTable.mim()))
            {
                result = (t == StringTable.ntc());
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// True for StringTable.mko(), which DominantAxisLabel returns for a non-negative y
        /// direction, and for StringTable.ntd().
        /// </summary>
        public static bool IsAnteriorLabel(string t)
        {
            bool result;
            if (!(t == StringTable.mko()))
            {
                result = (t == StringTable.ntd());
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns expanded (left, right) labels. When GetOrientationPair gives a pair, its row
        /// label becomes the right label and the left label is ParseLabelLetter of it.
        /// </summary>
        public static ValueTuple<string, string> GetAxisLabels(ImageGeometry geometry, bool flipH, bool flipV, int rotation)
        {
            string leftLabel = StringTable.GetString225();
            string rightLabel = StringTable.GetString226();
            ValueTuple<string, string>? valueTuple = GetOrientationPair(geometry, flipH, flipV, rotation);
            ValueTuple<string, string> valueTuple2;
            if (valueTuple != null)
            {
                valueTuple2 = valueTuple.GetValueOrDefault();
                rightLabel = valueTuple2.Item1;
                leftLabel = ParseLabelLetter(rightLabel);
            }
            else
            {
                if (flipH)
                {
                    string swap = rightLabel;
                    rightLabel = leftLabel;
                    leftLabel = swap;
                }
                if ((rotation % 360 + 360) % 360 == 180)
                {
                    string swap = rightLabel;
                    rightLabel = leftLabel;
                    leftLabel = swap;
                }
            }
            return new ValueTuple<string, string>(ExpandLabel(leftLabel), ExpandLabel(rightLabel));
        }

        /// <summary>
        /// Maps StringTable.mim(), mko(), ljt() and mil() to longer StringTable entries; every
        /// other value, including null, is returned unchanged.
        /// </summary>
        public static string ExpandLabel(string t)
        {
            string result;
            if (!(t == StringTable.mim()))
            {
                if (!(t == StringTable.mko()))
                {
                    if (!(t == StringTable.ljt()))
                    {
                        if (!(t == StringTable.mil()))
                        {
                            result = t;
                        }
                        else
                        {
                            result = StringTable.ntf();
                        }
                    }
                    else
                    {
                        result = StringTable.nte();
                    }
                }
                else
                {
                    result = StringTable.ntd();
                }
            }
            else
            {
                result = StringTable.ntc();
            }
            return result;
        }

        /// <summary>
        /// Maps each of ten single uppercase letters to a StringTable entry. Any other text, such
        /// as a lowercase or multi-letter label, is returned unchanged, and null falls through to
        /// default as well. GetOrientationPair and GetAxisLabels rely on this mapping for flips,
        /// turns and the left-hand label.
        /// </summary>
        public static string ParseLabelLetter(string t)
        {
            string result;
            switch (t)
            {
                case "L":
                    result = StringTable.GetString225();
                    break;
                case "R":
                    result = StringTable.GetString226();
                    break;
                case "A":
                    result = StringTable.mko();
                    break;
                case "P":
                    result = StringTable.mim();
                    break;
                case "H":
                    result = StringTable.oon();
                    break;
                case "F":
                    result = StringTable.oom();
                    break;
                case "S":
                    result = StringTable.mil();
                    break;
                case "I":
                    result = StringTable.ljt();
                    break;
                case "V":
                    result = StringTable.ntd();
                    break;
                case "D":
                    result = StringTable.ntc();
                    break;
                default:
                    result = t;
                    break;
            }
            return result;
        }

        /// <summary>
        /// The field initialisers match the fallbacks in LoadFromFile: zero origin, identity
        /// cosines and unit spacing. An instance created with an object initializer that omits some
        /// properties therefore still computes in the identity frame.
        /// </summary>
        private readonly double[] origin = new double[3];

        private readonly double[] rowCos = new double[] { 1.0, 0.0, 0.0 };

        private readonly double[] colCos = new double[] { 0.0, 1.0, 0.0 };

        private readonly double rowSpacing = 1.0;

        private readonly double colSpacing = 1.0;

        private readonly int rows;

        private readonly int cols;

        private readonly bool valid;

        private readonly string patientOrientRow;

        private readonly string patientOrientCol;
    }
}
