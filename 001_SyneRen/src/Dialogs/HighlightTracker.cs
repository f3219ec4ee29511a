using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace Dialogs;

/// <summary>
/// 측정/주석 오버레이의 시각 요소들을 "강조 모드"와 "정상 모드"로 전환한다.
///
/// 동작:
/// - <see cref="Highlight"/>: 전달된 모든 UIElement 를 스캔해 Shape 의 Stroke 를
///   하늘색(Brush 캐시)으로 바꾸고 원래 값을 저장. 불투명한(Alpha > 200) 단색 Fill 도 교체.
///   TextBlock 은 Foreground 만 교체.
/// - <see cref="Restore"/>: 저장된 원본을 모두 복원.
/// - <see cref="Highlight"/> 는 호출될 때마다 이전 적용분을 먼저 복원한 뒤 새로 적용한다.
/// </summary>
internal sealed class HighlightTracker
{
    // Stroke 를 교체할 때 각 Shape 에 개별로 newBrush 인스턴스를 만들면 메모리 낭비.
    // Frozen 된 하나의 SolidColorBrush 를 해당 프로세스 내 재사용하기 위해 static 캐시.
    private static readonly Brush s_hideBrush = CreateHideBrush();

    /// <summary>
    /// One entry per touched element; the unused slots stay null so Restore can tell Shapes from
    /// TextBlocks by type and put back exactly what was swapped.
    /// </summary>
    private readonly List<(UIElement Element, Brush? StrokeBackup, Brush? FillBackup, Brush? TextForegroundBackup)> _backup = new();

    /// <summary>처리(강조 적용)된 요소가 1개라도 있으면 true.</summary>
    public bool Active => _backup.Count > 0;

    /// <summary>
    /// 전달된 요소들에 강조 모드를 적용. 이전에 적용된 요소는 먼저 복원한다.
    /// 호출 후 강조된 요소는 <see cref="_backup"/> 에 원본이 저장된다.
    /// </summary>
    public void Highlight(IEnumerable<UIElement> elements)
    {
        // 이전 적용분을 복원하고 백업 목록을 비운 뒤 새로 적용.
        Restore();
        // Elements that are neither Shape nor TextBlock are skipped and get no backup entry, so
        // Active stays false if nothing matched.
        foreach (var el in elements)
        {
            switch (el)
            {
                case Shape shape:
                    // The original Fill is saved even when it is not replaced, so Restore writing
                    // it back is a no-op for translucent or non-solid fills.
                    _backup.Add((shape, shape.Stroke, shape.Fill, null));
                    shape.Stroke = s_hideBrush;
                    var solidFill = shape.Fill as SolidColorBrush;
                    // Only solid fills with alpha above 200 are recoloured; a semi-transparent or
                    // gradient fill keeps its look so the highlighted shape does not become a
                    // solid blob.
                    if (solidFill is { Color.A: > 200 })
                        shape.Fill = s_hideBrush;
                    break;
                case TextBlock text:
                    _backup.Add((text, null, null, text.Foreground));
                    text.Foreground = s_hideBrush;
                    break;
            }
        }
    }

    /// <summary>강조 모드 해제 — 각 요소의 원본 Stroke/Fill/Foreground 복원.</summary>
    public void Restore()
    {
        // Restore is idempotent: the list is cleared afterwards, so a second call does nothing.
        foreach (var (el, stroke, fill, textForeground) in _backup)
        {
            switch (el)
            {
                case Shape shape:
                    shape.Stroke = stroke;
                    shape.Fill = fill;
                    break;
                case TextBlock text:
                    text.Foreground = textForeground;
                    break;
            }
        }
        _backup.Clear();
    }

    private static Brush CreateHideBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7));
        // A frozen brush cannot be modified, so sharing one instance across every highlighted
        // element cannot leak changes between them.
        brush.Freeze(); // Frozen 하면 스레드 간 공유/캐싱 안전.
        return brush;
    }
}
