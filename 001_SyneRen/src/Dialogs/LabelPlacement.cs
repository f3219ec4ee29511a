using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Dialogs;

/// <summary>
/// 라벨(TextBlock)을 도형(Ellipse 등) 바깥쪽, 지정한 방향으로 일정 간격 떨어진 위치에 배치하는 유틸리티.
/// </summary>
internal static class LabelPlacement
{
    // 표시(mark)된 라벨은 <see cref="PlaceLabels"/> 가 다시 배치하지 않는다.
    // TextBlock 은 삭제되면 GC 되므로 weak 접근에 부담 없음.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBlock, object> s_labelPlaced = new();

    /// <summary>
    /// 이 TextBlock 을 표시한다.
    /// 호출 후 <see cref="IsMarked"/> 가 true 로 반환된다.
    /// </summary>
    public static void MarkLabel(TextBlock label)
        => s_labelPlaced.AddOrUpdate(label, true);

    /// <summary>라벨이 <see cref="MarkLabel"/> 로 표시되었는지.</summary>
    public static bool IsMarked(TextBlock label)
        => s_labelPlaced.TryGetValue(label, out _);

    /// <summary>
    /// 주어진 <see cref="Ellipse"/> 의 캔버스 위치/크기를 기준으로 <paramref name="label"/> 을 배치하는
    /// 편의 오버로드. Ellipse 가 캔버스에 아직 배치되지 않았으면 아무 것도 하지 않는다.
    /// </summary>
    public static void PlaceAroundEllipse(
        TextBlock label,
        Ellipse ellipse,
        double angleDegrees,
        bool flipHorizontal,
        bool flipVertical,
        double zoom,
        double padding)
    {
        // Canvas.GetLeft/GetTop return NaN when the attached property was never set, which is how
        // an unpositioned ellipse is detected.
        var left = Canvas.GetLeft(ellipse);
        var top = Canvas.GetTop(ellipse);
        if (double.IsNaN(left) || double.IsNaN(top))
            return; // 캔버스에 아직 미배치된 상태

        PlaceLabel(
            label,
            left,
            top,
            ellipse.Width,
            ellipse.Height,
            true,
            angleDegrees,
            flipHorizontal,
            flipVertical,
            zoom,
            padding);
    }

    /// <summary>
    /// 요소 리스트(<paramref name="adornments"/>) 에서 첫 Ellipse 와 첫 TextBlock 을 찾아
    /// 라벨을 Ellipse 기준으로 배치. 표시(mark)된 라벨은 건드리지 않는다.
    /// </summary>
    public static void PlaceLabels(
        System.Collections.Generic.IEnumerable<UIElement> adornments,
        double angleDegrees,
        bool flipHorizontal,
        bool flipVertical,
        double zoom,
        double padding)
    {
        Ellipse? ellipse = null;
        TextBlock? label = null;

        // Only the first Ellipse and the first TextBlock count; an element that is taken as the
        // ellipse is never also considered as the label.
        foreach (var element in adornments)
        {
            if (ellipse == null && element is Ellipse foundEllipse)
            {
                ellipse = foundEllipse;
                continue;
            }
            if (label == null && element is TextBlock tb)
                label = tb;
        }

        // Marked labels are left where they are so a label placed by other means is not
        // overwritten on the next layout pass.
        if (ellipse != null && label != null && !IsMarked(label))
            PlaceAroundEllipse(label, ellipse, angleDegrees, flipHorizontal, flipVertical, zoom, padding);
    }

	/// <summary>
	/// Polyline/Polygon 의 Points 로 bounding box 계산.
	///
	/// 반환: 캔버스 좌표계에서 shape 의 left/top/width/height.
	/// 성공 시 true, Points 가 없는 Shape 이거나 비어 있으면 false.
	/// </summary>
	public static bool GetShapeBounds(System.Windows.Shapes.Shape shape,
									  out double left, out double top,
									  out double width, out double height)
	{
		// Outputs are zeroed first so callers see 0 sizes on the false path.
		left = top = width = height = 0;

		System.Windows.Media.PointCollection? pts;
		if (shape is System.Windows.Shapes.Polyline pl) pts = pl.Points;
		else if (shape is System.Windows.Shapes.Polygon pg) pts = pg.Points;
		else pts = null;

		if (pts == null || pts.Count == 0) return false;

		// Min/Max sentinels are always replaced because at least one point exists here; a single
		// point yields width and height 0.
		double minX = double.MaxValue, minY = double.MaxValue;
		double maxX = double.MinValue, maxY = double.MinValue;
		foreach (var p in pts)
		{
			if (p.X < minX) minX = p.X;
			if (p.Y < minY) minY = p.Y;
			if (p.X > maxX) maxX = p.X;
			if (p.Y > maxY) maxY = p.Y;
		}

		// Canvas 로 배치된 shape 의 좌표는 Points 원본 + Canvas.GetLeft/Top.
		double canvasLeft = System.Windows.Controls.Canvas.GetLeft(shape);
		double canvasTop = System.Windows.Controls.Canvas.GetTop(shape);
		// An unset Canvas offset is treated as 0, so Points are taken as canvas coordinates
		// directly.
		if (double.IsNaN(canvasLeft)) canvasLeft = 0;
		if (double.IsNaN(canvasTop)) canvasTop = 0;

		left = minX + canvasLeft;
		top = minY + canvasTop;
		width = maxX - minX;
		height = maxY - minY;
		return true;
	}

    /// <summary>
    /// 라벨이 캔버스에서 차지하는 영역. 라벨 크기는 1/zoom 으로 환산하고,
    /// 회전 각도를 90° 단위로 반올림해 90°/270° 이면 가로/세로를 바꾼다.
    /// </summary>
    public static Rect GetLabelRect(TextBlock label, double zoom, double rotationDegrees)
    {
        // Measuring with infinite space gives the label's natural, unwrapped size.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelW = label.DesiredSize.Width;
        var labelH = label.DesiredSize.Height;

        var left = Canvas.GetLeft(label);
        var top = Canvas.GetTop(label);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        // A zoom at or below 1e-6 falls back to scale 1 to avoid dividing by zero or a negative
        // scale.
        var scale = zoom > 1e-6 ? 1.0 / zoom : 1.0;
        var centerX = left + labelW / 2.0;
        var centerY = top + labelH / 2.0;

        // The double modulo keeps negative angles in 0..3: -90° rounds to -1, -1 % 4 = -1, (-1 +
        // 4) % 4 = 3.
        var quarter = ((int)Math.Round(rotationDegrees / 90.0) % 4 + 4) % 4;
        // At 90° or 270° the label is turned sideways, so width and height swap; e.g. a 40×10
        // label at zoom 2 and 90° occupies 5×20.
        var w = (quarter % 2 == 1 ? labelH : labelW) * scale;
        var h = (quarter % 2 == 1 ? labelW : labelH) * scale;

        return new Rect(centerX - w / 2.0, centerY - h / 2.0, w, h);
    }

    /// <summary>
    /// 캔버스상 top-left(shapeLeft, shapeTop)와 크기(width, height)를 아는 도형 바깥에 라벨을 배치.
    /// 도형 경계는 사각형으로 근사한다.
    /// </summary>
    public static void PlaceLabel(
        TextBlock label,
        double shapeLeft,
        double shapeTop,
        double width,
        double height,
        double angleDegrees,
        bool flipHorizontal,
        bool flipVertical,
        double zoom,
        double padding)
    {
        PlaceLabel(label, shapeLeft, shapeTop, width, height, false, angleDegrees, flipHorizontal, flipVertical, zoom, padding);
    }

    private static void PlaceLabel(
        TextBlock label,
        double shapeLeft,     // shape top-left X (캔버스 좌표)
        double shapeTop,     // shape top-left Y (캔버스 좌표)
        double width,
        double height,
        bool isEllipse, // true 면 타원 경계, false 면 사각형 근사 경계
        double angleDegrees,
        bool flipHorizontal,
        bool flipVertical,
        double zoom,
        double padding)
    {
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelW = label.DesiredSize.Width;
        var labelH = label.DesiredSize.Height;

        // 라벨 크기(화면 픽셀)를 캔버스 좌표로 환산: scale = 1 / zoom
        var scale = zoom > 1e-6 ? 1.0 / zoom : 1.0;

        // The angle is measured counter-clockwise in screen terms; uy is negated because canvas Y
        // grows downward.
        var angleRadians = angleDegrees * Math.PI / 180.0;
        var ux = Math.Cos(angleRadians) * (flipHorizontal ? -1 : 1);
        var uy = -Math.Sin(angleRadians) * (flipVertical ? -1 : 1);

        // shape 의 X/Y 반경
        double px = width / 2;
        double py = height / 2;

        // 도형 중심
        double shapeCenterX = shapeLeft + px;
        double shapeCenterY = shapeTop + py;

        // 라벨 중심이 도형 경계에서 padding + 라벨 반폭만큼 떨어지도록 거리 계산.
        //  - 타원: 경계 거리 = sqrt((px*ux)² + (py*uy)²)
        //  - 그 외: 사각형 근사
        double boundDist;
        if (isEllipse)
        {
            // This is the length of (px·ux, py·uy), not the exact ellipse radius; for axis
            // directions it equals px or py, e.g. ux=1, uy=0 gives px.
            boundDist = Math.Sqrt(px * ux * px * ux + py * uy * py * uy);
        }
        else
        {
            // The rectangle approximation sums the projected half-extents; at 45° with px=py=10 it
            // gives about 14.1.
            boundDist = Math.Abs(ux) * px + Math.Abs(uy) * py;
        }
        // Only the label's half-width is added, in canvas units, so tall labels placed above or
        // below may sit closer to the shape than padding.
        var distance = (boundDist + padding + labelW / 2.0 * scale);

        var centerX = shapeCenterX + ux * distance;
        var centerY = shapeCenterY + uy * distance;

        // Left/Top are set from the unscaled label size while distance used the 1/zoom size, so
        // the label's centre lands on the computed point only at zoom 1.
        Canvas.SetLeft(label, centerX - labelW / 2.0);
        Canvas.SetTop(label, centerY - labelH / 2.0);
    }
}
