/*
 * Builds a DICOM Grayscale Softcopy Presentation State from a report's shots and sends it to the
 * configured remote node. StoreAsync checks the remote settings, asks the builder for a file,
 * passes its dataset to ExportFileValidator.SendAsync and turns the outcome into a localized
 * status message. The builder resolves shots to image files through TryGetShotSeries and copies
 * patient and study attributes from the first resolved image. It then fills per-image sequences
 * for annotations, displayed area and window settings. When no shot resolves, it references one
 * fallback image instead. Every per-image item points back to its image through
 * BuildReferencedImage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using Imaging;
using Resources;

namespace Dialogs;

internal static class PresentationStateBuilder
{
    /// <summary>
    /// Returns a localized status text plus detail JSON, which is non-null only after a successful
    /// send. The three exits are: remote not configured, nothing to export, or the send result.
    /// </summary>
    public static async Task<(string Status, string? DetailJson)> StoreAsync(
        StudyViewModel context,
        Report session,
        CancellationToken cancellationToken = default)
    {
        // Settings are loaded on every call. A missing host or AE title returns before any image
        // file is opened.
        var settings = ClientSettings.Load();
        if (string.IsNullOrWhiteSpace(settings.RemoteHost) || string.IsNullOrWhiteSpace(settings.RemoteAeTitle))
        {
            return (Localizer.Choose(StringTable.RemoteNotConfiguredPrimary(), StringTable.RemoteNotConfiguredSecondary()), null);
        }

        var dicomFile = BuildGrayscaleSoftcopyPresentationState(context, session);
        if (dicomFile == null)
        {
            return (Localizer.Choose(StringTable.NothingToExportPrimary(), StringTable.NothingToExportSecondary()), null);
        }

        // Reads back the instance number the builder wrote, trimmed, so the success detail can be
        // keyed by it. The StringTable default applies if the tag is absent.
        var objectInstanceNumber = dicomFile.Dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, StringTable.GetString15()).Trim();
        var (status, detailJson) = await ExportFileValidator.SendAsync(
            settings,
            dicomFile.Dataset,
            ExportFileValidator.CreateUid(StringTable.PresentationUidPrefix(), context.StudyInstanceUid),
            cancellationToken);
        // A null status from SendAsync means success. Any other status is placed between the
        // localized failure prefix and suffix, and the detail becomes null.
        return status == null
            ? (Localizer.Choose(StringTable.SentPrimary(), StringTable.SentSecondary()), SnapshotPackager.FormatInstanceKey(detailJson, objectInstanceNumber))
            : (Localizer.Choose(StringTable.FailedPrefixPrimary(), StringTable.FailedPrefixSecondary()) + status + Localizer.Choose(StringTable.FailedSuffixPrimary(), StringTable.FailedSuffixSecondary()), null);
    }

    /// <summary>
    /// Returns null when no shot resolves to an existing file and no fallback image can be opened.
    /// Otherwise returns a presentation state that references every resolved image.
    /// </summary>
    private static DicomFile? BuildGrayscaleSoftcopyPresentationState(StudyViewModel context, Report session)
    {
        // The viewer's series UID is kept next to the file so the display-state lookup below can
        // use it. Grouping into display sets uses the file's own SeriesInstanceUID tag instead.
        var referencedImages = new List<(DicomFile File, int ImageIndex, Shot Shot, string ViewSeriesUid)>();
        foreach (var shot in session.Shots)
        {
            // Shots whose key cannot be parsed, or whose index falls outside the series' instance
            // list, are skipped rather than failing the export.
            if (!TryGetShotSeries(context, shot, out var shotSeries, out var imageIndex))
            {
                continue;
            }

            // The image index is an index into the instance list, not a frame inside
            // a multi-frame file.
            var path = shotSeries.Instances[imageIndex].FilePath;
            // Missing files are skipped silently, so the result may reference fewer images than
            // the report has shots.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                continue;
            }

            referencedImages.Add((DicomFile.Open(path), imageIndex, shot, shotSeries.SeriesInstanceUid));
        }

        // The fallback is looked up only when no shot image resolved, which guarantees
        // keyImageFile is non-null wherever referencedImages is empty.
        DicomFile? keyImageFile = null;
        if (referencedImages.Count == 0)
        {
            keyImageFile = BuildKeyImageFallbackFile(context, session);
            if (keyImageFile == null)
            {
                return null;
            }
        }

        // Patient and study identity comes from the first resolved image only. With images from
        // several series, the first shot's file supplies all of these attributes.
        var sourceDataset = referencedImages.Count > 0 ? referencedImages[0].File.Dataset : keyImageFile!.Dataset;
        var pr = new DicomDataset();
        CopyIfPresent(sourceDataset, pr,
            DicomTag.PatientName,
            DicomTag.PatientID,
            DicomTag.PatientBirthDate,
            DicomTag.PatientSex,
            DicomTag.StudyInstanceUID,
            DicomTag.StudyDate,
            DicomTag.StudyTime,
            DicomTag.AccessionNumber,
            DicomTag.ReferringPhysicianName,
            DicomTag.StudyID,
            DicomTag.StudyDescription);

        pr.AddOrUpdate(DicomTag.SpecificCharacterSet, StringTable.CharacterSetValue());
        pr.AddOrUpdate(DicomTag.Modality, StringTable.PresentationStateModality());
        // The series UID is derived from the study UID rather than created afresh, unlike the SOP
        // Instance UID below.
        pr.AddOrUpdate(DicomTag.SeriesInstanceUID, SnapshotPackager.DeriveSeriesUid(context.StudyInstanceUid));
        pr.AddOrUpdate(DicomTag.SeriesNumber, StringTable.PresentationSeriesNumber());
        pr.AddOrUpdate(DicomTag.SeriesDescription, StringTable.PresentationSeriesDescription());
        // One timestamp is shared by the series and content date and time so they agree. The
        // presentation creation fields below read the clock separately and use their own time
        // format.
        var now = DateTime.Now;
        pr.AddOrUpdate(DicomTag.SeriesDate, now.ToString(StringTable.DicomDateFormat()));
        pr.AddOrUpdate(DicomTag.SeriesTime, now.ToString(StringTable.DicomTimeFormat()));
        pr.AddOrUpdate(DicomTag.ContentDate, now.ToString(StringTable.DicomDateFormat()));
        pr.AddOrUpdate(DicomTag.ContentTime, now.ToString(StringTable.DicomTimeFormat()));
        pr.AddOrUpdate(DicomTag.SOPClassUID, DicomUID.GrayscaleSoftcopyPresentationStateStorage.UID);
        pr.AddOrUpdate(DicomTag.SOPInstanceUID, ExportFileValidator.CreateUid(StringTable.PresentationUidPrefix(), context.StudyInstanceUid));
        // Written with the invariant culture so no digit grouping or locale symbols appear.
        // StoreAsync reads this value back.
        pr.AddOrUpdate(DicomTag.InstanceNumber, SnapshotPackager.SecondsSinceEpoch2020().ToString(CultureInfo.InvariantCulture));
        pr.AddOrUpdate(DicomTag.ContentLabel, StringTable.PresentationLayerName());
        pr.AddOrUpdate(DicomTag.ContentDescription, StringTable.PresentationContentDescription());
        pr.AddOrUpdate(DicomTag.PresentationCreationDate, DateTime.Now.ToString(StringTable.DicomDateFormat()));
        pr.AddOrUpdate(DicomTag.PresentationCreationTime, DateTime.Now.ToString(StringTable.CreationTimeFormat()));
        pr.AddOrUpdate(DicomTag.ContentCreatorName, StringTable.GetString12());
        pr.AddOrUpdate(DicomTag.Manufacturer, StringTable.ManufacturerName());
        pr.AddOrUpdate(DicomTag.ManufacturerModelName, StringTable.GetString12());
        // A MONOCHROME1-style interpretation picks its own LUT shape. Anything else, including a
        // missing tag that yields the default value, gets the default shape. Trim removes the
        // padding that DICOM code strings can carry.
        var photometricInterpretation = sourceDataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, StringTable.DefaultPhotometricInterpretation());
        pr.AddOrUpdate(
            DicomTag.PresentationLUTShape,
            photometricInterpretation.Trim() == StringTable.Monochrome1PhotometricInterpretation()
                ? StringTable.LutShapeForMonochrome1()
                : StringTable.LutShapeDefault());

        // Declares the single graphic layer. Each graphic annotation names the same layer string,
        // which binds its drawings to this layer. Order 1 makes it the first layer, and 65535 is
        // the largest ushort grayscale value.
        var graphicLayer = new DicomDataset();
        graphicLayer.Add(DicomTag.GraphicLayer, StringTable.PresentationLayerName());
        graphicLayer.Add(DicomTag.GraphicLayerOrder, 1);
        graphicLayer.Add(DicomTag.GraphicLayerRecommendedDisplayGrayscaleValue, (ushort)65535);
        pr.Add(new DicomSequence(DicomTag.GraphicLayerSequence, graphicLayer));

        var referencedSeries = new List<DicomDataset>();
        var graphicAnnotations = new List<DicomDataset>();
        var displayedAreas = new List<DicomDataset>();
        var voiItems = new List<DicomDataset>();

        // Display sets are grouped by the SeriesInstanceUID read from each file. Files lacking
        // that tag all fall into one group keyed by the default string.
        foreach (var group in referencedImages.GroupBy(x => x.File.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, StringTable.GetString15())))
        {
            var referencedInstances = new List<DicomDataset>();
            foreach (var image in group)
            {
                // Window settings are kept per loaded series, whose UID the viewer derives from the
                // file's, so each image takes the display state of the series it was shown in.
                var displayState = session.Views?.FirstOrDefault(v => v.SeriesUid == image.ViewSeriesUid);
                // Each image always gets a referenced-image entry in its display set. The
                // annotation, displayed-area and VOI items are added only when their builders
                // return non-null.
                referencedInstances.Add(BuildReferencedImage(image.File.Dataset));

                var graphicAnnotation = BuildGraphicAnnotation(image.File.Dataset, image.Shot);
                if (graphicAnnotation != null)
                {
                    graphicAnnotations.Add(graphicAnnotation);
                }

                var displayedArea = BuildDisplayedArea(image.File.Dataset);
                if (displayedArea != null)
                {
                    displayedAreas.Add(displayedArea);
                }

                var voi = BuildSoftcopyVoiLut(image.File.Dataset, displayState);
                if (voi != null)
                {
                    voiItems.Add(voi);
                }
            }

            var displaySet = new DicomDataset();
            displaySet.Add(DicomTag.SeriesInstanceUID, group.Key);
            displaySet.Add(new DicomSequence(DicomTag.ReferencedImageSequence, referencedInstances.ToArray()));
            referencedSeries.Add(displaySet);
        }

        // The fallback image gets a display set and a displayed area, but no annotations or window
        // item, because no shot or view is tied to it.
        if (keyImageFile != null)
        {
            var displaySet = new DicomDataset();
            displaySet.Add(DicomTag.SeriesInstanceUID, keyImageFile.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, StringTable.GetString15()));
            displaySet.Add(new DicomSequence(DicomTag.ReferencedImageSequence, BuildReferencedImage(keyImageFile.Dataset)));
            referencedSeries.Add(displaySet);

            var fallbackDisplayedArea = BuildDisplayedArea(keyImageFile.Dataset);
            if (fallbackDisplayedArea != null)
            {
                displayedAreas.Add(fallbackDisplayedArea);
            }
        }

        if (referencedSeries.Count == 0)
        {
            return null;
        }

        pr.Add(new DicomSequence(DicomTag.ReferencedSeriesSequence, referencedSeries.ToArray()));
        // Optional sequences are left out entirely when empty instead of being written with no
        // items.
        if (graphicAnnotations.Count > 0)
        {
            pr.Add(new DicomSequence(DicomTag.GraphicAnnotationSequence, graphicAnnotations.ToArray()));
        }

        if (displayedAreas.Count > 0)
        {
            pr.Add(new DicomSequence(DicomTag.DisplayedAreaSelectionSequence, displayedAreas.ToArray()));
        }

        if (voiItems.Count > 0)
        {
            pr.Add(new DicomSequence(DicomTag.SoftcopyVOILUTSequence, voiItems.ToArray()));
        }

        // Rescale values are copied only when both slope and intercept exist in the source. A
        // blank rescale type is filled by modality: PET gets its own type and every other modality
        // gets the default.
        if (sourceDataset.Contains(DicomTag.RescaleSlope) && sourceDataset.Contains(DicomTag.RescaleIntercept))
        {
            CopyIfPresent(sourceDataset, pr, DicomTag.RescaleSlope, DicomTag.RescaleIntercept);
            var rescaleType = sourceDataset.GetSingleValueOrDefault(DicomTag.RescaleType, StringTable.GetString15());
            if (string.IsNullOrWhiteSpace(rescaleType))
            {
                rescaleType = sourceDataset.GetSingleValueOrDefault(DicomTag.Modality, StringTable.GetString15()) == StringTable.PetModality()
                    ? StringTable.PetRescaleType()
                    : StringTable.DefaultRescaleType();
            }

            pr.AddOrUpdate(DicomTag.RescaleType, rescaleType);
        }

        // The report manifest is stored into the dataset before it is wrapped in a file, so it
        // travels with the exported object.
        SnapshotPackager.SaveManifest(pr, SnapshotPackager.BuildManifest(context, session));
        return new DicomFile(pr);
    }

    /// <summary>
    /// Candidate paths are tried in order: first the resolved key images, then the first instance
    /// of each non-video series. The first file that opens and carries both SOP Class and SOP
    /// Instance UIDs wins. Read errors are swallowed and the next path is tried; null means no
    /// candidate qualified.
    /// </summary>
    private static DicomFile? BuildKeyImageFallbackFile(StudyViewModel context, Report session)
    {
        foreach (var path in session.KeyImages
                     .Select(keyImage => SnapshotPackager.TryResolveKeyImage(context, keyImage))
                     .Where(resolved => resolved.HasValue)
                     .Select(resolved => resolved!.Value.Item1.Instances[resolved.Value.Item2].FilePath)
                     .Concat(context.Series
                         .Where(s => !s.IsExternalVideo)
                         .SelectMany(s => s.Instances.Take(1))
                         .Select(i => i.FilePath)))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                // ReadAll loads the whole file up front, so the dataset can be used after this
                // method returns.
                var dicomFile = DicomFile.Open(path, FileReadOption.ReadAll);
                if (dicomFile.Dataset.Contains(DicomTag.SOPInstanceUID) && dicomFile.Dataset.Contains(DicomTag.SOPClassUID))
                {
                    return dicomFile;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Converts a shot's pixel-space elements into graphic and text objects on the shared layer.
    /// Elements without pixel coordinates and unrecognized types are skipped. Returns null when
    /// nothing drawable remains, so no empty annotation item is emitted.
    /// </summary>
    private static DicomDataset? BuildGraphicAnnotation(DicomDataset source, Shot shot)
    {
        var graphicObjects = new List<DicomDataset>();
        var textObjects = new List<DicomDataset>();
        foreach (var item in shot.Items)
        {
            foreach (var element in item.Elements)
            {
                if (!element.HasPixel)
                {
                    continue;
                }

                // A calibration line becomes a two-point polyline from (Px1,Py1) to (Px2,Py2).
                if (element.Type == StringTable.CalibrationElementType())
                {
                    graphicObjects.Add(BuildPolyline(element.Px1, element.Py1, element.Px2, element.Py2));
                }
                else if (element.Type == StringTable.GetString203())
                {
                    // Elements of the type matched by GetString203 become an ellipse built from
                    // their two corner points.
                    graphicObjects.Add(BuildEllipse(element.Px1, element.Py1, element.Px2, element.Py2));
                }
                else if (element.Type == StringTable.FreehandElementType() && element.PixelPoints != null && element.PixelPoints.Count >= 4)
                {
                    graphicObjects.Add(BuildPolyline(element.PixelPoints.ToArray()));
                }
                else if (element.Type == StringTable.PolygonElementType() && element.PixelPoints != null && element.PixelPoints.Count >= 6)
                {
                    // A polygon needs at least 3 points (6 values) and is closed by repeating its
                    // first pair. For example, [0,0, 10,0, 5,8] becomes [0,0, 10,0, 5,8, 0,0],
                    // which is 4 points.
                    graphicObjects.Add(BuildPolyline(element.PixelPoints.Concat(element.PixelPoints.Take(2)).ToArray()));
                }
                else if (element.Type == StringTable.TextElementType() && !string.IsNullOrWhiteSpace(element.Text))
                {
                    // A four-value text box is used as left, top, right, bottom. Otherwise a 120
                    // by 24 box is anchored at the element's first point; Px1=50, Py1=30 gives
                    // (50,30) to (170,54).
                    var textBox = element.TextBoxPixel;
                    textObjects.Add(textBox is { Count: 4 }
                        ? BuildTextObject(element.Text, textBox[0], textBox[1], textBox[2], textBox[3])
                        : BuildTextObject(element.Text, element.Px1, element.Py1, element.Px1 + 120, element.Py1 + 24));
                }
            }
        }

        if (graphicObjects.Count == 0 && textObjects.Count == 0)
        {
            return null;
        }

        var graphicAnnotation = new DicomDataset();
        graphicAnnotation.Add(DicomTag.GraphicLayer, StringTable.PresentationLayerName());
        graphicAnnotation.Add(new DicomSequence(DicomTag.ReferencedImageSequence, BuildReferencedImage(source)));
        if (graphicObjects.Count > 0)
        {
            graphicAnnotation.Add(new DicomSequence(DicomTag.GraphicObjectSequence, graphicObjects.ToArray()));
        }

        if (textObjects.Count > 0)
        {
            graphicAnnotation.Add(new DicomSequence(DicomTag.TextObjectSequence, textObjects.ToArray()));
        }

        return graphicAnnotation;
    }

    /// <summary>
    /// Selects the whole image in 1-based pixel coordinates, so 512 columns by 512 rows gives (1,1)
    /// to (512,512) with scale-to-fit. Returns null if Rows or Columns is missing or zero.
    /// </summary>
    private static DicomDataset? BuildDisplayedArea(DicomDataset source)
    {
        const int topLeftX = 1;
        const int topLeftY = 1;
        int columns = source.GetSingleValueOrDefault(DicomTag.Columns, (ushort)0);
        int rows = source.GetSingleValueOrDefault(DicomTag.Rows, (ushort)0);
        if (columns <= 0 || rows <= 0)
        {
            return null;
        }

        var displayedArea = new DicomDataset();
        displayedArea.Add(new DicomSequence(DicomTag.ReferencedImageSequence, BuildReferencedImage(source)));
        displayedArea.Add(DicomTag.DisplayedAreaTopLeftHandCorner, topLeftX, topLeftY);
        displayedArea.Add(DicomTag.DisplayedAreaBottomRightHandCorner, columns, rows);
        displayedArea.Add(DicomTag.PresentationSizeMode, StringTable.ScaleToFitSizeMode());
        // Pixel spacing is carried over only when it has exactly two values. Otherwise an aspect
        // ratio made of the same value twice is written instead.
        if (source.TryGetValues<string>(DicomTag.PixelSpacing, out var pixelSpacing) && pixelSpacing is { Length: 2 })
        {
            displayedArea.AddOrUpdate(DicomTag.PresentationPixelSpacing, pixelSpacing);
        }
        else
        {
            displayedArea.AddOrUpdate(
                DicomTag.PresentationPixelAspectRatio,
                new[] { StringTable.PixelAspectRatioValue(), StringTable.PixelAspectRatioValue() });
        }

        return displayedArea;
    }

    /// <summary>
    /// A window the user set, with a positive width, takes priority, using Wl as center and Ww as
    /// width. Failing that, the first center and width stored in the image are used. With neither,
    /// null is returned and no VOI item is added for that image.
    /// </summary>
    private static DicomDataset? BuildSoftcopyVoiLut(DicomDataset source, DisplayState? displayState)
    {
        string? windowCenter = null;
        string? windowWidth = null;
        if (displayState is { WwwlUser: true, Ww: > 0 })
        {
            windowCenter = displayState.Wl.ToString(StringTable.WindowValueFormat(), CultureInfo.InvariantCulture);
            windowWidth = displayState.Ww.ToString(StringTable.WindowValueFormat(), CultureInfo.InvariantCulture);
        }
        else if (source.TryGetValues<string>(DicomTag.WindowCenter, out var centers) && centers is { Length: > 0 }
                 && source.TryGetValues<string>(DicomTag.WindowWidth, out var widths) && widths is { Length: > 0 })
        {
            windowCenter = centers[0];
            windowWidth = widths[0];
        }

        if (windowCenter == null || windowWidth == null)
        {
            return null;
        }

        var voiItem = new DicomDataset();
        voiItem.Add(new DicomSequence(DicomTag.ReferencedImageSequence, BuildReferencedImage(source)));
        voiItem.Add(DicomTag.WindowCenter, windowCenter);
        voiItem.Add(DicomTag.WindowWidth, windowWidth);
        return voiItem;
    }

    /// <summary>
    /// Builds the reference that ties an item to one image through its SOP Class and SOP Instance
    /// UIDs. These are read from the dataset with GetSingleValue rather than with a default.
    /// </summary>
    private static DicomDataset BuildReferencedImage(DicomDataset source)
    {
        var referencedImage = new DicomDataset();
        referencedImage.Add(DicomTag.ReferencedSOPClassUID, source.GetSingleValue<string>(DicomTag.SOPClassUID));
        referencedImage.Add(DicomTag.ReferencedSOPInstanceUID, source.GetSingleValue<string>(DicomTag.SOPInstanceUID));
        return referencedImage;
    }

    /// <summary>
    /// Coordinates are narrowed to float, and the point count is half the value count. Eight values
    /// give 4 points; an odd trailing value is not counted.
    /// </summary>
    private static DicomDataset BuildPolyline(params double[] xy)
    {
        var data = xy.Select(v => (float)v).ToArray();

        var dataset = new DicomDataset();
        dataset.Add(DicomTag.GraphicAnnotationUnits, StringTable.PixelUnits());
        dataset.Add(DicomTag.GraphicDimensions, (ushort)2);
        dataset.Add(DicomTag.NumberOfGraphicPoints, (ushort)(data.Length / 2));
        dataset.Add(DicomTag.GraphicData, data);
        dataset.Add(DicomTag.GraphicType, StringTable.PolylineGraphicType());
        dataset.Add(DicomTag.GraphicFilled, StringTable.GraphicNotFilled());
        return dataset;
    }

    /// <summary>
    /// Encodes the ellipse as the endpoints of its horizontal axis followed by its vertical axis.
    /// Left 10, right 30, top 20, bottom 60 gives center (20,40) and points (10,40), (30,40),
    /// (20,20), (20,60).
    /// </summary>
    private static DicomDataset BuildEllipse(double left, double top, double right, double bottom)
    {
        var centerX = (left + right) / 2;
        var centerY = (top + bottom) / 2;
        var data = new[]
        {
            (float)left, (float)centerY,
            (float)right, (float)centerY,
            (float)centerX, (float)top,
            (float)centerX, (float)bottom
        };

        var dataset = new DicomDataset();
        dataset.Add(DicomTag.GraphicAnnotationUnits, StringTable.PixelUnits());
        dataset.Add(DicomTag.GraphicDimensions, (ushort)2);
        dataset.Add(DicomTag.NumberOfGraphicPoints, (ushort)4);
        dataset.Add(DicomTag.GraphicData, data);
        dataset.Add(DicomTag.GraphicType, StringTable.EllipseGraphicType());
        dataset.Add(DicomTag.GraphicFilled, StringTable.GraphicNotFilled());
        return dataset;
    }

    /// <summary>
    /// The anchor sits at the box's top-left corner and is written as hidden, so only the bounded
    /// text is shown.
    /// </summary>
    private static DicomDataset BuildTextObject(string text, double left, double top, double right, double bottom)
    {
        var dataset = new DicomDataset();
        dataset.Add(DicomTag.BoundingBoxAnnotationUnits, StringTable.PixelUnits());
        dataset.Add(DicomTag.UnformattedTextValue, text);
        dataset.Add(DicomTag.BoundingBoxTopLeftHandCorner, (float)left, (float)top);
        dataset.Add(DicomTag.BoundingBoxBottomRightHandCorner, (float)right, (float)bottom);
        dataset.Add(DicomTag.BoundingBoxTextHorizontalJustification, StringTable.LeftJustification());
        dataset.Add(DicomTag.AnchorPointAnnotationUnits, StringTable.PixelUnits());
        dataset.Add(DicomTag.AnchorPoint, (float)left, (float)top);
        dataset.Add(DicomTag.AnchorPointVisibility, StringTable.AnchorPointHidden());
        return dataset;
    }

    /// <summary>
    /// ShotKey is split on '|': the first part is matched against series UIDs and the second is
    /// parsed as the instance index. "1.2.3|4" needs a series with at least 5 instances. When the
    /// first part matches no series, shot.SeriesUid is tried instead. The out values stay null and
    /// -1 when parsing fails.
    /// </summary>
    private static bool TryGetShotSeries(StudyViewModel context, Shot shot, out DicomSeries series, out int imageIndex)
    {
        var keyParts = (shot.ShotKey ?? StringTable.GetString15()).Split('|');
        series = null!;
        imageIndex = -1;
        if (keyParts.Length < 2 || !int.TryParse(keyParts[1], out imageIndex))
        {
            return false;
        }

        series = context.Series.FirstOrDefault(s => s.SeriesInstanceUid == keyParts[0])
                 ?? context.Series.FirstOrDefault(s => s.SeriesInstanceUid == shot.SeriesUid);
        return series != null && imageIndex >= 0 && imageIndex < series.Instances.Count;
    }

    /// <summary>
    /// Copies the listed tags from one dataset to another through DicomDatasetCopier.
    /// </summary>
    private static void CopyIfPresent(DicomDataset source, DicomDataset destination, params DicomTag[] tags)
    {
        DicomDatasetCopier.CopyTags(source, destination, tags);
    }
}
