/*
 * Reads the patient-space geometry of one DICOM slice with fo-dicom and uses it to place pixels in
 * patient space and to label the edges of the displayed image. Open builds an immutable ImagePlane
 * from position, orientation, spacing, size and PatientOrientation tags. When the top-level tags
 * are absent, it falls back to the enhanced multiframe functional groups. The instance methods map
 * between pixel indices and patient coordinates through the same origin, direction cosines and
 * spacings. The static methods turn a plane plus flip and rotation settings into axis labels, and
 * FindBestOrientation searches those settings by calling ComputeLabels repeatedly.
 */
using FellowOakDicom;

namespace App.Dicom;

/// <summary>
/// Patient-space geometry of a DICOM slice, read from ImagePositionPatient /
/// ImageOrientationPatient and PixelSpacing.
/// When the file carries no usable geometry, <see cref="Valid"/> is false and
/// only the PatientOrientation labels (if any) are available; no patient
/// coordinates are fabricated.
/// </summary>
internal sealed class ImagePlane
{
    /// <summary>
    /// Patient-space position of pixel (0,0). PixelToPatient, SignedDistance and PatientToPixel all
    /// measure from here.
    /// </summary>
    public double[] Origin { get; init; } = new double[3];
    public double[] RowCos { get; init; } = new[] { 1.0, 0, 0 };       // direction of one column step
    public double[] ColCos { get; init; } = new[] { 0, 1.0, 0 };       // direction of one row step
    /// <summary>
    /// RowSpacing scales the row index and ColSpacing scales the column index. Both default to 1.0,
    /// so the mapping stays in pixel units when PixelSpacing is missing or not positive.
    /// </summary>
    public double RowSpacing { get; init; } = 1.0;
    public double ColSpacing { get; init; } = 1.0;
    /// <summary>
    /// Stays 0 when the Rows or Columns tag is missing or unreadable. CenterPoint then uses index 0
    /// for that axis.
    /// </summary>
    public int Rows { get; init; }
    public int Cols { get; init; }
    /// <summary>
    /// True only when both position and orientation were read. Spacing is not required.
    /// </summary>
    public bool Valid { get; init; }
    /// <summary>Patient orientation label of an increasing image row.</summary>
    public string? PatientOrientRow { get; init; }
    /// <summary>
    /// Second PatientOrientation value after Normalize. It can be null even when PatientOrientRow
    /// is set.
    /// </summary>
    public string? PatientOrientCol { get; init; }

    /// <summary>
    /// Returns null when the file cannot be read, or when it has neither usable geometry nor any
    /// orientation label.
    /// </summary>
    public static ImagePlane? Open(string filePath)
    {
        try
        {
            // ReadLargeOnDemand lets large element values be read lazily, so the geometry tags can
            // be reached without loading bulk data up front.
            DicomDataset ds = DicomFile.Open(filePath, FileReadOption.ReadLargeOnDemand).Dataset;
            // Each value is tried first as a top-level tag, then inside the shared or per-frame
            // functional groups.
            double[]? ipp = ReadDoubles(ds, DicomTag.ImagePositionPatient, 3)
                ?? ReadDoublesFromSequence(ds, DicomTag.PlanePositionSequence, DicomTag.ImagePositionPatient, 3);
            double[]? iop = ReadDoubles(ds, DicomTag.ImageOrientationPatient, 6)
                ?? ReadDoublesFromSequence(ds, DicomTag.PlaneOrientationSequence, DicomTag.ImageOrientationPatient, 6);
            double[]? ps = ReadDoubles(ds, DicomTag.PixelSpacing, 2)
                ?? ReadDoublesFromSequence(ds, DicomTag.PixelMeasuresSequence, DicomTag.PixelSpacing, 2);
            // Each size tag is read in its own try, so a bad value leaves 0 instead of aborting
            // the whole open.
            int rows = 0, cols = 0;
            try { rows = ds.GetSingleValueOrDefault(DicomTag.Rows, 0); } catch { }
            try { cols = ds.GetSingleValueOrDefault(DicomTag.Columns, 0); } catch { }
            ReadPatientOrientation(ds, out string? oRow, out string? oCol);

            // Spacing is deliberately left out of validity; it falls back to 1.0 on its own below.
            bool valid = ipp != null && iop != null;
            // PixelSpacing holds the row spacing first and the column spacing second. For
            // "0.5\0.7", rs = 0.5 and cs = 0.7. A value of 0 or less becomes 1.0.
            double rs = ps != null && ps[0] > 0 ? ps[0] : 1.0;
            double cs = ps != null && ps[1] > 0 ? ps[1] : 1.0;
            // Geometry without labels, or labels without geometry, still produces an object.
            if (!valid && string.IsNullOrEmpty(oRow) && string.IsNullOrEmpty(oCol))
            {
                return null; // no geometry and no orientation
            }
            // When not valid, a position read without orientation is still kept as Origin, and the
            // cosines fall back to identity axes. ComputeLabels checks Valid, so it then uses only
            // the labels.
            return new ImagePlane
            {
                Origin = ipp ?? new double[] { 0, 0, 0 },
                RowCos = valid ? new[] { iop![0], iop[1], iop[2] } : new[] { 1.0, 0, 0 },
                ColCos = valid ? new[] { iop![3], iop[4], iop[5] } : new[] { 0.0, 1.0, 0 },
                RowSpacing = rs,
                ColSpacing = cs,
                Rows = rows,
                Cols = cols,
                Valid = valid,
                PatientOrientRow = oRow,
                PatientOrientCol = oCol,
            };
        }
        catch
        {
            // Any exception becomes null, including one from DicomFile.Open on a missing or
            // non-DICOM file.
            return null;
        }
    }

    /// <summary>
    /// Returns exactly count values, or null. Typed values are tried first; raw text is parsed as a
    /// fallback.
    /// </summary>
    private static double[]? ReadDoubles(DicomDataset ds, DicomTag tag, int count)
    {
        try
        {
            double[]? v = ds.GetValues<double>(tag);
            // Extra values beyond count are dropped. Fewer values fall through to the string
            // parse.
            if (v != null && v.Length >= count)
            {
                double[] r = new double[count];
                Array.Copy(v, r, count);
                return r;
            }
        }
        catch { }

        // The fallback parses with invariant culture, so a decimal point is read the same under
        // any UI locale.
        try
        {
            string? raw = ds.GetString(tag);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            // Accepts backslash, the DICOM multi-value delimiter, and slash. "1.5\2.0/3" gives
            // three parts.
            string[] parts = raw.Split(new[] { '\\', '/' });
            if (parts.Length < count)
            {
                return null;
            }
            double[] r = new double[count];
            for (int i = 0; i < count; i++)
            {
                // One bad part among the first count rejects the whole value. Parts beyond count
                // are never parsed.
                if (!double.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out r[i]))
                {
                    return null;
                }
            }
            return r;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads geometry from enhanced multiframe SOP classes, where
    /// ImagePositionPatient/ImageOrientationPatient/PixelSpacing live in
    /// (Shared|Per-Frame)FunctionalGroupsSequence. Takes the first
    /// item's value at [seqTag][0][childTag]. Null when not enhanced or absent.
    /// </summary>
    private static double[]? ReadDoublesFromSequence(
        DicomDataset ds, DicomTag seqTag, DicomTag childTag, int count)
    {
        // Shared groups are checked before per-frame groups. From the per-frame groups only the
        // first frame's item is read.
        foreach (DicomTag parent in new[] { DicomTag.SharedFunctionalGroupsSequence, DicomTag.PerFrameFunctionalGroupsSequence })
        {
            try
            {
                if (!ds.TryGetSequence(parent, out FellowOakDicom.DicomSequence groups)
                    || groups.Items.Count == 0)
                {
                    continue;
                }
                // The nested sequence, for example PlanePositionSequence, is looked up in the
                // first item of the group.
                if (!groups.Items[0].TryGetSequence(seqTag, out FellowOakDicom.DicomSequence inner)
                    || inner.Items.Count == 0)
                {
                    continue;
                }
                // The nested item is itself a dataset, so the same typed-then-text parsing
                // applies.
                var v = ReadDoubles(inner.Items[0], childTag, count);
                if (v != null)
                {
                    return v;
                }
            }
            catch { }
        }
        // Null when neither group sequence holds a readable value.
        return null;
    }

    /// <summary>Patient-space position of the voxel at image (col, row).</summary>
    public double[] PixelToPatient(double col, double row) => new[]
    {
        Origin[0] + col * ColSpacing * RowCos[0] + row * RowSpacing * ColCos[0],
        Origin[1] + col * ColSpacing * RowCos[1] + row * RowSpacing * ColCos[1],
        Origin[2] + col * ColSpacing * RowCos[2] + row * RowSpacing * ColCos[2],
    };

    /// <summary>Patient-space position of the center voxel of this slice.</summary>
    public double[] CenterPoint() => PixelToPatient(Cols > 0 ? (Cols - 1) / 2.0 : 0, Rows > 0 ? (Rows - 1) / 2.0 : 0);

    /// <summary>Normal of the image plane (slice normal).</summary>
    public double[] Normal() => new[]
    {
        RowCos[1] * ColCos[2] - RowCos[2] * ColCos[1],
        RowCos[2] * ColCos[0] - RowCos[0] * ColCos[2],
        RowCos[0] * ColCos[1] - RowCos[1] * ColCos[0],
    };

    /// <summary>Signed distance (mm) of a patient-space point from this slice's plane along its normal.</summary>
    public double SignedDistance(double[] p)
    {
        // Dot product of the offset from Origin with the cross product RowCos × ColCos. With
        // RowCos (1,0,0) and ColCos (0,1,0) the normal is (0,0,1), so point (0,0,5) against origin
        // (0,0,0) gives 5.
        double[] n = Normal();
        double dx = p[0] - Origin[0];
        double dy = p[1] - Origin[1];
        double dz = p[2] - Origin[2];
        return dx * n[0] + dy * n[1] + dz * n[2];
    }

    /// <summary>
    /// In-plane projection of a patient-space point onto this slice's own row/col
    /// axes: column = (offset from Origin) . RowCos / ColSpacing, row =
    /// (offset) . ColCos / RowSpacing, plus the absolute plane distance.
    /// </summary>
    public (double a, double b, double perp) PatientToPixel(double[] p)
    {
        double dx = p[0] - Origin[0];
        double dy = p[1] - Origin[1];
        double dz = p[2] - Origin[2];
        // perp uses the absolute value, so it does not tell which side of the plane the point lies
        // on.
        double perp = Math.Abs(SignedDistance(p));
        // Max(1e-12, ...) guards against division by zero. With RowCos (1,0,0), ColSpacing 0.5 and
        // dx 10, a = 20. For points in the plane and orthonormal cosines this inverts
        // PixelToPatient.
        double a = (dx * RowCos[0] + dy * RowCos[1] + dz * RowCos[2]) / Math.Max(1e-12, ColSpacing);
        double b = (dx * ColCos[0] + dy * ColCos[1] + dz * ColCos[2]) / Math.Max(1e-12, RowSpacing);
        return (a, b, perp);
    }

    /// <summary>
    /// Both outputs stay null when the tag is absent or unparseable.
    /// </summary>
    private static void ReadPatientOrientation(DicomDataset ds, out string? oRow, out string? oCol)
    {
        oRow = oCol = null;
        try
        {
            string[]? vals = ds.GetValues<string>(DicomTag.PatientOrientation);
            if (vals != null && vals.Length >= 1) oRow = Normalize(vals[0]);
            if (vals != null && vals.Length >= 2) oCol = Normalize(vals[1]);
            // Returns only if at least one label came through. Otherwise the raw string is tried
            // with a wider set of separators.
            if (oRow != null || oCol != null) return;
        }
        catch { }

        try
        {
            string? raw = ds.GetString(DicomTag.PatientOrientation);
            if (string.IsNullOrWhiteSpace(raw)) return;
            // Empty entries are removed, so "A, F" splits into two parts rather than three.
            string[] parts = raw.Split(new[] { '\\', '/', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1) oRow = Normalize(parts[0]);
            if (parts.Length >= 2) oCol = Normalize(parts[1]);
        }
        catch { }
    }

    /// <summary>
    /// Trims and uppercases the text, then maps known prefixes to canonical labels. The first
    /// matching check wins, so the order of the checks matters.
    /// </summary>
    private static string? Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        string t = s.Trim().ToUpperInvariant();
        if (t.StartsWith(StringTable.GetStringSegment022())) return StringTable.GetStringSegment022();
        if (t.StartsWith(StringTable.GetStringSegment024())) return StringTable.GetStringSegment024();
        if (t.StartsWith(StringTable.GetStringSegment186())) return StringTable.GetStringSegment186();
        if (t.StartsWith(StringTable.GetStringSegment187())) return StringTable.GetStringSegment187();
        // Two different prefixes fold into the same canonical label here and on the next line.
        if (t.StartsWith(StringTable.GetStringSegment188()) || t.StartsWith(StringTable.GetStringSegment173())) return StringTable.GetStringSegment173();
        if (t.StartsWith(StringTable.GetStringSegment189()) || t.StartsWith(StringTable.GetStringSegment190())) return StringTable.GetStringSegment190();
        if (t.StartsWith(StringTable.GetStringSegment191())) return StringTable.GetStringSegment191();
        if (t.StartsWith(StringTable.GetStringSegment192())) return StringTable.GetStringSegment192();
        // Further prefixes fold into the same labels that the two checks above return.
        if (t.StartsWith(StringTable.GetStringSegment108())) return StringTable.GetStringSegment173();
        if (t.StartsWith(StringTable.GetStringSegment193())) return StringTable.GetStringSegment190();
        // Unrecognized text is cut to its first character: "XYZ" gives "X".
        return t.Length > 0 ? t.Substring(0, 1) : null;
    }

    /// <summary>Dominant anatomical axis label of a patient-space direction vector.</summary>
    public static string DominantAxisLabel(double x, double y, double z)
    {
        // The largest absolute component picks the axis, and its sign picks one of that axis's two
        // labels. Ties go to x, then y. A zero vector gives the positive-x label.
        double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
        if (ax >= ay && ax >= az) return x >= 0 ? StringTable.GetStringSegment024() : StringTable.GetStringSegment022();
        if (ay >= ax && ay >= az) return y >= 0 ? StringTable.GetStringSegment187() : StringTable.GetStringSegment186();
        return z >= 0 ? StringTable.GetStringSegment173() : StringTable.GetStringSegment190();
    }

    /// <summary>
    /// Orientation labels of the displayed row and column directions after the
    /// given flips and quarter-turn rotation, from patient geometry when valid,
    /// otherwise from PatientOrientation. Null when neither is available.
    /// </summary>
    public static (string row, string col)? ComputeLabels(ImagePlane? geom, bool flipH, bool flipV, int rotate)
    {
        // Normalizes the angle to a quarter-turn count. -90 becomes 270 and gives 3; 450 gives 1;
        // integer division turns 45 into 0.
        int rotation = ((rotate % 360) + 360) % 360 / 90;
        if (geom != null && geom.Valid)
        {
            double rx = geom.RowCos[0], ry = geom.RowCos[1], rz = geom.RowCos[2];
            double cx = geom.ColCos[0], cy = geom.ColCos[1], cz = geom.ColCos[2];
            // Flips negate the row or column direction before any rotation is applied.
            if (flipH) { rx = -rx; ry = -ry; rz = -rz; }
            if (flipV) { cx = -cx; cy = -cy; cz = -cz; }
            // Each quarter turn maps (row, col) to (-col, row). Row (1,0,0) and column (0,1,0)
            // become row (0,-1,0) and column (1,0,0).
            for (int i = 0; i < rotation; i++)
            {
                double nx = -cx, ny = -cy, nz = -cz;
                cx = rx; cy = ry; cz = rz;
                rx = nx; ry = ny; rz = nz;
            }
            return (DominantAxisLabel(rx, ry, rz), DominantAxisLabel(cx, cy, cz));
        }

        // The label fallback needs a row label. A missing column label is replaced by a default
        // string.
        if (!string.IsNullOrEmpty(geom?.PatientOrientRow))
        {
            string rOrient = geom!.PatientOrientRow!;
            string cOrient = geom.PatientOrientCol ?? StringTable.GetStringSegment019();
            // A flip passes the label through ToLabel. Text that is not one of ToLabel's
            // single-letter cases passes through unchanged.
            if (flipH) rOrient = ToLabel(rOrient);
            if (flipV) cOrient = ToLabel(cOrient);
            // Mirrors the vector rotation: the new row is ToLabel of the old column, and the new
            // column is the old row.
            for (int i = 0; i < rotation; i++)
            {
                string t = ToLabel(cOrient);
                cOrient = rOrient;
                rOrient = t;
            }
            return (rOrient, cOrient);
        }

        // Reached when geom is null, or invalid with no row label.
        return null;
    }

    /// <summary>
    /// Picks the flips and quarter-turn rotation that bring this slice's anatomy
    /// to a conventional display orientation; the given presets are kept when no
    /// better orientation can be derived.
    /// </summary>
    public static (bool flipH, bool flipV, int rotate) FindBestOrientation(ImagePlane? geom, bool flipH = false, bool flipV = false, int rotate = 0)
    {
        (bool flipH, int rotate)? anchor = null;
        // First pass: unrotated, no vertical flip, trying flipH false before true. The first
        // setting whose row label matches becomes the anchor.
        foreach (bool h in new[] { false, true })
        {
            (string row, string col)? labels = ComputeLabels(geom, h, false, 0);
            if (labels?.row == StringTable.GetStringSegment024())
            {
                anchor = (h, 0);
                break;
            }
        }

        // Otherwise tries 90 and 270 degrees with both flipH values. Each matching candidate is
        // scored by ToLabel of its column label: 2 for one label, 1 for an IsAnteriorAxis label,
        // else 0. Strict > keeps the earliest candidate among ties.
        if (!anchor.HasValue)
        {
            int bestScore = -1;
            foreach (int rot in new[] { 90, 270 })
            {
                foreach (bool h in new[] { false, true })
                {
                    (string row, string col)? labels = ComputeLabels(geom, h, false, rot);
                    if (labels?.row != StringTable.GetStringSegment024())
                    {
                        continue;
                    }
                    string opposite = ToLabel(labels.Value.col);
                    int score = opposite == StringTable.GetStringSegment173() ? 2 : IsAnteriorAxis(opposite) ? 1 : 0;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        anchor = (h, rot);
                    }
                }
            }
        }

        // The caller's presets survive unless an anchor was found. An anchor always resets flipV
        // to false.
        bool outFlipH = flipH;
        bool outFlipV = flipV;
        int outRotate = rotate;
        if (anchor.HasValue)
        {
            outFlipH = anchor.Value.flipH;
            outFlipV = false;
            outRotate = anchor.Value.rotate;
        }

        (string row, string col)? current = ComputeLabels(geom, outFlipH, outFlipV, outRotate);
        // A second stage runs only when the current column label is not an IsPosteriorAxis label.
        // It looks for a setting whose column label is one.
        if (current.HasValue && !IsPosteriorAxis(current.Value.col))
        {
            (bool flipH, bool flipV, int rotate)? best = null;
            int bestCost = int.MaxValue;
            // keepRow holds the current row label fixed. preferSuperior applies only with valid
            // geometry when the row label is anterior or posterior, and instead aims for one
            // particular row label.
            bool keepRow = anchor.HasValue || IsAnteriorAxis(current.Value.col);
            bool preferSuperior = !keepRow && geom != null && geom.Valid
                && (IsPosteriorAxis(current.Value.row) || IsAnteriorAxis(current.Value.row));
            if (keepRow || preferSuperior)
            {
                // Enumerates all 16 settings in rotation, then h, then v order. Strict < keeps the
                // first of equal cost.
                foreach (int rot in new[] { 0, 90, 180, 270 })
                {
                    foreach (bool h in new[] { false, true })
                    {
                        foreach (bool v in new[] { false, true })
                        {
                            (string row, string col)? candidate = ComputeLabels(geom, h, v, rot);
                            if (!candidate.HasValue || !IsPosteriorAxis(candidate.Value.col))
                            {
                                continue;
                            }
                            int cost;
                            if (keepRow)
                            {
                                if (candidate.Value.row != current.Value.row)
                                {
                                    continue;
                                }
                                // Changing rotation costs 10 and each changed flip costs 1. From
                                // (0°, no flips), candidate (0°, v) costs 1, and any 90° candidate
                                // costs at least 10.
                                cost = (rot == outRotate ? 0 : 10) + (h != outFlipH ? 1 : 0) + (v != outFlipV ? 1 : 0);
                            }
                            else
                            {
                                // Cost is the row label (100 unless it matches), then rotation (0°
                                // costs 0, 90°/270° cost 10, 180° costs 20), then 1 per flip. A
                                // 180° candidate with h and a matching row costs 21.
                                int rowCost = candidate.Value.row == StringTable.GetStringSegment190() ? 0 : 100;
                                int rotCost = rot == 0 ? 0 : rot == 180 ? 2 : 1;
                                cost = rowCost + rotCost * 10 + (h ? 1 : 0) + (v ? 1 : 0);
                            }
                            if (cost < bestCost)
                            {
                                bestCost = cost;
                                best = (h, v, rot);
                            }
                        }
                    }
                }
            }
            // If no candidate qualifies, the first-stage result stands.
            if (best.HasValue)
            {
                outFlipH = best.Value.flipH;
                outFlipV = best.Value.flipV;
                outRotate = best.Value.rotate;
            }
        }

        return (outFlipH, outFlipV, outRotate);
    }

    /// <summary>
    /// Matches either of two labels. Null or any other text returns false.
    /// </summary>
    public static bool IsPosteriorAxis(string? label)
    {
        return label == StringTable.GetStringSegment186() || label == StringTable.GetStringSegment191();
    }

    public static bool IsAnteriorAxis(string? label)
    {
        return label == StringTable.GetStringSegment187() || label == StringTable.GetStringSegment192();
    }

    /// <summary>Side labels (left edge, right edge) for the displayed slice.</summary>
    public static (string left, string right) ResolveLabels(ImagePlane? geom, bool flipH, bool flipV, int rotate)
    {
        // Defaults used when ComputeLabels yields no labels.
        string left = StringTable.GetStringSegment022();
        string right = StringTable.GetStringSegment024();
        (string row, string col)? labels = ComputeLabels(geom, flipH, flipV, rotate);
        if (labels.HasValue)
        {
            // The right edge takes the row label; the left edge takes its ToLabel form.
            right = labels.Value.row;
            left = ToLabel(right);
        }
        else
        {
            // Without labels, flipH and a 180° rotation each swap the defaults, so together they
            // cancel. 90° and 270° leave them unchanged.
            if (flipH)
            {
                string t = right;
                right = left;
                left = t;
            }
            if (((rotate % 360) + 360) % 360 == 180)
            {
                string t = right;
                right = left;
                left = t;
            }
        }
        // Both edges pass through GetOppositeLabel before returning.
        return (GetOppositeLabel(left), GetOppositeLabel(right));
    }

    /// <summary>
    /// Four specific labels map to other strings. Anything else is returned unchanged.
    /// </summary>
    public static string GetOppositeLabel(string label)
    {
        if (label == StringTable.GetStringSegment186()) return StringTable.GetStringSegment191();
        if (label == StringTable.GetStringSegment187()) return StringTable.GetStringSegment192();
        if (label == StringTable.GetStringSegment173()) return StringTable.GetStringSegment194();
        if (label == StringTable.GetStringSegment190()) return StringTable.GetStringSegment195();
        return label;
    }

    /// <summary>
    /// Maps the single-letter codes below to label strings. Any other input, including an already
    /// expanded label, is returned as is.
    /// </summary>
    public static string ToLabel(string label)
    {
        switch (label)
        {
            case "L": return StringTable.GetStringSegment022();
            case "R": return StringTable.GetStringSegment024();
            case "A": return StringTable.GetStringSegment187();
            case "P": return StringTable.GetStringSegment186();
            case "H": return StringTable.GetStringSegment189();
            case "F": return StringTable.GetStringSegment188();
            case "S": return StringTable.GetStringSegment190();
            case "I": return StringTable.GetStringSegment173();
            case "V": return StringTable.GetStringSegment192();
            case "D": return StringTable.GetStringSegment191();
            default: return label;
        }
    }
}
