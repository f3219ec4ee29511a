/*
 * WPF binding converters that expose ModalityPalette to XAML: brushes for a modality code, the
 * split list of codes, and a visibility that hides empty text. All three are one-way, because
 * ConvertBack returns Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using App.Dialogs;
using Resources;

namespace SyneRen.Services;

internal sealed class ModalityBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A parameter equal to Strings.qdd() gives the solid foreground brush; any other
        // parameter, including null, gives the gradient background.
        if (parameter as string == Strings.qdd())
        {
            // Values that are not strings become null and so get the default colours.
            return ModalityPalette.CreateSolidBrush(value as string);
        }

        return ModalityPalette.CreateGradientBrush(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

internal sealed class ModalitySplitConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-string values reach SplitModalities as null and use its fallback.
        return ModalityPalette.SplitModalities(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

internal sealed class EmptyToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, non-string and whitespace-only values all collapse the element.
        return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
