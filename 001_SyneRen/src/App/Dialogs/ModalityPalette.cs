/*
 * Maps modality codes to background and foreground colours, builds frozen brushes from them, and
 * splits a combined modality string into distinct codes for display. Both brush factories look up
 * colours through GetColorPair, and unknown or missing codes fall back to a single default pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Resources;

namespace App.Dialogs;

/// <summary>
/// Colour scheme for modality badges.
/// </summary>
internal static class ModalityPalette
{
    /// <summary>
    /// Keys compare case-insensitively, and several codes share the same colour pair.
    /// </summary>
    private static readonly Dictionary<string, (Color Background, Color Foreground)> Palette = new(StringComparer.OrdinalIgnoreCase)
    {
        [Strings.ooy()] = (Color.FromRgb(31, 59, 110), Color.FromRgb(156, 194, 255)),
        [Strings.pap()] = (Color.FromRgb(59, 42, 110), Color.FromRgb(198, 178, 255)),
        [Strings.pan()] = (Color.FromRgb(31, 90, 68), Color.FromRgb(158, 240, 200)),
        [Strings.pao()] = (Color.FromRgb(31, 85, 96), Color.FromRgb(142, 230, 240)),
        [Strings.paq()] = (Color.FromRgb(31, 85, 96), Color.FromRgb(142, 230, 240)),
        [Strings.oza()] = (Color.FromRgb(90, 74, 31), Color.FromRgb(255, 224, 138)),
        [Strings.pas()] = (Color.FromRgb(90, 31, 68), Color.FromRgb(255, 179, 223)),
        [Strings.pwm()] = (Color.FromRgb(90, 52, 31), Color.FromRgb(255, 192, 138)),
        [Strings.pwn()] = (Color.FromRgb(90, 52, 31), Color.FromRgb(255, 192, 138)),
    };

    private static readonly (Color Background, Color Foreground) DefaultColors =
        (Color.FromRgb(42, 53, 72), Color.FromRgb(200, 211, 227));

    public static (Color Background, Color Foreground) GetColorPair(string? code)
    {
        // Codes are trimmed before lookup, so padded values still match. Null or unknown codes get
        // DefaultColors.
        if (code == null || !Palette.TryGetValue(code.Trim(), out var colors))
        {
            return DefaultColors;
        }

        return colors;
    }

    public static Brush CreateGradientBrush(string? code)
    {
        var background = GetColorPair(code).Background;
        // The gradient runs at 90 degrees, from a colour 10% lighter down to the plain background.
        var brush = new LinearGradientBrush(LightenColor(background, 0.1), background, 90.0);
        // Freezing makes the brush read-only and usable from any thread. Each call still returns a
        // new brush.
        brush.Freeze();
        return brush;
    }

    public static Brush CreateSolidBrush(string? code)
    {
        var brush = new SolidColorBrush(GetColorPair(code).Foreground);
        brush.Freeze();
        return brush;
    }

    public static IReadOnlyList<string> SplitModalities(string? modalities)
    {
        // Splits on backslash, comma, slash and space, then upper-cases and drops duplicates. Null
        // input falls back to Strings.lkn().
        var all = (modalities ?? Strings.lkn())
            .Split(new[] { '\\', ',', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(modality => modality.Trim().ToUpperInvariant())
            .Where(modality => modality.Length > 0)
            .Distinct()
            .ToList();

        // Five codes are filtered out. If that leaves nothing, the unfiltered list is returned, so
        // the original codes still show.
        var imaging = all
            .Where(modality => modality != Strings.qjj() &&
                               modality != Strings.qil() &&
                               modality != Strings.qos() &&
                               modality != Strings.ozf() &&
                               modality != Strings.ozc())
            .ToList();

        return imaging.Count > 0 ? imaging : all;
    }

    /// <summary>
    /// Moves each channel toward 255 by the given fraction and truncates the result. For example, R
    /// 31 with 0.1 gives 31 + 224 × 0.1 = 53.4, stored as 53. Math.Min caps amounts above 1.
    /// </summary>
    internal static Color LightenColor(Color color, double amount)
    {
        return Color.FromRgb(
            (byte)Math.Min(255.0, color.R + (255 - color.R) * amount),
            (byte)Math.Min(255.0, color.G + (255 - color.G) * amount),
            (byte)Math.Min(255.0, color.B + (255 - color.B) * amount));
    }
}
