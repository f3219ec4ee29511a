using Dialogs;
using FellowOakDicom;
using Resources;

namespace Imaging;

/// <summary>
/// Reads what a retrieved Basic Text SR report carries besides its private payload.
/// </summary>
internal static class ReportRetrieval
{
    /// <summary>
    /// The creator's name from the SR content tree: the PNAME item that ReportDicom.BuildReportFile
    /// writes with the creator concept code. Null when the report has no such item.
    /// </summary>
    public static string ReadCreatorName(DicomDataset dataset)
    {
        if (!dataset.TryGetSequence(DicomTag.ContentSequence, out var content))
            return null;
        foreach (var item in content.Items)
        {
            if (item.GetSingleValueOrDefault(DicomTag.ValueType, StringTable.GetString15()) != StringTable.pbg()
                || !item.TryGetSequence(DicomTag.ConceptNameCodeSequence, out var code) || code.Items.Count == 0
                || code.Items[0].GetSingleValueOrDefault(DicomTag.CodeValue, StringTable.GetString15()) != StringTable.oop())
                continue;
            var name = DicomTextRecovery.ReadBestString(item, DicomTag.PersonName).Replace('^', ' ').Trim();
            return name.Length > 0 ? name : null;
        }
        return null;
    }

    /// <summary>
    /// Deletes the retrieved report copies of a study from the report inbox, so the next lookup
    /// retrieves the stored version again. Files that cannot be read are left alone.
    /// </summary>
    public static void RemoveCached(string studyUid)
    {
        if (string.IsNullOrEmpty(studyUid) || !Directory.Exists(ReportDicom.InboxDir))
            return;
        foreach (string path in Directory.EnumerateFiles(ReportDicom.InboxDir))
        {
            try
            {
                if (DicomFile.Open(path).Dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, StringTable.GetString15()) == studyUid)
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
