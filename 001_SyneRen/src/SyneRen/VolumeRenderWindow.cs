using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;

namespace SyneRen;

/// <summary>
/// 3-D view of a volume, rendered by <see cref="VolumeRenderer"/> (MIP, MinIP, average, iso surface
/// or shaded composite). Left drag rotates, right drag sets window/level, middle drag pans, the
/// wheel zooms; the keys come from <see cref="KeyBindingSettings"/>. The MPR window that opened it
/// shows its crosshair here through <see cref="SetCursorVoxel"/>.
/// </summary>
internal sealed class VolumeRenderWindow : Window
{
    private readonly Volume volume;
    private readonly KeyBindingSettings keys = KeyBindingSettings.Load();
    private readonly Image image = new Image { Stretch = Stretch.Fill };
    private readonly Canvas overlay = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
    private readonly Grid frame = new Grid();
    private readonly TextBlock statusText = new TextBlock { Foreground = Brushes.LightGray, Margin = new Thickness(4) };
    private readonly System.Windows.Shapes.Path cursorMark = new System.Windows.Shapes.Path
    {
        Stroke = Brushes.Lime,
        StrokeThickness = 1.5,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
        Data = Geometry.Parse("M -8,0 L -2,0 M 2,0 L 8,0 M 0,-8 L 0,-2 M 0,2 L 0,8"),
    };
    private readonly Polyline cropOutline = new Polyline { Stroke = Brushes.OrangeRed, StrokeThickness = 1, IsHitTestVisible = false };
    private readonly List<VolumeRenderer.CropMask> crops = new List<VolumeRenderer.CropMask>();

    // Camera in the renderer's millimetre space (voxel index times spacing): rays travel along
    // forward, right points to the image's right; up is right × forward, as the renderer builds it.
    private double[] forward = { 0, 1, 0 };
    private double[] right = { 1, 0, 0 };
    private double zoom = 1.0;
    private double panU;
    private double panV;
    private double windowWidth;
    private double windowLevel;
    private VolumeRenderer.Mode mode = VolumeRenderer.Mode.Composite;
    private VolumeRenderer.Transfer transfer = VolumeRenderer.Transfer.Gray;
    private bool shade = true;
    private bool highQuality;
    private bool flipZ;
    private int outputSize = 512;
    private bool cropDrawing;

    private int renderVersion;
    private MouseButton? dragButton;
    private Point dragStart;
    private (double X, double Y, double Z)? cursorVoxel;

    /// <summary>Called when the user toggles the cursor link from this window (the VR cursor key).</summary>
    public Action LinkedCursorToggle { get; set; }

    public VolumeRenderWindow(Volume volume)
    {
        this.volume = volume;
        windowWidth = volume.DefaultWw;
        windowLevel = volume.DefaultWl;
        Title = volume.Label;
        Width = 720;
        Height = 760;
        Background = Brushes.Black;

        overlay.Children.Add(cropOutline);
        overlay.Children.Add(cursorMark);
        frame.Children.Add(image);
        frame.Children.Add(overlay);
        var root = new DockPanel();
        DockPanel.SetDock(statusText, Dock.Bottom);
        root.Children.Add(statusText);
        root.Children.Add(new Viewbox { Child = frame, Stretch = Stretch.Uniform });
        Content = root;
        frame.Width = frame.Height = outputSize;

        overlay.MouseDown += OnMouseDown;
        overlay.MouseMove += OnMouseMove;
        overlay.MouseUp += OnMouseUp;
        overlay.MouseWheel += OnMouseWheel;
        KeyDown += OnKeyDown;
        SourceInitialized += (_, _) => WindowHelper.ApplyDarkMode(this);
        Loaded += (_, _) => Render(false);
    }

    /// <summary>Shows the linked crosshair at a voxel of this window's volume; null hides it.</summary>
    public void SetCursorVoxel(double? x, double? y, double? z)
    {
        cursorVoxel = x.HasValue && y.HasValue && z.HasValue ? (x.Value, y.Value, z.Value) : null;
        PlaceCursor();
    }

    private double[] Up => Cross(right, forward);

    private VolumeRenderer.RenderRequest BuildRequest(bool interactive) => new VolumeRenderer.RenderRequest
    {
        ForwardX = forward[0], ForwardY = forward[1], ForwardZ = forward[2],
        RightX = right[0], RightY = right[1], RightZ = right[2],
        UpX = Up[0], UpY = Up[1], UpZ = Up[2],
        Zoom = zoom,
        PanU = panU,
        PanV = panV,
        WindowWidth = windowWidth,
        WindowLevel = windowLevel,
        Mode = mode,
        Transfer = transfer,
        Shade = shade,
        // Interactive frames are drawn at half size and with longer steps, so dragging stays smooth.
        StepScale = interactive ? 2.0 : 1.0,
        OutW = interactive ? outputSize / 2 : outputSize,
        OutH = interactive ? outputSize / 2 : outputSize,
        Interactive = interactive,
        HighQuality = highQuality && !interactive,
        Crops = crops.ToArray(),
        FlipZ = flipZ,
    };

    private async void Render(bool interactive)
    {
        int version = ++renderVersion;
        VolumeRenderer.RenderRequest request = BuildRequest(interactive);
        VolumeRenderer.RenderResult result = await Task.Run(() => VolumeRenderer.RenderVolume(volume, request, null, () => version != renderVersion));
        // A newer request has started meanwhile: its result will replace this one.
        if (result == null || version != renderVersion)
        {
            return;
        }
        image.Source = result.Image;
        frame.Width = frame.Height = outputSize;
        PlaceCursor();
        statusText.Text = $"{mode}  {transfer}  {Math.Round(windowWidth)} / {Math.Round(windowLevel)}  {outputSize}";
    }

    /// <summary>
    /// The output image's axes in the renderer's millimetre space (flipped in z like the
    /// renderer), the volume centre and the half extents of the view.
    /// </summary>
    private void GetView(out double[] axisU, out double[] axisV, out double cx, out double cy, out double cz, out double halfWidth, out double halfHeight)
    {
        axisU = (double[])right.Clone();
        axisV = Up;
        if (flipZ)
        {
            axisU[2] = -axisU[2];
            axisV[2] = -axisV[2];
        }
        VolumeRenderer.GetVolumeBounds(volume, out _, out _, out _, out _, out _, out _, out cx, out cy, out cz, out _);
        VolumeRenderer.GetViewExtents(volume, axisU[0], axisU[1], axisU[2], axisV[0], axisV[1], axisV[2], zoom, outputSize, outputSize, out halfWidth, out halfHeight);
    }

    /// <summary>
    /// Projects a point of the renderer's millimetre space onto the output image, the inverse of the
    /// renderer's pixel-to-ray mapping (same centre, extents, basis and flip).
    /// </summary>
    private Point Project(double x, double y, double z)
    {
        GetView(out double[] axisU, out double[] axisV, out double cx, out double cy, out double cz, out double halfWidth, out double halfHeight);
        double u = (x - cx) * axisU[0] + (y - cy) * axisU[1] + (z - cz) * axisU[2] - panU;
        double v = (x - cx) * axisV[0] + (y - cy) * axisV[1] + (z - cz) * axisV[2] - panV;
        return new Point((u / (2 * halfWidth) + 0.5) * outputSize, (0.5 - v / (2 * halfHeight)) * outputSize);
    }

    private void PlaceCursor()
    {
        if (cursorVoxel is not { } voxel || image.Source == null)
        {
            cursorMark.Visibility = Visibility.Collapsed;
            return;
        }
        Point p = Project(voxel.X * Spacing(volume.SpacingX), voxel.Y * Spacing(volume.SpacingY), voxel.Z * Spacing(volume.SpacingZ));
        Canvas.SetLeft(cursorMark, p.X);
        Canvas.SetTop(cursorMark, p.Y);
        cursorMark.Visibility = Visibility.Visible;
    }

    private static double Spacing(double spacing) => spacing > 1e-9 ? spacing : 1.0;

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        dragButton = e.ChangedButton;
        dragStart = e.GetPosition(overlay);
        if (cropDrawing && e.ChangedButton == MouseButton.Left)
        {
            cropOutline.Points.Clear();
            cropOutline.Points.Add(dragStart);
        }
        overlay.CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (dragButton == null)
        {
            return;
        }
        Point p = e.GetPosition(overlay);
        double dx = p.X - dragStart.X;
        double dy = p.Y - dragStart.Y;
        if (cropDrawing && dragButton == MouseButton.Left)
        {
            cropOutline.Points.Add(p);
            return;
        }
        dragStart = p;
        switch (dragButton)
        {
            case MouseButton.Left:
                // Horizontal drag turns the camera about its up axis, vertical about its right axis.
                double[] up = Up;
                Rotate(up, -dx * 0.5);
                Rotate(right, -dy * 0.5);
                break;
            case MouseButton.Right:
                windowWidth = Math.Max(1, windowWidth + dx * 4);
                windowLevel -= dy * 4;
                break;
            case MouseButton.Middle:
                VolumeRenderer.GetViewExtents(volume, right[0], right[1], right[2], Up[0], Up[1], Up[2], zoom, outputSize, outputSize, out double halfWidth, out double halfHeight);
                panU -= dx * 2 * halfWidth / outputSize;
                panV += dy * 2 * halfHeight / outputSize;
                break;
        }
        Render(true);
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (dragButton == null)
        {
            return;
        }
        overlay.ReleaseMouseCapture();
        dragButton = null;
        if (cropDrawing)
        {
            AddCrop();
            cropDrawing = false;
            cropOutline.Points.Clear();
        }
        Render(false);
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        zoom = Math.Clamp(zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.25, 8.0);
        Render(false);
        e.Handled = true;
    }

    /// <summary>
    /// Cuts away everything behind the drawn outline: a mask on the view plane, laid over the
    /// output image pixel for pixel, removes the prism along the current viewing direction.
    /// </summary>
    private void AddCrop()
    {
        if (cropOutline.Points.Count < 3)
        {
            return;
        }
        GetView(out double[] axisU, out double[] axisV, out double cx, out double cy, out double cz, out double halfWidth, out double halfHeight);
        var polygon = cropOutline.Points.Select(p => new VolumeRenderer.Point2(p.X / outputSize, p.Y / outputSize)).ToList();
        crops.Add(new VolumeRenderer.CropMask
        {
            OriginX = cx, OriginY = cy, OriginZ = cz,
            AxisUX = axisU[0], AxisUY = axisU[1], AxisUZ = axisU[2],
            AxisVX = axisV[0], AxisVY = axisV[1], AxisVZ = axisV[2],
            SpacingU = halfWidth,
            SpacingV = halfHeight,
            OffsetU = panU,
            OffsetV = panV,
            Width = outputSize,
            Height = outputSize,
            Mask = VolumeRenderer.RasterizePolygon(polygon, outputSize, outputSize),
        });
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        bool Matches(string shortcut) => ViewerPreferences.MatchesShortcut(e, shortcut);

        if (Matches(keys.ModeMip)) mode = VolumeRenderer.Mode.Mip;
        else if (Matches(keys.ModeMinIp)) mode = VolumeRenderer.Mode.MinIp;
        else if (Matches(keys.ModeAip)) mode = VolumeRenderer.Mode.Average;
        else if (Matches(keys.ModeIso)) mode = VolumeRenderer.Mode.Iso;
        else if (Matches(keys.ModeVr)) mode = VolumeRenderer.Mode.Composite;
        else if (Matches(keys.VolumeShade)) shade = !shade;
        else if (Matches(keys.VolumeQuality)) highQuality = !highQuality;
        else if (Matches(keys.VolumeFlipZ)) flipZ = !flipZ;
        else if (Matches(keys.ResDown)) outputSize = Math.Max(128, outputSize / 2);
        else if (Matches(keys.ResUp)) outputSize = Math.Min(896, outputSize * 2);
        else if (Matches(keys.WindowSoft)) SetWindow(400, 40, VolumeRenderer.Transfer.Soft);
        else if (Matches(keys.WindowBone)) SetWindow(1500, 300, VolumeRenderer.Transfer.Bone);
        else if (Matches(keys.WindowLung)) SetWindow(1500, -750, VolumeRenderer.Transfer.Lung);
        else if (Matches(keys.WindowAngio)) transfer = VolumeRenderer.Transfer.Angio;
        // Views are named from where the camera stands; the volume's axes run toward +x left,
        // +y dorsal and +z cranial, as Volume.LoadAsync orders them.
        else if (Matches(keys.ViewVentral)) SetView(0, 1, 0, 1, 0, 0);
        else if (Matches(keys.ViewDorsal)) SetView(0, -1, 0, -1, 0, 0);
        else if (Matches(keys.ViewLeft)) SetView(-1, 0, 0, 0, 1, 0);
        else if (Matches(keys.ViewRight)) SetView(1, 0, 0, 0, -1, 0);
        else if (Matches(keys.ViewCranial)) SetView(0, 0, -1, -1, 0, 0);
        else if (Matches(keys.ViewCaudal)) SetView(0, 0, 1, 1, 0, 0);
        else if (Matches(keys.VolumeViewReset))
        {
            SetView(0, 1, 0, 1, 0, 0);
            zoom = 1;
            panU = panV = 0;
            windowWidth = volume.DefaultWw;
            windowLevel = volume.DefaultWl;
        }
        else if (Matches(keys.VolumeCrop)) cropDrawing = true;
        else if (Matches(keys.VolumeCropClear)) crops.Clear();
        else if (Matches(keys.VrCursor)) LinkedCursorToggle?.Invoke();
        else if (Matches(keys.Close)) Close();
        else return;
        e.Handled = true;
        Render(false);
    }

    private void SetWindow(double width, double level, VolumeRenderer.Transfer kind)
    {
        windowWidth = width;
        windowLevel = level;
        transfer = kind;
    }

    private void SetView(double fx, double fy, double fz, double rx, double ry, double rz)
    {
        forward = new[] { fx, fy, fz };
        right = new[] { rx, ry, rz };
        panU = panV = 0;
    }

    /// <summary>Turns the camera (forward and right) by degrees about an axis through the centre.</summary>
    private void Rotate(double[] axis, double degrees)
    {
        forward = RotateVector(forward, axis, degrees);
        right = RotateVector(right, axis, degrees);
    }

    /// <summary>Rodrigues' rotation of v about the unit axis k.</summary>
    private static double[] RotateVector(double[] v, double[] k, double degrees)
    {
        double a = degrees * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        double[] kxv = Cross(k, v);
        double kdv = k[0] * v[0] + k[1] * v[1] + k[2] * v[2];
        return new[]
        {
            v[0] * cos + kxv[0] * sin + k[0] * kdv * (1 - cos),
            v[1] * cos + kxv[1] * sin + k[1] * kdv * (1 - cos),
            v[2] * cos + kxv[2] * sin + k[2] * kdv * (1 - cos),
        };
    }

    private static double[] Cross(double[] a, double[] b) => new[]
    {
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0],
    };
}
