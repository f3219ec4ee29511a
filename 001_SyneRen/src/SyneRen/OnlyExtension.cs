/*
 * Markup extension that returns Visible when its Edition string matches a fixed resource string
 * and Collapsed otherwise, so XAML elements can be shown for only that one value.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using Resources;

namespace SyneRen;

[MarkupExtensionReturnType(typeof(Visibility))]
internal sealed class OnlyExtension : MarkupExtension
{
    private string edition = Strings.ogu();

    public string Edition
    {
        get
        {
            return this.edition;
        }
        set
        {
            this.edition = value;
        }
    }

    public OnlyExtension()
    {
    }

    public OnlyExtension(string edition)
    {
        Edition = edition;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The comparison is ordinal and ignores case, so a null Edition never matches a non-null
        // resource string.
        return string.Equals(this.Edition, Strings.ogv(), StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    }
}
