/*
 * Builds a Grayscale Softcopy Presentation State from a study's layout and sends it to the
 * configured remote node. BuildPresentationStateAsync first checks that the loaded client settings
 * name a remote host and AE title, then calls CreatePresentationState. That method resolves each
 * layout shot to an instance file on disk and copies patient and study tags from the first
 * resolved image, or from a fallback found by FindMetadataReference. It then fills the referenced
 * series, graphic annotation, displayed area and VOI LUT sequences through the Build* helpers, one
 * image at a time. The finished dataset goes to DicomForwarder.StoreInstanceAsync, and the caller
 * gets a message plus an instance number that is set only on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using App.Dialogs;
using Strings = Resources.Strings;

namespace App.Core
{
    // Reasonably complete Grayscale Softcopy Presentation State (PS3.3 §A.33).
    internal static class PresentationStateBuilder
    {
        /// <summary>
        /// Returns a pair whose first element is a message on every path: missing settings, build
        /// failure, store failure or success. The second element is non-null only when the store
        /// reports no error; DicomHelper.jfd derives it from the stored instance UID and the
        /// dataset's InstanceNumber.
        /// </summary>
        public static async Task<(string? ErrorMessage, string? InstanceNumber)> BuildPresentationStateAsync(
            PatientStudy study,
            StudyLayout layout,
            CancellationToken ct = default)
        {
            var dicomPacs = ClientSettings.Load();
            // Settings are checked before any file is opened, so a missing host or AE title
            // returns early without building a dataset.
            if (string.IsNullOrWhiteSpace(dicomPacs.RemoteHost) || string.IsNullOrWhiteSpace(dicomPacs.RemoteAeTitle))
                return (Picker.Pick(Strings.sxt(), Strings.sxu()), null);

            // A null result means no shot and no fallback instance could be read.
            var file = CreatePresentationState(study, layout);
            if (file is null)
                return (Picker.Pick(Strings.sxv(), Strings.sxw()), null);

            // InstanceNumber is read back from the built dataset and trimmed;
            // CreatePresentationState wrote it from DicomHelper.jfd().
            var instanceNumber = file.Dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, Strings.lkn()).Trim();
            // The key passed here is built from the same arguments as the SOPInstanceUID set in
            // CreatePresentationState.
            var (error, instanceUid) = await DicomForwarder.StoreInstanceAsync(dicomPacs, file.Dataset, DicomForwarder.BuildKey(Strings.qip(), study.StudyInstanceUid), ct);

            // On failure the store's error text is placed between two picked message fragments,
            // and no instance number is returned.
            return error is null
                ? (Picker.Pick(Strings.syb(), Strings.syc()), DicomHelper.jfd(instanceUid, instanceNumber))
                : (Picker.Pick(Strings.sxx(), Strings.sxy()) + error + Picker.Pick(Strings.sxz(), Strings.sya()), null);
        }

        // Builds a grayscale softcopy presentation state referencing the layout's shots.
        private static DicomFile? CreatePresentationState(PatientStudy study, StudyLayout layout)
        {
            // Each entry keeps the opened source file, the instance index within its series, and
            // the shot whose annotations are drawn on that image.
            var references = new List<(DicomFile File, int Index, Shot Snapshot)>();

            foreach (var snapshot in layout.Shots)
            {
                // Shots whose key can't be parsed, or whose index is out of range for the resolved
                // series, are skipped without notice.
                if (!ResolveShot(study, snapshot, out var displaySeries, out var instanceIndex))
                    continue;

                var filePath = displaySeries!.Instances[instanceIndex].FilePath;

                // Blank paths and files that no longer exist are also skipped, so references can
                // be empty even when the layout has shots.
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                    references.Add((DicomFile.Open(filePath), instanceIndex, snapshot));
            }

            DicomFile? metadataReference = null;

            // Only when no shot resolved to a file does the builder fall back to any readable
            // instance in the study. That fallback supplies metadata and one image reference and
            // displayed area, but no annotations or VOI LUT.
            if (references.Count == 0)
            {
                metadataReference = FindMetadataReference(study, layout);

                if (metadataReference is null)
                    return null;
            }

            // Patient and study tags, photometric interpretation and rescale values all come from
            // this one dataset: the first resolved reference, otherwise the fallback.
            var metadataDataset = references.Count > 0 ? references[0].File.Dataset : metadataReference!.Dataset;
            var dataset = new DicomDataset();

            CopyTags(metadataDataset, dataset, DicomTag.PatientName, DicomTag.PatientID,
                                               DicomTag.PatientBirthDate, DicomTag.PatientSex,
                                               DicomTag.StudyInstanceUID, DicomTag.StudyDate,
                                               DicomTag.StudyTime, DicomTag.AccessionNumber,
                                               DicomTag.ReferringPhysicianName, DicomTag.StudyID,
                                               DicomTag.StudyDescription);

            dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, Strings.qik());
            dataset.AddOrUpdate(DicomTag.Modality, Strings.qil());
            dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, DicomHelper.jfe(study.StudyInstanceUid));
            dataset.AddOrUpdate(DicomTag.SeriesNumber, Strings.qim());
            dataset.AddOrUpdate(DicomTag.SeriesDescription, Strings.qin());

            // One timestamp serves the series and content date and time so they agree; the
            // presentation creation fields call DateTime.Now again and can differ slightly.
            var now = DateTime.Now;

            dataset.AddOrUpdate(DicomTag.SeriesDate, now.ToString(Strings.nlg()));
            dataset.AddOrUpdate(DicomTag.SeriesTime, now.ToString(Strings.qio()));
            dataset.AddOrUpdate(DicomTag.ContentDate, now.ToString(Strings.nlg()));
            dataset.AddOrUpdate(DicomTag.ContentTime, now.ToString(Strings.qio()));
            dataset.AddOrUpdate(DicomTag.SOPClassUID, DicomUID.GrayscaleSoftcopyPresentationStateStorage.UID);
            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, DicomForwarder.BuildKey(Strings.qip(), study.StudyInstanceUid));
            dataset.AddOrUpdate(DicomTag.InstanceNumber, DicomHelper.jfd().ToString(CultureInfo.InvariantCulture));
            dataset.AddOrUpdate(DicomTag.ContentLabel, Strings.qiq());
            dataset.AddOrUpdate(DicomTag.ContentDescription, Strings.qir());
            dataset.AddOrUpdate(DicomTag.PresentationCreationDate, DateTime.Now.ToString(Strings.nlg()));
            dataset.AddOrUpdate(DicomTag.PresentationCreationTime, DateTime.Now.ToString(Strings.qis()));
            dataset.AddOrUpdate(DicomTag.ContentCreatorName, Strings.lkk());
            dataset.AddOrUpdate(DicomTag.Manufacturer, Strings.oxy());
            dataset.AddOrUpdate(DicomTag.ManufacturerModelName, Strings.lkk());

            // The LUT shape depends on whether the trimmed photometric interpretation equals one
            // specific value; any other value selects the other shape.
            var photometricInterpretation = metadataDataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, Strings.pbh());
            dataset.AddOrUpdate(DicomTag.PresentationLUTShape, photometricInterpretation.Trim() == Strings.pbg()
                ? Strings.qiu()
                : Strings.qit());

            // Only one graphic layer is declared. Every annotation item built by
            // BuildGraphicAnnotation names the same layer value, which ties them to it.
            var graphicLayerItem = new DicomDataset();
            graphicLayerItem.Add(DicomTag.GraphicLayer,                         Strings.qiq());
            graphicLayerItem.Add(DicomTag.GraphicLayerOrder,                    1);
            graphicLayerItem.Add(DicomTag.GraphicLayerRecommendedDisplayGrayscaleValue, ushort.MaxValue);

            dataset.Add(new DicomSequence(DicomTag.GraphicLayerSequence, graphicLayerItem));

            var seriesArray = new List<DicomDataset>();
            var graphicObjects = new List<DicomDataset>();
            var displayedAreas = new List<DicomDataset>();
            var voiLuts = new List<DicomDataset>();

            // Group markings by their reference series UID so the ReferencedSeries block lists
            // each image exactly once (per PS3.3 A.33).
            foreach (var group in references.GroupBy(r => r.File.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, Strings.lkn())))
            {
                var referencedImages = new List<DicomDataset>();
                // Window settings come from the first layout view whose SeriesUid matches this
                // group's key. If Views is null or no view matches, BuildVoiLut falls back to the
                // image's own window values.
                var viewSnapshot = layout.Views?.FirstOrDefault(view => view.SeriesUid == group.Key);

                // Each image in the group adds one image reference. It adds a graphic annotation,
                // a displayed area and a VOI LUT item only where the builder returns non-null, and
                // those three lists are flat across all series.
                foreach (var reference in group)
                {
                    referencedImages.Add(BuildImageReference(reference.File.Dataset));

                    var graphic = BuildGraphicAnnotation(reference.File.Dataset, reference.Snapshot);

                    if (graphic is not null)
                        graphicObjects.Add(graphic);

                    var displayedArea = BuildDisplayedArea(reference.File.Dataset);

                    if (displayedArea is not null)
                        displayedAreas.Add(displayedArea);

                    var voiLut = BuildVoiLut(reference.File.Dataset, viewSnapshot);

                    if (voiLut is not null)
                        voiLuts.Add(voiLut);
                }

                // Example: shots on two images of series A and one image of series B yield two
                // series items, with two and one referenced images.
                seriesArray.Add(new DicomDataset
                {
                    { DicomTag.SeriesInstanceUID, group.Key },
                    new DicomSequence(DicomTag.ReferencedImageSequence, referencedImages.ToArray())
                });
            }

            // The fallback instance gets its own series item. This branch runs only when
            // references was empty, so it never merges with a group above.
            if (metadataReference is not null)
            {
                seriesArray.Add(new DicomDataset
                {
                    { DicomTag.SeriesInstanceUID, metadataReference.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, Strings.lkn()) },
                    new DicomSequence(DicomTag.ReferencedImageSequence, BuildImageReference(metadataReference.Dataset))
                });

                var displayedArea = BuildDisplayedArea(metadataReference.Dataset);

                if (displayedArea is not null)
                    displayedAreas.Add(displayedArea);
            }

            if (seriesArray.Count == 0)
                return null;

            dataset.Add(new DicomSequence(DicomTag.ReferencedSeriesSequence, seriesArray.ToArray()));

            // Each optional sequence is added only when it has at least one item, so empty
            // sequences are never written.
            if (graphicObjects.Count > 0)
                dataset.Add(new DicomSequence(DicomTag.GraphicAnnotationSequence, graphicObjects.ToArray()));

            if (displayedAreas.Count > 0)
                dataset.Add(new DicomSequence(DicomTag.DisplayedAreaSelectionSequence, displayedAreas.ToArray()));

            if (voiLuts.Count > 0)
                dataset.Add(new DicomSequence(DicomTag.SoftcopyVOILUTSequence, voiLuts.ToArray()));

            // Carry the modality rescale over from the source image.
            if (metadataDataset.Contains(DicomTag.RescaleSlope) && metadataDataset.Contains(DicomTag.RescaleIntercept))
            {
                CopyTags(metadataDataset, dataset, DicomTag.RescaleSlope, DicomTag.RescaleIntercept);

                var rescaleType = metadataDataset.GetSingleValueOrDefault(DicomTag.RescaleType, Strings.lkn());

                // When the source has no rescale type, one is chosen from its Modality: a match
                // against one value picks one type, and any other modality picks the other.
                if (string.IsNullOrWhiteSpace(rescaleType))
                    rescaleType = metadataDataset.GetSingleValueOrDefault(DicomTag.Modality, Strings.lkn()) == Strings.ooy()
                        ? Strings.qiv()
                        : Strings.oza();

                dataset.AddOrUpdate(DicomTag.RescaleType, rescaleType);
            }

            // Runs last, after every tag and sequence above is in place, so it is applied to the
            // complete dataset.
            DicomHelper.jfd(dataset, DicomHelper.jfd(study, layout));

            return new DicomFile(dataset);
        }

        /// <summary>
        /// Candidates are tried in order: first the layout's key images that DicomHelper.jfd
        /// resolves to a series and index, then the first instance of each non-video series. The
        /// first file that opens fully and carries both a SOP Instance and a SOP Class UID is
        /// returned. BuildImageReference reads both of those tags.
        /// </summary>
        private static DicomFile? FindMetadataReference(PatientStudy study, StudyLayout layout)
        {
            foreach (var filePath in layout.KeyImages
                .Select(keyImage => DicomHelper.jfd(study, keyImage))
                .Where(reference => reference.HasValue)
                .Select(reference => reference!.Value.Item1.Instances[reference.Value.Item2].FilePath)
                .Concat(study.Series
                    .Where(displaySeries => !displaySeries.IsExternalVideo)
                    .SelectMany(displaySeries => displaySeries.Instances.Take(1))
                    .Select(instance => instance.FilePath)))
            {
                // Any exception while checking or reading a candidate is swallowed, so the loop
                // moves on to the next candidate.
                try
                {
                    if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                        continue;

                    var file = DicomFile.Open(filePath, FileReadOption.ReadAll);

                    if (file.Dataset.Contains(DicomTag.SOPInstanceUID) && file.Dataset.Contains(DicomTag.SOPClassUID))
                        return file;
                }
                catch
                {
                }
            }

            // Null when no candidate could be read; CreatePresentationState then returns null as
            // well.
            return null;
        }

        // Graphic Annotation Module — A.33.4.2.
        // Polylines describe measurement lines and contours; annotation text goes into Text Objects.
        private static DicomDataset? BuildGraphicAnnotation(DicomDataset imageDataset, Shot key)
        {
            var graphics = new List<DicomDataset>();
            var texts = new List<DicomDataset>();

            foreach (var snapshotSeries in key.Items)
            {
                // Each annotation is dispatched by its Type. Open polylines need at least two
                // points (four numbers). Closed ones need three points (six numbers) and repeat
                // the first x,y at the end, so [10,10,20,10,20,20] becomes
                // [10,10,20,10,20,20,10,10]. Types that match nothing, or lack enough points or
                // text, add nothing.
                foreach (var annotation in snapshotSeries.Elements)
                {
                    // Annotations without pixel coordinates are skipped, because every object here
                    // is placed by pixel coordinates.
                    if (!annotation.HasPixel)
                        continue;

                    if (annotation.Type == Strings.lyw())
                    {
                        // Distance measurement: single polyline with two endpoints.
                        graphics.Add(BuildPolyline(annotation.Px1, annotation.Py1, annotation.Px2, annotation.Py2));
                    }
                    else if (annotation.Type == Strings.lrt())
                    {
                        // The cross is derived from the two corner points; BuildCrossGraphic turns
                        // them into two segments through the center.
                        graphics.Add(BuildCrossGraphic(annotation.Px1, annotation.Py1, annotation.Px2, annotation.Py2));
                    }
                    else if (annotation.Type == Strings.lyy() && annotation.PixelPoints?.Count >= 4)
                        graphics.Add(BuildPolyline([.. annotation.PixelPoints!]));
                    else if (annotation.Type == Strings.lyz() && annotation.PixelPoints?.Count >= 6)
                        graphics.Add(BuildPolyline([.. annotation.PixelPoints!, .. annotation.PixelPoints!.Take(2)]));
                    else if (annotation.Type == Strings.lyx() && !string.IsNullOrWhiteSpace(annotation.Text))
                    {
                        // Text uses its stored four-value box when one is present. Otherwise it
                        // gets a 120 by 24 pixel box at Px1,Py1, so (50,80) gives (50,80) to
                        // (170,104).
                        texts.Add(annotation.TextBoxPixel is { Count: 4 } textBounds
                            ? BuildTextObject(annotation.Text, textBounds[0], textBounds[1], textBounds[2], textBounds[3])
                            : BuildTextObject(annotation.Text, annotation.Px1, annotation.Py1, annotation.Px1 + 120, annotation.Py1 + 24));
                    }
                }
            }

            // Returning null lets the caller leave this image out of GraphicAnnotationSequence
            // when no annotation produced output.
            if (graphics.Count == 0 && texts.Count == 0)
                return null;

            // The item references only the image this shot resolved to, on the single layer
            // declared in CreatePresentationState.
            var item = new DicomDataset
            {
                { DicomTag.GraphicLayer, Strings.qiq() },
                new DicomSequence(DicomTag.ReferencedImageSequence, BuildImageReference(imageDataset))
            };

            if (graphics.Count > 0)
                item.Add(new DicomSequence(DicomTag.GraphicObjectSequence, graphics.ToArray()));

            if (texts.Count > 0)
                item.Add(new DicomSequence(DicomTag.TextObjectSequence, texts.ToArray()));

            return item;
        }

        private static DicomDataset? BuildDisplayedArea(DicomDataset imageDataset)
        {
            // Missing Rows or Columns default to 0, which drops the displayed area item for that
            // image.
            int columns = imageDataset.GetSingleValueOrDefault(DicomTag.Columns, (ushort) 0);
            int rows = imageDataset.GetSingleValueOrDefault(DicomTag.Rows, (ushort) 0);

            if (columns <= 0 || rows <= 0)
                return null;

            // The area covers the full image with 1-based corners, so 512 columns by 256 rows
            // gives (1,1) to (512,256).
            var item = new DicomDataset
            {
                new DicomSequence(DicomTag.ReferencedImageSequence, BuildImageReference(imageDataset)),
                { DicomTag.DisplayedAreaTopLeftHandCorner, 1, 1 },
                { DicomTag.DisplayedAreaBottomRightHandCorner, columns, rows },
                { DicomTag.PresentationSizeMode, Strings.qiw() }
            };

            // Use the source pixel spacing when present, otherwise a square pixel aspect ratio.
            if (imageDataset.TryGetValues<string>(DicomTag.PixelSpacing, out var spacing) && spacing is not null && spacing.Length == 2)
                item.AddOrUpdate(DicomTag.PresentationPixelSpacing, spacing);
            else
                item.AddOrUpdate(DicomTag.PresentationPixelAspectRatio, Strings.pbw(), Strings.pbw());

            return item;
        }

        private static DicomDataset? BuildVoiLut(DicomDataset source, View? view)
        {
            string? center = null;
            string? width = null;

            // A window set by the user on the view wins only when its width is positive. Otherwise
            // the first Window Center and Window Width values of the source are used, and both
            // must be present.
            if (view is { WwwlUser: true, Ww: > 0 })
            {
                // The invariant culture keeps a dot as the decimal separator whatever the system
                // locale is.
                center = view.Wl.ToString(Strings.pvf(), CultureInfo.InvariantCulture);
                width = view.Ww.ToString(Strings.pvf(), CultureInfo.InvariantCulture);
            }
            else if (source.TryGetValues<string>(DicomTag.WindowCenter, out var sourceCenter)
                     && sourceCenter is not null
                     && sourceCenter.Length > 0
                     && source.TryGetValues<string>(DicomTag.WindowWidth, out var sourceWidth)
                     && sourceWidth is not null
                     && sourceWidth.Length > 0)
            {
                center = sourceCenter[0];
                width = sourceWidth[0];
            }

            // Null when neither source yields a center and width pair, so no VOI LUT item is
            // written for that image.
            if (center is null || width is null)
                return null;

            var item = new DicomDataset
            {
                new DicomSequence(DicomTag.ReferencedImageSequence, BuildImageReference(source)),
                { DicomTag.WindowCenter, center },
                { DicomTag.WindowWidth, width }
            };

            return item;
        }

        /// <summary>
        /// GetSingleValue is used rather than the default-taking form, so a source missing either
        /// SOP UID throws instead of producing an empty reference.
        /// </summary>
        private static DicomDataset BuildImageReference(DicomDataset source)
        {
            return new DicomDataset
            {
                { DicomTag.ReferencedSOPClassUID, source.GetSingleValue<string>(DicomTag.SOPClassUID) },
                { DicomTag.ReferencedSOPInstanceUID, source.GetSingleValue<string>(DicomTag.SOPInstanceUID) }
            };
        }

        private static DicomDataset BuildPolyline(params double[] xy)
        {
            // Coordinates are narrowed to float for GraphicData. The point count is half the array
            // length, so four values give two points.
            var graphicData = xy.Select(value => (float) value).ToArray();

            return new DicomDataset
            {
                { DicomTag.GraphicAnnotationUnits, Strings.qix() },
                { DicomTag.GraphicDimensions, (ushort) 2 },
                { DicomTag.NumberOfGraphicPoints, (ushort) (graphicData.Length / 2) },
                { DicomTag.GraphicData, graphicData },
                { DicomTag.GraphicType, Strings.qiy() },
                { DicomTag.GraphicFilled, Strings.ntv() }
            };
        }

        private static DicomDataset BuildCrossGraphic(double x1, double y1, double x2, double y2)
        {
            // Example: corners (10,20) and (30,60) give a center of (20,40) and the points
            // (10,40), (30,40), (20,20) and (20,60), which form a horizontal and then a vertical
            // segment through the center.
            var centerX = (x1 + x2) / 2;
            var centerY = (y1 + y2) / 2;
            var graphicData = new[]
            {
                (float) x1, (float) centerY,
                (float) x2, (float) centerY,
                (float) centerX, (float) y1,
                (float) centerX, (float) y2
            };

            return new DicomDataset
            {
                { DicomTag.GraphicAnnotationUnits, Strings.qix() },
                { DicomTag.GraphicDimensions, (ushort) 2 },
                { DicomTag.NumberOfGraphicPoints, (ushort) 4 },
                { DicomTag.GraphicData, graphicData },
                { DicomTag.GraphicType, Strings.qiz() },
                { DicomTag.GraphicFilled, Strings.ntv() }
            };
        }

        // Bounding Box Annotations on a Text Object per PS3.3 C.10.5.
        private static DicomDataset BuildTextObject(string text, double left, double top, double right, double bottom)
        {
            // The corners are narrowed to float and written as given, in the same units as the
            // anchor point.
            return new DicomDataset
            {
                { DicomTag.BoundingBoxAnnotationUnits, Strings.qix() },
                { DicomTag.UnformattedTextValue, text },
                { DicomTag.BoundingBoxTopLeftHandCorner, (float) left, (float) top },
                { DicomTag.BoundingBoxBottomRightHandCorner, (float) right, (float) bottom },
                { DicomTag.BoundingBoxTextHorizontalJustification, Strings.qja() },
                { DicomTag.AnchorPointAnnotationUnits, Strings.qix() },
                { DicomTag.AnchorPoint, (float) left, (float) top },    // Anchor at the text top-left.
                { DicomTag.AnchorPointVisibility, Strings.ord() }
            };
        }

        /// <summary>
        /// A ShotKey is split on '|' into a series UID and an instance index, so "1.2.3|4" gives
        /// series 1.2.3 and index 4. The series is looked up by that UID first and by the shot's
        /// SeriesUid second.
        /// </summary>
        private static bool ResolveShot(PatientStudy study, Shot key, out Series? displaySeries, out int instanceIndex)
        {
            displaySeries = null;
            instanceIndex = -1;

            var shotKey = key.ShotKey ?? Strings.lkn();
            var keyParts = shotKey.Split('|');

            // Fewer than two parts, or an index that doesn't parse as an integer, returns false;
            // parts after the index are ignored.
            if (keyParts.Length < 2 || !int.TryParse(keyParts[1], out instanceIndex))
                return false;

            displaySeries = study.Series.FirstOrDefault(series => series.SeriesInstanceUid == keyParts[0])
                ?? study.Series.FirstOrDefault(series => series.SeriesInstanceUid == key.SeriesUid);

            // The out values can be set even when this returns false, so callers must use them
            // only on true.
            return displaySeries is not null && instanceIndex >= 0 && instanceIndex < displaySeries.Instances.Count;
        }

        /// <summary>
        /// Passes the tag list straight through to DicomTagCopier.
        /// </summary>
        private static void CopyTags(DicomDataset source, DicomDataset target, params DicomTag[] tags)
            => DicomTagCopier.CopyTags(source, target, tags);
    }
}
