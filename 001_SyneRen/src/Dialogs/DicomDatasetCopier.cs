/*
 * Copies chosen DICOM tags from one dataset to another. Each tag is first copied as a whole item;
 * when the target rejects it, the tag is copied as text cut down to plain digits for date, time
 * and date-time tags. CopyTags drives the copy, SetNormalizedTag writes the text with one further
 * fallback, and NormalizeValue does the reshaping. Every failure is swallowed, so a tag can end up
 * with the GetString15 text or stay as it was.
 */
using System;
using System.Linq;
using FellowOakDicom;
using Resources;

namespace Dialogs;

internal static class DicomDatasetCopier
{
    public static void CopyTags(DicomDataset source, DicomDataset target, params DicomTag[] tags)
    {
        foreach (DicomTag tag in tags)
        {
            // Tags the source lacks are skipped, so the target keeps whatever it already holds for
            // them.
            if (!source.Contains(tag))
            {
                continue;
            }
            try
            {
                target.AddOrUpdate(source.GetDicomItem<DicomItem>(tag));
                continue;
            }
            catch
            {
            }
            // If GetString also fails, the GetString15 text is what gets normalized and written.
            string value = StringTable.GetString15();
            try
            {
                value = source.GetString(tag);
            }
            catch
            {
            }
            SetNormalizedTag(target, tag, value);
        }
    }

    public static void SetNormalizedTag(DicomDataset dataset, DicomTag tag, string value)
    {
        string normalized = NormalizeValue(tag, value ?? StringTable.GetString15());
        try
        {
            dataset.AddOrUpdate<string>(tag, new[] { normalized });
        }
        catch
        {
            try
            {
                dataset.AddOrUpdate<string>(tag, new[] { StringTable.GetString15() });
            }
            catch
            {
            }
        }
    }

    public static string NormalizeValue(DicomTag tag, string value)
    {
        value = value.Trim();
        // Only the first VR listed in the dictionary picks a branch; any other VR returns the
        // trimmed text as it is.
        DicomVR vr = tag.DictionaryEntry.ValueRepresentations.FirstOrDefault();
        if (vr == DicomVR.DA)
        {
            string digits = new string(value.Where(char.IsDigit).ToArray());
            if (digits.Length < 8)
            {
                return StringTable.GetString15();
            }
            return digits.Substring(0, 8);
        }
        if (vr == DicomVR.TM)
        {
            // TM cuts the fraction first: 12:34:56.789 becomes 12:34:56, its digits are 123456,
            // and up to six are kept; a single digit gives the GetString15 text.
            string digits = new string(value.Split('.')[0].Where(char.IsDigit).ToArray());
            if (digits.Length < 2)
            {
                return StringTable.GetString15();
            }
            return digits.Substring(0, Math.Min(6, digits.Length));
        }
        if (vr == DicomVR.DT)
        {
            string digits = new string(value.Where(char.IsDigit).ToArray());
            if (digits.Length < 8)
            {
                return StringTable.GetString15();
            }
            // DT keeps its fraction digits in the count, so with 17 digits only the first 14
            // survive.
            return digits.Substring(0, Math.Min(14, digits.Length));
        }
        return value;
    }
}
