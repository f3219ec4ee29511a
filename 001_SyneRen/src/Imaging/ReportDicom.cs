/*
 * Writes and reads report versions on the remote archive as Basic Text SR instances.
 * StoreReportAsync picks the version and series UID, BuildReportFile turns the report into a
 * dataset, and the dataset is sent through ExportFileValidator. Reading starts with
 * FindLatestReportAsync, which runs C-FIND queries through RunFindAsync and ranks the hits with
 * CompareInstances. SendReportAsync then moves the chosen instance into InboxDir, and
 * ReadReportMetadata parses the file that arrives. The version is stored twice, in InstanceNumber
 * and in a compressed JSON payload in a private tag, and the reader prefers the payload so it can
 * restore full documents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dialogs;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Resources;

namespace Imaging;

/// <summary>
/// Basic Text SR report storage on the remote archive:
///  - Save builds a SR instance linked to the study and sends it to the remote AE.
///  - Load queries the report series, moves the newest instance into the inbox and parses the saved payload.
/// </summary>
internal static class ReportDicom
{
    public const string ReportTitle = "ZalvoDex Report";
    private const string ReportTitleUpper = "ZALVODEX REPORT";
    private const int ReservedLimit = 10;
    /// <summary>
    /// Inbox folder under the shared temp root. It is computed on every access, and both
    /// SendReportAsync and BuildInboxPath build file paths inside it, so a moved instance and the
    /// path the caller waits on agree.
    /// </summary>
    public static string InboxDir => Path.Combine(TempFolders.TempRoot, StringTable.pau());

    /// <summary>
    /// Only host and AE title are checked here; the port, TLS flag and local AE title are used as
    /// they are.
    /// </summary>
    public static bool IsRemoteConfigured(ClientSettings settings)
    {
        return !string.IsNullOrWhiteSpace(settings.RemoteHost) && !string.IsNullOrWhiteSpace(settings.RemoteAeTitle);
    }

    /// <summary>
    /// Returns (success, localized message, saved report). The report is returned only on success,
    /// and it is the same object passed in after its Version, SeriesInstanceUid, SopInstanceUid and
    /// SavedAt have been changed. Every failure path returns null in the third slot and a message
    /// instead of throwing, except cancellation or errors raised before the try blocks.
    /// </summary>
    public static async Task<(bool, string, ReportInstance)> StoreReportAsync(StudyViewModel study, ReportInstance report, InstanceRef head, string knownSeriesUid, CancellationToken cancellationToken = default)
    {
        ClientSettings settings = ClientSettings.Load();
        if (!IsRemoteConfigured(settings))
        {
            return (false, Localizer.Choose(StringTable.rnd(), StringTable.rne()), null);
        }
        if (string.IsNullOrWhiteSpace(study.StudyInstanceUid))
        {
            return (false, Localizer.Choose(StringTable.rnf(), StringTable.rng()), null);
        }
        // The new version is always above the newest stored one. With head at version 3 and
        // report.Version at 1, this saves version 4. With no head and a Version of 0, it saves 1.
        report.Version = Math.Max(report.Version, (head?.Version ?? 0) + 1);
        // Series choice order: the newest stored instance's series, then the caller's known
        // series, then the UID derived from the study. All versions of a study stay in one series,
        // and FindLatestReportAsync also searches the derived UID when no report exists yet.
        report.SeriesInstanceUid = head?.SeriesUid ?? knownSeriesUid ?? HashToUid(study.StudyInstanceUid);
        // A new SOP Instance UID is made on every save, so each version is a separate instance and
        // older versions are not overwritten.
        report.SopInstanceUid = ExportFileValidator.CreateUid(StringTable.GetString286(), study.StudyInstanceUid);
        report.SavedAt = DateTime.Now.ToString(StringTable.lns());
        DicomFile dicomFile;
        // An exception while building the dataset, for example from reading the local source file
        // or encoding values, becomes a failure tuple with the exception message appended.
        try
        {
            dicomFile = BuildReportFile(study, report);
        }
        catch (Exception ex)
        {
            Exception ex2 = ex;
            return (false, Localizer.Choose(StringTable.rnh(), StringTable.rni()) + ex2.Message, null);
        }
        string errorMessage;
        string actualSop;
        try
        {
            (errorMessage, actualSop) = await ExportFileValidator.SendAsync(settings, dicomFile.Dataset, report.SopInstanceUid, cancellationToken);
            // The remote side may report a SOP Instance UID other than the one generated above, so
            // the returned value replaces it and is what the caller gets back in report.
            report.SopInstanceUid = actualSop;
        }
        catch (Exception ex3)
        {
            Exception ex4 = ex3;
            return (false, Localizer.Choose(StringTable.qjc(), StringTable.rnj()) + ex4.Message, null);
        }
        // A non-null error from SendAsync means the store was not accepted; the message wraps that
        // error between two localized fragments.
        if (errorMessage != null)
        {
            return (false, Localizer.Choose(StringTable.qjc(), StringTable.rnj()) + errorMessage + Localizer.Choose(StringTable.rnk(), StringTable.rnl()), null);
        }
        // Logging failures are swallowed so that a store that has already succeeded is never
        // reported as failed.
        try
        {
            string koSuffix = (report.Deleted ? StringTable.mqn() : StringTable.rnn());
            string enSuffix = (report.Deleted ? StringTable.rnp() : StringTable.rno());
            DiagnosticLog.WriteLog(StringTable.rnm(), Localizer.Choose($"{StringTable.rdz()}{report.Version}{StringTable.GetString181()}{koSuffix}", $"{StringTable.rdz()}{report.Version}{StringTable.GetString181()}{enSuffix}"));
        }
        catch
        {
        }
        return (true, Localizer.Choose($"{StringTable.rnq()}{report.Version}{StringTable.GetString153()}", $"{StringTable.rnr()}{report.Version}{StringTable.GetString153()}"), report);
    }

    /// <summary>
    /// Builds the SR dataset. Patient and study identity comes first from a local image file of the
    /// study, then from the view model for any blank tag. Report content goes into the SR content
    /// tree as plain text, and the full report goes into a private-tag payload that
    /// ReadReportMetadata decodes first.
    /// </summary>
    private static DicomFile BuildReportFile(StudyViewModel study, ReportInstance report)
    {
        DicomDataset dicomDataset = new DicomDataset();
        dicomDataset.AddOrUpdate(DicomTag.SpecificCharacterSet, StringTable.ozw());
        // Tags copied from a real instance take priority. SetIfEmpty below only fills tags that
        // are still missing or blank after this copy.
        DicomDataset dicomDataset2 = LoadSourceDataset(study);
        if (dicomDataset2 != null)
        {
            CopyTags(dicomDataset2, dicomDataset, DicomTag.PatientName, DicomTag.PatientID, DicomTag.PatientBirthDate, DicomTag.PatientSex, DicomTag.StudyInstanceUID, DicomTag.StudyDate, DicomTag.StudyTime, DicomTag.AccessionNumber, DicomTag.ReferringPhysicianName, DicomTag.StudyID, DicomTag.StudyDescription);
        }
        SetIfEmpty(dicomDataset, DicomTag.PatientName, study.PatientName);
        SetIfEmpty(dicomDataset, DicomTag.PatientID, study.PatientId);
        SetIfEmpty(dicomDataset, DicomTag.StudyInstanceUID, study.StudyInstanceUid);
        SetIfEmpty(dicomDataset, DicomTag.StudyDate, study.StudyDate);
        SetIfEmpty(dicomDataset, DicomTag.StudyDescription, study.StudyDescription);
        // These six tags are added with a fixed value only when absent, so every stored instance
        // carries them even when no local source file could be read.
        DicomTag[] array = new DicomTag[6]
        {
            DicomTag.PatientBirthDate,
            DicomTag.PatientSex,
            DicomTag.StudyTime,
            DicomTag.AccessionNumber,
            DicomTag.ReferringPhysicianName,
            DicomTag.StudyID
        };
        foreach (DicomTag dicomTag in array)
        {
            if (!dicomDataset.Contains(dicomTag))
            {
                dicomDataset.Add(dicomTag, StringTable.GetString15());
            }
        }
        DateTime dateTime = DateTime.Now;
        // The SOP class is fixed to Basic Text SR Storage. Modality, SeriesNumber and
        // SeriesDescription use the same constants that FindReportSeriesAsync and IsReportSeries
        // compare against, so changing them here hides new reports from those searches.
        dicomDataset.AddOrUpdate(DicomTag.SOPClassUID, DicomUID.BasicTextSRStorage);
        dicomDataset.AddOrUpdate(DicomTag.SOPInstanceUID, report.SopInstanceUid);
        dicomDataset.AddOrUpdate(DicomTag.Modality, StringTable.pav());
        dicomDataset.AddOrUpdate(DicomTag.SeriesInstanceUID, report.SeriesInstanceUid);
        dicomDataset.AddOrUpdate(DicomTag.SeriesNumber, StringTable.paw());
        dicomDataset.AddOrUpdate(DicomTag.SeriesDescription, StringTable.pax());
        dicomDataset.AddOrUpdate(DicomTag.Manufacturer, StringTable.obc());
        dicomDataset.AddOrUpdate(DicomTag.ManufacturerModelName, StringTable.GetString12());
        // InstanceNumber carries the report version. FindInstancesAsync and ReadReportMetadata
        // parse it back, and CompareInstances ranks on it first.
        dicomDataset.AddOrUpdate(DicomTag.InstanceNumber, report.Version.ToString());
        dicomDataset.AddOrUpdate(DicomTag.ContentDate, dateTime.ToString(StringTable.mse()));
        dicomDataset.AddOrUpdate(DicomTag.ContentTime, dateTime.ToString(StringTable.pae()));
        dicomDataset.AddOrUpdate(DicomTag.InstanceCreationDate, dateTime.ToString(StringTable.mse()));
        dicomDataset.AddOrUpdate(DicomTag.InstanceCreationTime, dateTime.ToString(StringTable.pae()));
        dicomDataset.AddOrUpdate(DicomTag.CompletionFlag, StringTable.pay());
        dicomDataset.AddOrUpdate(DicomTag.VerificationFlag, StringTable.paz());
        // Both sequences are written empty; they are present but carry no items.
        dicomDataset.AddOrUpdate(new DicomSequence(DicomTag.ReferencedPerformedProcedureStepSequence));
        dicomDataset.AddOrUpdate(new DicomSequence(DicomTag.PerformedProcedureCodeSequence));
        dicomDataset.AddOrUpdate(DicomTag.ValueType, StringTable.pba());
        dicomDataset.AddOrUpdate(new DicomSequence(DicomTag.ConceptNameCodeSequence, CreateCode(StringTable.pbb(), StringTable.pbc(), StringTable.pbd())));
        dicomDataset.AddOrUpdate(DicomTag.ContinuityOfContent, StringTable.pbe());
        // The first content item is always the author observer; a blank Author is replaced by a
        // fixed name.
        List<DicomDataset> list = new List<DicomDataset>
        {
            new DicomDataset
            {
                { DicomTag.RelationshipType, StringTable.pbf() },
                { DicomTag.ValueType, StringTable.pbg() },
                {
                    DicomTag.ConceptNameCodeSequence,
                    CreateCode(StringTable.pbh(), StringTable.ocr(), StringTable.pbi())
                },
                {
                    DicomTag.PersonName,
                    string.IsNullOrWhiteSpace(report.Author) ? StringTable.GetString12() : report.Author
                }
            }
        };
        // A creator item is added only for a report that is not deleted and has a non-blank
        // creator, and the creator is trimmed.
        if (!report.Deleted && !string.IsNullOrWhiteSpace(report.Creator))
        {
            list.Add(new DicomDataset
            {
                { DicomTag.RelationshipType, StringTable.pbf() },
                { DicomTag.ValueType, StringTable.pbg() },
                {
                    DicomTag.ConceptNameCodeSequence,
                    CreateCode(StringTable.oop(), StringTable.ooq(), StringTable.pbj())
                },
                { DicomTag.PersonName, report.Creator.Trim() }
            });
        }
        // A deleted report keeps its structure, but its findings text is replaced with a localized
        // fixed notice and its impression with a fixed value. The rich documents are still written
        // to the private payload below.
        string text = ((!report.Deleted) ? FlowDocumentConverter.ToPlainText(report.Findings) : Localizer.Choose(StringTable.pbk(), StringTable.pbl()));
        string text2 = (report.Deleted ? StringTable.GetString15() : FlowDocumentConverter.ToPlainText(report.Impression));
        list.Add(CreateTextContainer(StringTable.pbm(), StringTable.mzf(), StringTable.pbn(), StringTable.pbo(), text));
        // The impression container is written only when its plain text is not blank. The findings
        // container is always written, even when empty.
        if (!string.IsNullOrWhiteSpace(text2))
        {
            list.Add(CreateTextContainer(StringTable.pbp(), StringTable.pbq(), StringTable.pbr(), StringTable.pbs(), text2));
        }
        dicomDataset.AddOrUpdate(new DicomSequence(DicomTag.ContentSequence, list.ToArray()));
        // The metadata mirrors the report, including the Calc value and the rich Findings and
        // Impression documents, which have no place in the plain-text SR tree. A deleted report's
        // creator is cleared here as well.
        ReportMetadata metadata = new ReportMetadata
        {
            Author = report.Author,
            Creator = (report.Deleted ? StringTable.GetString15() : (report.Creator?.Trim() ?? StringTable.GetString15())),
            SavedAt = report.SavedAt,
            Version = report.Version,
            Calc = report.Calc,
            Deleted = report.Deleted,
            Findings = report.Findings,
            Impression = report.Impression
        };
        // Private element 0x0071,xx01 is reserved under the named private creator. DecodeMetadata
        // repeats the same lookup, so the creator string and element number must stay identical in
        // both places.
        DicomPrivateCreator privateCreator = DicomDictionary.Default.GetPrivateCreator(StringTable.pbt());
        DicomTag privateTag = dicomDataset.GetPrivateTag(new DicomTag(113, 1, privateCreator));
        dicomDataset.AddOrUpdate(new DicomUnlimitedText(privateTag, EncodeMetadata(metadata)));
        return new DicomFile(dicomDataset);
    }

    /// <summary>
    /// Creates a container item linked to a single nested text item. The outer code names the
    /// section and the inner code labels the text. ReadReportMetadata matches the impression
    /// section by the inner meaning passed here.
    /// </summary>
    private static DicomDataset CreateTextContainer(string conceptCode, string conceptMeaning, string textCode, string textMeaning, string text)
    {
        return new DicomDataset
        {
            {
                DicomTag.RelationshipType,
                StringTable.pbu()
            },
            { DicomTag.ValueType, StringTable.pba() },
            {
                DicomTag.ConceptNameCodeSequence,
                CreateCode(conceptCode, StringTable.ocr(), conceptMeaning)
            },
            {
                DicomTag.ContinuityOfContent,
                StringTable.pbe()
            },
            {
                DicomTag.ContentSequence,
                new DicomDataset[1]
                {
                    new DicomDataset
                    {
                        {
                            DicomTag.RelationshipType,
                            StringTable.pbu()
                        },
                        {
                            DicomTag.ValueType,
                            StringTable.pbv()
                        },
                        {
                            DicomTag.ConceptNameCodeSequence,
                            CreateCode(textCode, StringTable.ocr(), textMeaning)
                        },
                        {
                            DicomTag.TextValue,
                            text
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds one code item from value, coding scheme designator and meaning, for use inside a
    /// ConceptNameCodeSequence.
    /// </summary>
    private static DicomDataset CreateCode(string value, string scheme, string meaning)
    {
        return new DicomDataset
        {
            {
                DicomTag.CodeValue,
                value
            },
            {
                DicomTag.CodingSchemeDesignator,
                scheme
            },
            {
                DicomTag.CodeMeaning,
                meaning
            }
        };
    }

    /// <summary>
    /// Returns the newest report instance of the study, or null when none is found. A known series
    /// UID skips the series-level C-FIND. Query failures or timeouts are not caught here and reach
    /// the caller.
    /// </summary>
    public static async Task<InstanceRef> FindLatestReportAsync(ClientSettings settings, string studyUid, string patientId, string knownSeriesUid, CancellationToken cancellationToken = default)
    {
        List<string> list = new List<string>();
        if (!string.IsNullOrWhiteSpace(knownSeriesUid))
        {
            list.Add(knownSeriesUid);
        }
        else
        {
            List<string> list2 = list;
            list2.AddRange(await FindReportSeriesAsync(settings, studyUid, patientId, cancellationToken));
        }
        // The derived series UID is always searched too, so reports saved before any series was
        // known are still found.
        string newUid = HashToUid(studyUid);
        if (!list.Contains(newUid))
        {
            list.Add(newUid);
        }
        InstanceRef latest = null;
        // Series are queried one after another. The winner across all of them is the instance
        // CompareInstances ranks highest.
        foreach (string item in list)
        {
            List<InstanceRef> list3 = await FindInstancesAsync(settings, studyUid, item, patientId, cancellationToken);
            foreach (InstanceRef item2 in list3)
            {
                if (latest == null || CompareInstances(item2, latest) > 0)
                {
                    latest = item2;
                }
            }
        }
        return latest;
    }

    /// <summary>
    /// Maps a study UID to a fixed series UID, so the same trimmed study UID always gives the same
    /// result. The input is hashed with SHA-256 after a fixed prefix is added. Characters outside
    /// ASCII become '?' before hashing.
    /// </summary>
    public static string HashToUid(string studyUid)
    {
        byte[] hashSpan = SHA256.HashData(Encoding.ASCII.GetBytes(StringTable.pbw() + studyUid.Trim()));
        // The first 16 hash bytes go into slots 1..16 of a 17-byte array, and the array is then
        // reversed. BigInteger reads little-endian, so the result is those bytes read big-endian
        // with a zero top byte. That keeps it non-negative and at most 39 decimal digits, below
        // 2^128.
        byte[] array = new byte[17];
        Array.Copy(hashSpan, 0, array, 1, 16);
        Array.Reverse(array);
        return StringTable.pbx() + new BigInteger(array).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ranks by version, then by the concatenated ContentDate+ContentTime string, then by SOP UID,
    /// each compared ordinally. Example: versions 2 and 3 give 3. At equal versions, the later
    /// date-time string wins. A full tie falls to the UID, so the result does not depend on query
    /// order.
    /// </summary>
    private static int CompareInstances(InstanceRef a, InstanceRef b)
    {
        if (a.Version != b.Version)
        {
            return a.Version.CompareTo(b.Version);
        }
        int num = string.CompareOrdinal(a.ContentDate + a.ContentTime, b.ContentDate + b.ContentTime);
        if (num == 0)
        {
            return string.CompareOrdinal(a.SopUid, b.SopUid);
        }
        return num;
    }

    /// <summary>
    /// Series-level C-FIND for the study, narrowed by patient ID when one is given. It returns the
    /// UIDs of series that look like report series, without duplicates and in response order.
    /// </summary>
    private static async Task<List<string>> FindReportSeriesAsync(ClientSettings settings, string studyUid, string patientId, CancellationToken cancellationToken)
    {
        List<string> list = new List<string>();
        DicomCFindRequest q = new DicomCFindRequest(DicomQueryRetrieveLevel.Series);
        q.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.rds());
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            q.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
        }
        q.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
        q.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, StringTable.GetString15());
        q.Dataset.AddOrUpdate(DicomTag.Modality, StringTable.GetString15());
        q.Dataset.AddOrUpdate(DicomTag.SeriesDescription, StringTable.GetString15());
        q.Dataset.AddOrUpdate(DicomTag.SeriesNumber, StringTable.GetString15());
        // Only pending responses carry matches; the final success or failure response has no
        // dataset to read.
        q.OnResponseReceived += delegate(DicomCFindRequest _, DicomCFindResponse resp)
        {
            if (resp.Status.State == DicomState.Pending && resp.Dataset != null)
            {
                DicomDataset dataset = resp.Dataset;
                string singleValueOrDefault = dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, StringTable.GetString15());
                string singleValueOrDefault2 = dataset.GetSingleValueOrDefault(DicomTag.Modality, StringTable.GetString15());
                string singleValueOrDefault3 = dataset.GetSingleValueOrDefault(DicomTag.SeriesDescription, StringTable.GetString15());
                string singleValueOrDefault4 = dataset.GetSingleValueOrDefault(DicomTag.SeriesNumber, StringTable.GetString15());
                // A series is accepted when its modality matches and either its description or its
                // number matches the values BuildReportFile writes. This is looser than
                // IsReportSeries, which needs both modality and description.
                if (singleValueOrDefault.Length > 0 && singleValueOrDefault2 == StringTable.pav() && (singleValueOrDefault3 == StringTable.pax() || singleValueOrDefault4 == StringTable.paw()) && !list.Contains(singleValueOrDefault))
                {
                    list.Add(singleValueOrDefault);
                }
            }
        };
        await RunFindAsync(settings, q, cancellationToken);
        return list;
    }

    /// <summary>
    /// Image-level C-FIND for one series. Each returned instance with a non-empty SOP UID becomes
    /// an InstanceRef holding its version, content date and content time.
    /// </summary>
    private static async Task<List<InstanceRef>> FindInstancesAsync(ClientSettings settings, string studyUid, string seriesUid, string patientId, CancellationToken cancellationToken)
    {
        List<InstanceRef> list = new List<InstanceRef>();
        DicomCFindRequest q = new DicomCFindRequest(DicomQueryRetrieveLevel.Image);
        q.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.rdr());
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            q.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
        }
        q.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
        q.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid);
        q.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, StringTable.GetString15());
        q.Dataset.AddOrUpdate(DicomTag.InstanceNumber, StringTable.GetString15());
        q.Dataset.AddOrUpdate(DicomTag.ContentDate, StringTable.GetString15());
        q.Dataset.AddOrUpdate(DicomTag.ContentTime, StringTable.GetString15());
        q.OnResponseReceived += delegate(DicomCFindRequest _, DicomCFindResponse resp)
        {
            if (resp.Status.State == DicomState.Pending && resp.Dataset != null)
            {
                DicomDataset dataset = resp.Dataset;
                string singleValueOrDefault = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, StringTable.GetString15());
                if (singleValueOrDefault.Length != 0)
                {
                    // A missing or non-numeric InstanceNumber leaves the version at 0, so such
                    // instances rank below every versioned one.
                    int.TryParse(dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, StringTable.lvh()).Trim(), out var result);
                    list.Add(new InstanceRef(seriesUid, singleValueOrDefault, result, dataset.GetSingleValueOrDefault(DicomTag.ContentDate, StringTable.GetString15()), dataset.GetSingleValueOrDefault(DicomTag.ContentTime, StringTable.GetString15())));
                }
            }
        };
        await RunFindAsync(settings, q, cancellationToken);
        return list;
    }

    /// <summary>
    /// Sends one C-FIND on a new association. The request's handler collects results while
    /// SendAsync runs, so the lists are complete once this returns.
    /// </summary>
    private static async Task RunFindAsync(ClientSettings settings, DicomCFindRequest request, CancellationToken cancellationToken)
    {
        // The configured character set is sent unless it is blank or equals a configured default
        // name, compared without regard to case.
        if (!string.IsNullOrWhiteSpace(settings.CharacterSet) && !string.Equals(settings.CharacterSet, StringTable.pcd(), StringComparison.OrdinalIgnoreCase))
        {
            request.Dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, settings.CharacterSet);
        }
        IDicomClient idc = DicomClientFactory.Create(settings.RemoteHost, settings.RemotePort, settings.UseDicomTls, settings.LocalAeTitle, settings.RemoteAeTitle);
        // PDUs are limited to 16 KiB and association setup to 15 s.
        idc.ServiceOptions.MaxPDULength = 16384u;
        idc.ClientOptions.AssociationRequestTimeoutInMs = 15000;
        await idc.AddRequestAsync(request);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The send is capped at 10 s and still honours the caller's token. Either one ends it with
        // a cancellation exception to the caller.
        linked.CancelAfter(TimeSpan.FromSeconds(10.0));
        await idc.SendAsync(linked.Token);
    }

    /// <summary>
    /// Retrieves one report instance by C-MOVE into the inbox and parses it. Returns (report, fixed
    /// success text) or (null, localized error). Exceptions during the move are turned into an
    /// error message. A local C-STORE listener runs only for the duration of the call.
    /// </summary>
    public static async Task<(ReportInstance, string)> SendReportAsync(InstanceRef instance, string studyUid, string patientId, CancellationToken cancellationToken = default)
    {
        ClientSettings settings = ClientSettings.Load();
        // The file name comes from the sanitized SOP UID. BuildInboxPath yields the same path for
        // a received dataset with that UID, which is how this method finds the moved file.
        string destination = Path.Combine(InboxDir, SanitizeFileName(instance.SopUid) + StringTable.osi());
        // A cached inbox copy is reused only when MatchesFileInstance accepts it for this version. A copy that
        // cannot be parsed falls through to a new retrieve.
        if (ExportFileValidator.MatchesFileInstance(destination, instance.Version.ToString(CultureInfo.InvariantCulture)))
        {
            ReportInstance cached = ReadReportMetadata(destination);
            if (cached != null)
            {
                return (cached, StringTable.GetString15());
            }
        }
        // Created before the move so the received file can be written there.
        Directory.CreateDirectory(InboxDir);
        IDicomServer localServer = null;
        try
        {
            try
            {
                // If the listener cannot be started, for example because the port is busy, the
                // error is swallowed and the move is still attempted.
                localServer = DicomServerFactory.Create<CStoreService>(settings.LocalListenPort);
            }
            catch
            {
                localServer = null;
            }
            // The move destination is the local AE title, so the archive must know that AE and
            // route it to LocalListenPort for the file to arrive.
            DicomCMoveRequest request = new DicomCMoveRequest(settings.LocalAeTitle, studyUid, instance.SeriesUid, instance.SopUid);
            if (!string.IsNullOrWhiteSpace(patientId))
            {
                request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
            }
            string moveError = null;
            // Only a Failure status is recorded. It is used solely to explain a missing file;
            // pending or warning responses are ignored.
            request.OnResponseReceived += delegate(DicomCMoveRequest _, DicomCMoveResponse resp)
            {
                if (resp.Status.State == DicomState.Failure)
                {
                    moveError = resp.Status.ToString();
                }
            };
            IDicomClient client = DicomClientFactory.Create(settings.RemoteHost, settings.RemotePort, settings.UseDicomTls, settings.LocalAeTitle, settings.RemoteAeTitle);
            // Uses a larger PDU limit (64 KiB) than queries, and a 20 s overall cap linked to the
            // caller's token.
            client.ServiceOptions.MaxPDULength = 65536u;
            client.ClientOptions.AssociationRequestTimeoutInMs = 15000;
            await client.AddRequestAsync(request);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(TimeSpan.FromSeconds(20.0));
            await client.SendAsync(linked.Token);
            // The stored file may land just after the move response, so existence is polled up to
            // 20 times at 100 ms, about 2 s in all.
            for (int i = 0; (i < 20) && !File.Exists(destination); i++)
            {
                await Task.Delay(100, cancellationToken);
            }
            // With no file, the recorded move failure is reported when there is one; otherwise a
            // generic localized message is returned.
            if (!File.Exists(destination))
            {
                return (null, ((moveError != null) ? $"{Localizer.Choose(StringTable.rmz(), StringTable.rna())}{moveError}" : Localizer.Choose(StringTable.rmx(), StringTable.rmy())));
            }
            ReportInstance report = ReadReportMetadata(destination);
            if (report != null)
            {
                return (report, StringTable.GetString15());
            }
            return (null, Localizer.Choose(StringTable.rnb(), StringTable.rnc()));
        }
        catch (Exception ex3)
        {
            Exception ex4 = ex3;
            return (null, Localizer.Choose(StringTable.rmz(), StringTable.rna()) + ex4.Message);
        }
        finally
        {
            try
            {
                // Disposal errors are ignored so they cannot replace the result already being
                // returned.
                localServer?.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Requires both the report modality and the report series description; a matching series
    /// number alone is not enough here.
    /// </summary>
    public static bool IsReportSeries(DicomDataset dataset)
    {
        return dataset.GetSingleValueOrDefault(DicomTag.Modality, StringTable.GetString15()) == StringTable.pav() && dataset.GetSingleValueOrDefault(DicomTag.SeriesDescription, StringTable.GetString15()) == StringTable.pax();
    }

    /// <summary>
    /// Inbox path for an incoming dataset. A missing SOP UID is replaced by a new GUID, so such
    /// files never overwrite one another.
    /// </summary>
    public static string BuildInboxPath(DicomDataset dataset)
    {
        return Path.Combine(InboxDir, SanitizeFileName(dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, Guid.NewGuid().ToString(StringTable.mzy()))) + StringTable.osi());
    }

    /// <summary>
    /// Parses a stored report file, or returns null on any failure, including open errors. Callers
    /// treat null as an unusable file. UIDs and InstanceNumber are always read. The private payload
    /// is preferred; without it, text is rebuilt from the SR content tree.
    /// </summary>
    public static ReportInstance ReadReportMetadata(string path)
    {
        try
        {
            DicomDataset dataset = DicomFile.Open(path).Dataset;
            ReportInstance report = new ReportInstance
            {
                SopInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, StringTable.GetString15()),
                SeriesInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, StringTable.GetString15()),
                StudyInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, StringTable.GetString15())
            };
            // InstanceNumber gives a starting version, 0 when missing or non-numeric.
            int.TryParse(dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, StringTable.lvh()).Trim(), out var result);
            report.Version = result;
            ReportMetadata metadata = DecodeMetadata(dataset);
            if (metadata != null)
            {
                report.Author = metadata.Author;
                // Creator falls back from the payload to the creator read from the dataset. For a
                // deleted report it then falls back to a fixed value, otherwise to null.
                report.Creator = metadata.Creator ?? ReportRetrieval.ReadCreatorName(dataset) ?? (metadata.Deleted ? StringTable.GetString15() : null);
                report.SavedAt = metadata.SavedAt;
                report.Calc = metadata.Calc;
                report.Deleted = metadata.Deleted;
                report.Findings = metadata.Findings ?? new Document();
                report.Impression = metadata.Impression ?? new Document();
                // The larger of the payload version and InstanceNumber wins; a payload version of
                // 0 or less is ignored.
                if (metadata.Version > 0)
                {
                    report.Version = Math.Max(report.Version, metadata.Version);
                }
                return report;
            }
            // Fallback for instances without a readable payload. Each top-level content item is
            // classified by its concept meaning and value type.
            string text = StringTable.GetString15();
            string text2 = StringTable.GetString15();
            foreach (DicomDataset item in dataset.GetSequence(DicomTag.ContentSequence).Items)
            {
                string text3 = GetConceptName(item);
                // Items with the person-name value type used by BuildReportFile set Author. DICOM
                // '^' component separators become spaces. When several such items exist, the last
                // one wins.
                if (item.GetSingleValueOrDefault(DicomTag.ValueType, StringTable.GetString15()) == StringTable.pbg())
                {
                    report.Author = DicomTextRecovery.ReadBestString(item, DicomTag.PersonName).Replace('^', ' ').Trim();
                }
                string text4 = CollectText(item);
                // A concept meaning that starts with the impression label, ignoring case, goes to
                // the impression. Any other non-empty text goes to the findings.
                if (text3.StartsWith(StringTable.pbs(), StringComparison.OrdinalIgnoreCase))
                {
                    text2 += text4;
                }
                else if (text4.Length > 0)
                {
                    text += text4;
                }
            }
            report.Creator = ReportRetrieval.ReadCreatorName(dataset);
            report.Findings = Document.FromText(text);
            report.Impression = Document.FromText(text2);
            string singleValueOrDefault = dataset.GetSingleValueOrDefault(DicomTag.ContentDate, StringTable.GetString15());
            string singleValueOrDefault2 = dataset.GetSingleValueOrDefault(DicomTag.ContentTime, StringTable.GetString15());
            // SavedAt is rebuilt only when ContentDate has at least 8 characters. It is cut into
            // 4-2-2 digit parts joined by fixed separators, followed by FormatTime of ContentTime.
            report.SavedAt = ((singleValueOrDefault.Length < 8) ? StringTable.GetString15() : $"{singleValueOrDefault.Substring(0, 4)}{StringTable.GetString287()}{singleValueOrDefault.Substring(4, 2)}{StringTable.GetString287()}{singleValueOrDefault.Substring(6, 2)}{StringTable.GetString323()}{FormatTime(singleValueOrDefault2)}");
            return report;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Meaning of the first concept code. A missing or empty sequence or any read error gives the
    /// fixed default instead of an exception.
    /// </summary>
    private static string GetConceptName(DicomDataset dataset)
    {
        try
        {
            return dataset.GetSequence(DicomTag.ConceptNameCodeSequence).Items[0].GetSingleValueOrDefault(DicomTag.CodeMeaning, StringTable.GetString15());
        }
        catch
        {
            return StringTable.GetString15();
        }
    }

    /// <summary>
    /// Depth-first walk of an item and its ContentSequence children. Each text-type value is
    /// appended with a line break, so nested text comes out in tree order.
    /// </summary>
    private static string CollectText(DicomDataset dataset)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (dataset.GetSingleValueOrDefault(DicomTag.ValueType, StringTable.GetString15()) == StringTable.pbv())
        {
            stringBuilder.AppendLine(DicomTextRecovery.ReadBestString(dataset, DicomTag.TextValue));
        }
        if (dataset.TryGetSequence(DicomTag.ContentSequence, out var result))
        {
            foreach (DicomDataset item in result.Items)
            {
                stringBuilder.Append(CollectText(item));
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Keeps hours and minutes only. Example: "143015" gives "14", a separator, then "30". Input
    /// shorter than 4 characters is returned unchanged.
    /// </summary>
    private static string FormatTime(string time)
    {
        if (time.Length < 4)
        {
            return time;
        }
        return time.Substring(0, 2) + StringTable.GetString324() + time.Substring(2, 2);
    }

    /// <summary>
    /// Payload format: UTF-8 JSON, gzip-compressed, Base64-encoded, behind a fixed prefix that
    /// DecodeMetadata checks.
    /// </summary>
    private static string EncodeMetadata(ReportMetadata metadata)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(metadata);
        using MemoryStream memoryStream = new MemoryStream();
        // The gzip stream must be disposed before ToArray so its final block is flushed. leaveOpen
        // keeps the memory stream readable after that.
        using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionLevel.Optimal, leaveOpen: true))
        {
            gZipStream.Write(bytes);
        }
        return StringTable.pby() + Convert.ToBase64String(memoryStream.ToArray());
    }

    /// <summary>
    /// Reverses EncodeMetadata. It returns null when the tag is missing, the prefix does not match,
    /// or any decoding step fails, which sends ReadReportMetadata to its text fallback.
    /// </summary>
    private static ReportMetadata DecodeMetadata(DicomDataset dataset)
    {
        try
        {
            DicomPrivateCreator privateCreator = DicomDictionary.Default.GetPrivateCreator(StringTable.pbt());
            DicomTag privateTag = dataset.GetPrivateTag(new DicomTag(113, 1, privateCreator));
            if (!dataset.Contains(privateTag))
            {
                return null;
            }
            DicomElement dicomItem = dataset.GetDicomItem<DicomElement>(privateTag);
            // When the private element is read with VR UN, the value is taken from the raw bytes
            // as ASCII; otherwise it is read as a string.
            string text = ((dicomItem.ValueRepresentation == DicomVR.UN) ? Encoding.ASCII.GetString(dicomItem.Buffer.Data) : dataset.GetString(privateTag));
            // Trailing NUL or space padding, used for even value lengths, would otherwise break
            // the prefix check and the Base64 decode.
            text = text.Trim('\0', ' ');
            // After this check, Substring(4) drops the first four characters before Base64
            // decoding.
            if (!text.StartsWith(StringTable.pby(), StringComparison.Ordinal))
            {
                return null;
            }
            using GZipStream gZipStream = new GZipStream(new MemoryStream(Convert.FromBase64String(text.Substring(4))), CompressionMode.Decompress);
            using MemoryStream memoryStream = new MemoryStream();
            gZipStream.CopyTo(memoryStream);
            return JsonSerializer.Deserialize<ReportMetadata>(memoryStream.ToArray());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the dataset of the first instance in the study whose file exists and opens, or null
    /// if none does. Unreadable files are skipped silently.
    /// </summary>
    private static DicomDataset LoadSourceDataset(StudyViewModel study)
    {
        foreach (DicomSeries item in study.Series)
        {
            foreach (DicomInstance item2 in item.Instances)
            {
                if (string.IsNullOrWhiteSpace(item2.FilePath) || !File.Exists(item2.FilePath))
                {
                    continue;
                }
                try
                {
                    // SkipLargeTags avoids loading large values such as pixel data, since only
                    // identity tags are copied from this dataset.
                    return DicomFile.Open(item2.FilePath, FileReadOption.SkipLargeTags).Dataset;
                }
                catch
                {
                }
            }
        }
        return null;
    }

    private static void CopyTags(DicomDataset source, DicomDataset destination, params DicomTag[] tags)
    {
        DicomDatasetCopier.CopyTags(source, destination, tags);
    }

    /// <summary>
    /// Writes the value only when the tag is absent or blank, so values copied from a source file
    /// are never overwritten.
    /// </summary>
    private static void SetIfEmpty(DicomDataset dataset, DicomTag tag, string value)
    {
        if (!dataset.Contains(tag) || string.IsNullOrWhiteSpace(dataset.GetSingleValueOrDefault(tag, StringTable.GetString15())))
        {
            DicomDatasetCopier.SetNormalizedTag(dataset, tag, value);
        }
    }

    /// <summary>
    /// Turns a UID into a file name. Characters the platform forbids become '_', and the result is
    /// trimmed.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var charArray = Path.GetInvalidFileNameChars();
        foreach (char oldChar in charArray)
        {
            name = name.Replace(oldChar, '_');
        }

        name = name.Trim();
        // A name that is empty or only dots becomes a fixed prefix followed by as many underscores
        // as its length. Example: ".." gives the prefix plus "__"; an empty name gives the prefix
        // alone.
        if (name.Length == 0 || name.Trim('.').Length == 0)
        {
            name = StringTable.ltv() + new string('_', name.Length);
        }
        // Names longer than 80 characters are cut to their first 80.
        if (name.Length > 80)
        {
            return name.Substring(0, 80);
        }
        return name;
    }

    /// <summary>
    /// JSON shape of the private payload. Explicit property names keep stored payloads readable
    /// even if the C# properties are renamed. Author and SavedAt default to a fixed value when
    /// absent from the JSON, while Creator stays null so ReadReportMetadata can apply its
    /// fallbacks.
    /// </summary>
    private sealed class ReportMetadata
    {
        [JsonPropertyName("Author")]
        public string Author { get; set; } = StringTable.GetString15();

        [JsonPropertyName("Creator")]
        public string Creator { get; set; }

        [JsonPropertyName("SavedAt")]
        public string SavedAt { get; set; } = StringTable.GetString15();

        [JsonPropertyName("Version")]
        public int Version { get; set; }

        [JsonPropertyName("Calc")]
        public string Calc { get; set; }

        [JsonPropertyName("Deleted")]
        public bool Deleted { get; set; }

        [JsonPropertyName("Findings")]
        public Document Findings { get; set; }

        [JsonPropertyName("Impression")]
        public Document Impression { get; set; }
    }
}
