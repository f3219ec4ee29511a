/*
 * Supplies XAML markup extensions and a small text helper. TExtension returns its En text,
 * converted through the target property's TypeConverter when that property is neither string nor
 * object. OnlyExtension maps an edition name to Visible or Collapsed by comparing it, ignoring
 * case, with StringTable's active edition. Localizer returns its en argument and formats counts
 * and dataset fields using invariant culture and single spaces.
 */
using Resources;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyneRen
{
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
    internal sealed class TExtension : System.Windows.Markup.MarkupExtension
    {
        public string Ko { get; set; } = StringTable.GetString15();
        public string En { get; set; } = StringTable.GetString15();

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var en = En;
            // A null service provider, a missing IProvideValueTarget or a target property of
            // another kind leaves targetType null, so the raw English string is returned.
            System.Type targetType = (serviceProvider?.GetService(typeof(System.Windows.Markup.IProvideValueTarget)) as System.Windows.Markup.IProvideValueTarget)?.TargetProperty switch
            {
                DependencyProperty dp => dp.PropertyType,
                System.Reflection.PropertyInfo pi => pi.PropertyType,
                _ => null,
            };
            if (targetType == null || targetType == typeof(string) || targetType == typeof(object)) return en;
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(targetType);
            // ConvertFromInvariantString parses without regard to the UI culture, so "0.5" on a
            // double target such as Opacity becomes 0.5 everywhere. A type whose converter cannot
            // read strings gets the text back unchanged.
            return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(en)! : en;
        }
    }

    [System.Windows.Markup.MarkupExtensionReturnType(typeof(Visibility))]
    internal sealed class OnlyExtension : System.Windows.Markup.MarkupExtension
    {
        /// <summary>
        /// With no argument, the element is Visible only when the default edition equals the active
        /// one.
        /// </summary>
        public string Edition { get; set; } = StringTable.GetDefaultEdition();
        public OnlyExtension() { }
        public OnlyExtension(string edition) { Edition = edition; }
        public override object ProvideValue(IServiceProvider serviceProvider)
            => string.Equals(Edition, StringTable.GetActiveEdition(), StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    }
}

namespace Dialogs
{
    internal static class Localizer
    {
        public static string Choose(string ko, string en) => en;

        // Stand-ins for the hidden texts (Dialogs/DicomExporter.cs): the key, the invariant number,
        // and the key joined with its values.
        public static string GetString(string key) => key;

        /// <summary>
        /// Invariant culture fixes the sign format, so -3 always gives "-3".
        /// </summary>
        public static string FormatCount(int count) => count.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// For example, ("Rows", "2", "10") gives "Rows 2 10". A null argument becomes an empty
        /// field, which leaves two adjacent spaces.
        /// </summary>
        public static string FormatDatasetValue(string key, string index, string count) => string.Join(" ", key, index, count);
    }
}
