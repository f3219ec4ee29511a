/*
 * Drives playback in the main viewer in two modes: a video file shown in a MediaElement that is
 * built on first use, or timer-driven stepping through the frames or images of the current cell's
 * series. Both modes share IsPlaybackActive, and the play/pause button checks whether the video
 * surface is visible to decide which mode it controls. StartPlayback chooses between stepping
 * frames and stepping series items, bumps PlaybackGeneration, starts a DispatcherTimer that ticks
 * into a DeferredRefreshHandler holding that generation, and loads the first frame. StopPlayback
 * bumps the generation again. The remaining methods tear down video, annotation and measurement
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyneRen
{
using Dialogs;
using Resources;

internal partial class MainWindow
{
private void OnPlayPauseClick(object sender, System.Windows.RoutedEventArgs e)
{
// While the video surface is shown, IsPlaybackActive acts as the video's playing flag and this button
// only toggles the MediaElement.
if (VideoBorder?.Visibility == Visibility.Visible)
{
if (IsPlaybackActive)
{
VideoPlayer?.Pause();
IsPlaybackActive = false;
if (playPauseLabel != null)
    playPauseLabel.Text = Localizer.Choose(StringTable.luz(), StringTable.lva());
if (playPauseIcon != null) playPauseIcon.Data = TryFindResource(StringTable.lvb()) as System.Windows.Media.Geometry;
return;
}
VideoPlayer?.Play();
IsPlaybackActive = true;
if (playPauseLabel != null)
    playPauseLabel.Text = Localizer.Choose(StringTable.lvc(), StringTable.lvd());
if (playPauseIcon != null) playPauseIcon.Data = TryFindResource(StringTable.lve()) as System.Windows.Media.Geometry;
return;
}
// Outside video mode, active playback means the frame timer is running, so the button stops it.
if (IsPlaybackActive)
{
StopPlayback();
return;
}
ViewState view = GetCurrentCell();
// A series can only play if it is cine, has more than one frame, or holds more than one image;
// otherwise only a status message is shown.
if (view.series == null || (!view.series.IsCine && view.series.NumberOfFrames <= 1 && view.series.Count <= 1))
{
statusText.Text = Localizer.Choose(StringTable.lvf(), StringTable.lvg());
return;
}
StartPlayback();
}

private void OnFrameRateChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
{
// The slider value is clamped to 30–60 fps, so 75 becomes 60, which gives an interval of 1000/60 ≈
// 16.7 ms. Only a running timer is retimed here; a new timer takes the rate when StartPlayback
// runs.
framesPerSecond = Math.Clamp(e.NewValue, 30.0, 60.0);
if (frameRateLabel != null) frameRateLabel.Text = framesPerSecond.ToString(StringTable.lvh()) + StringTable.lvi();
if (PlaybackTimer != null && IsPlaybackActive)
{
PlaybackTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / framesPerSecond);
}
}

private void StartPlayback()
{
DeferredRefreshHandler refresh = new DeferredRefreshHandler();
refresh.RefreshHost = this;
ViewState view = GetCurrentCell();
if (view.series == null)
{
return;
}
if (!view.series.IsCine && view.frameCount <= 1 && view.series.NumberOfFrames <= 1 && view.series.Count <= 1)
{
statusText.Text = Localizer.Choose(StringTable.lvj(), StringTable.lvk());
return;
}
// Cancels any earlier frame loop on this cell and resets the frame indices to -1, so the first
// load starts fresh.
var runningLoop = view.cancelSource; if (runningLoop != null) { runningLoop.Cancel(); }
view.isCancelled = false;
view.selectedFrame = -1;
view.lastFrame = -1;
if (IsCineSeries(view) && GetFrameCount(view) <= 1)
{
statusText.Text = Localizer.Choose(StringTable.lvl(), StringTable.lvm());
return;
}
// A cine series uses GetFrameCount; otherwise the larger of the cached count and the series'
// NumberOfFrames is used, so a cached 0 and NumberOfFrames 12 give 12.
int frames = (IsCineSeries(view) ? GetFrameCount(view) : Math.Max(view.frameCount, view.series.NumberOfFrames));
// A series flagged IsCine is given at least 2 frames so that it still plays.
if (view.series.IsCine && frames < 2)
{
frames = Math.Max(frames, 2);
}
view.frameCount = (IsCineSeries(view) ? frames : Math.Max(view.frameCount, frames));
// Frames mode steps through the frames of one image (a cine series, or a single image with several
// frames); otherwise the series items are stepped. For example, Count 1 with 20 frames gives 20
// frame steps, while a non-cine Count of 40 gives 40 item steps.
bool framesMode = view.series.IsCine || (view.series.Count <= 1 && frames > 1);
int steps = (framesMode ? Math.Max(frames, view.frameCount) : view.series.Count);
if (steps <= 1)
{
statusText.Text = Localizer.Choose(StringTable.lvn(), StringTable.lvo());
return;
}
IsPlaybackActive = true;
IsPlaybackFrameLoading = false;
// Each start gets a new generation, which the tick handler and the first load carry so that work
// from an older run can be told apart.
PlaybackGeneration++;
refresh.RefreshGeneration = PlaybackGeneration;
if (playPauseLabel != null) playPauseLabel.Text = Localizer.Choose(StringTable.lvc(), StringTable.lvd());
if (playPauseIcon != null) playPauseIcon.Data = TryFindResource(StringTable.lve()) as System.Windows.Media.Geometry;
// The previous timer is stopped before it is replaced, so two timers never tick together.
PlaybackTimer?.Stop();
PlaybackTimer = new System.Windows.Threading.DispatcherTimer
{
Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(framesPerSecond, 30.0, 60.0))
};
PlaybackTimer.Tick += refresh.OnPlaybackTick;
PlaybackTimer.Start();
statusText.Text = (framesMode
? Localizer.Choose(StringTable.lvt() + steps + StringTable.lvu() + framesPerSecond.ToString(StringTable.lvh()) + StringTable.lvi(), StringTable.lvv() + steps + StringTable.lvw() + framesPerSecond.ToString(StringTable.lvh()) + StringTable.lvi())
: Localizer.Choose(StringTable.lvp() + steps + StringTable.lvq() + framesPerSecond.ToString(StringTable.lvh()) + StringTable.lvi(), StringTable.lvr() + steps + StringTable.lvs() + framesPerSecond.ToString(StringTable.lvh()) + StringTable.lvi()));
// The first frame is loaded at once instead of waiting for the first tick, and the call is not
// awaited.
this.LoadPlaybackFrameAsync(view, refresh.RefreshGeneration);
}

private void StopPlayback()
{
// PlaybackGeneration is bumped here too, so a loop already in flight sees a stale generation and ends.
IsPlaybackActive = false;
IsPlaybackFrameLoading = false;
PlaybackGeneration++;
PlaybackTimer?.Stop();
// Nulling the timer stops OnFrameRateChanged from retiming it.
PlaybackTimer = null;
if (playPauseLabel != null) playPauseLabel.Text = Localizer.Choose(StringTable.luz(), StringTable.lva());
if (playPauseIcon != null)
   playPauseIcon.Data = TryFindResource(StringTable.lvb()) as System.Windows.Media.Geometry;
statusText.Text = Localizer.Choose(StringTable.lvx(), StringTable.lvy());
}

private void EnsureMediaElement()
{
// A non-null VideoBorder means the player was already built, so it is created only once.
if (VideoBorder != null)
{
return;
}
// Manual LoadedBehavior lets the Play, Pause and Stop calls control the media. The player stays
// collapsed until a video file is loaded.
VideoPlayer = new MediaElement
{
LoadedBehavior = MediaState.Manual,
UnloadedBehavior = MediaState.Stop,
Stretch = Stretch.Uniform,
Visibility = Visibility.Collapsed
};
Border border = new Border();
border.Background = Brushes.Black;
border.Visibility = Visibility.Collapsed;
border.Child = VideoPlayer;
VideoBorder = border;
// The border goes into column 1 of viewerGrid's parent when that parent is a Grid; otherwise it
// goes inside viewerGrid itself.
if (viewerGrid.Parent is Grid grid)
{
Grid.SetColumn(VideoBorder, 1);
grid.Children.Add(VideoBorder);
}
else
{
viewerGrid.Children.Add(VideoBorder);
}
}

private void LoadFile(string path)
{
try
{
// Only video files are handled here; any other path is reported in the status bar and in a message
// box.
if (!Imaging.SeriesLoader.IsVideoFile(path))
{
statusText.Text = Localizer.Choose(StringTable.lvz(), StringTable.lwa()) + System.IO.Path.GetFileName(path);
MessageBox.Show(Localizer.Choose(StringTable.lwb(), StringTable.lwc()) + path, Localizer.Choose(StringTable.lwd(), StringTable.lwe()));
return;
}
EnsureMediaElement();
// Frame playback is stopped first, because IsPlaybackActive is reused as the video's playing flag.
StopPlayback();
if (VideoPlayer == null || VideoBorder == null)
{
return;
}
VideoBorder.Visibility = Visibility.Visible;
VideoPlayer.Visibility = Visibility.Visible;
VideoPlayer.Source = new System.Uri(path);
VideoPlayer.Play();
statusText.Text = Localizer.Choose(StringTable.lwf(), StringTable.lwg()) + System.IO.Path.GetFileName(path);
if (playPauseLabel != null) playPauseLabel.Text = Localizer.Choose(StringTable.lvc(), StringTable.lvd());
if (playPauseIcon != null) playPauseIcon.Data = TryFindResource(StringTable.lve()) as System.Windows.Media.Geometry;
IsPlaybackActive = true;
return;
}
catch (System.Exception ex)
{
// Any failure, such as a path that cannot form a Uri, is shown in a message box instead of being
// thrown on.
MessageBox.Show(ex.Message, Localizer.Choose(StringTable.lwh(), StringTable.lwi()));
return;
}
}

private void UnloadMedia()
{
// Errors during teardown are swallowed, so unloading never throws.
try
{
VideoPlayer?.Stop();
if (VideoPlayer != null) VideoPlayer.Source = null;
if (VideoPlayer != null) VideoPlayer.Visibility = Visibility.Collapsed;
if (VideoBorder != null) VideoBorder.Visibility = Visibility.Collapsed;
}
catch
{
}
}

private void UpdateLabels()
{
// Both labels show the grid layout's rows and columns.
if (frameLabel != null) frameLabel.Text = $"{gridRows}{StringTable.llt()}{gridColumns}";
if (sliceLabel != null) sliceLabel.Text = gridRows + StringTable.lqx() + gridColumns;
UpdateLayoutButton();
}

private void RemoveMatchingAnnotations(System.Func<string, bool> keyFilter)
{
// Gathers the overlay dictionaries of every non-null viewer and every annotation entry. Distinct
// makes sure a dictionary shared by both sources is processed only once.
List<Dictionary<string, List<Annotation>>> groups = viewers
.Where(DelegateCache.Instance.IsNotNullView)
.Select(DelegateCache.Instance.ViewOverlays)
.Concat(annotations.Select(DelegateCache.Instance.EntryOverlays))
.Distinct()
.ToList();
// A set ensures an annotation listed under several keys or groups is removed from the views only
// once.
HashSet<Annotation> removed = new HashSet<Annotation>();
foreach (Dictionary<string, List<Annotation>> group in groups)
{
// The matching keys are copied with ToList so the dictionary is not changed while it is being
// enumerated.
foreach (string key in group.Keys.Where(keyFilter).ToList())
{
removed.UnionWith(group[key]);
group.Remove(key);
}
}
// Visuals are removed from every viewer's canvas, because which canvas holds an annotation is not
// recorded here; a selection pointing at a removed annotation is cleared.
foreach (ViewState view in viewers)
{
if (view != null)
{
foreach (Annotation annotation in removed)
{
foreach (UIElement element in annotation.visuals)
{
try
{
view.canvas.Children.Remove(element);
}
catch
{
}
view.visuals.Remove(element);
}
if (ReferenceEquals(view.selectedAnnotation, annotation))
{
view.selectedAnnotation = null;
}
}
}
}
}

private void ResetViewer()
{
try
{
// Releasing mouse capture stops an unfinished drag from receiving further input.
Mouse.Capture(null);
}
catch
{
}
dragMode = DragMode.None;
DragPane = null;
foreach (ViewState view in viewers)
{
if (view?.canvas != null)
{
// The TextBoxes are copied into a snapshot first, because removing from Children while enumerating
// it would throw.
foreach (TextBox item in System.Linq.Enumerable.ToList(view.canvas.Children.OfType<TextBox>()))
{
try
{
view.canvas.Children.Remove(item);
}
catch
{
}
}
// The shared measurement visuals are removed from every canvas, since it is not tracked which
// canvas holds them.
if (measureLine != null)
{
try
{
    view.canvas.Children.Remove(measureLine);
}
catch
{
}
}
if (previewLabel != null)
{
try
{
    view.canvas.Children.Remove(previewLabel);
}
catch
{
}
}
if (PointMarker != null)
{
try
{
    view.canvas.Children.Remove(PointMarker);
}
catch
{
}
}
if (SecondLineMarker != null)
{
try
{
    view.canvas.Children.Remove(SecondLineMarker);
}
catch
{
}
}
if (SecondLineLabel != null)
{
try
{
    view.canvas.Children.Remove(SecondLineLabel);
}
catch
{
}
}
foreach (UIElement item2 in angleSegments)
{
try
{
    view.canvas.Children.Remove(item2);
}
catch
{
}
}
view.dragStart = null;
view.dragEnd = null;
}
}
// These fields are cleared only after the loop, because every canvas iteration still needs them.
measureLine = null;
previewLabel = null;
PointMarker = null;
SecondLineMarker = null;
SecondLineLabel = null;
pendingPoints.Clear();
angleImagePoints.Clear();
angleSegments.Clear();
this.ClearCrosshair();
this.ClearPendingOverlay();
this.ResetNaToolState();
ClearRegionPreview();
this.ResetEtTubeClickStep();
// The remaining clean-up calls are each guarded, so one failure does not stop the tool reset.
try
{
ClearOverlays(null);
}
catch
{
}
try
{
ExitSelectTool();
}
catch
{
}
IsCursor3DMode = false;
// The viewer always ends in the Select tool, and the toolbar is refreshed to show it.
activeTool = MainWindow.Tool.Select;
RefreshToolbar();
}
}
}
