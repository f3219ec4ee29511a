/*
 * Markup extension that converts its Value string to the declared type of the target property with
 * that type's TypeConverter and invariant culture. It returns the raw string when no type can be
 * found or the converter cannot read strings.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Baml2006;
using System.Windows.Markup;
using Resources;

namespace SyneRen;

[MarkupExtensionReturnType(typeof(object))]
internal sealed class TExtension : MarkupExtension
{
    private string fallbackText = Strings.lkn();

    private string valueText = Strings.lkn();

    public string Fallback
    {
        get
        {
            return this.fallbackText;
        }
        set
        {
            this.fallbackText = value;
        }
    }

    public string Value
    {
        get
        {
            return this.valueText;
        }
        set
        {
            this.valueText = value;
        }
    }

    public TExtension()
    {
    }

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        string text = this.Value;
        // A DependencyProperty or CLR property gives its declared type, while a missing service
        // provider or any other target gives null.
        Type? type = (serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget)?.TargetProperty switch
        {
            DependencyProperty dependencyProperty => dependencyProperty.PropertyType,
            PropertyInfo propertyInfo => propertyInfo.PropertyType,
            _ => null,
        };
        
        if (type == null || type == typeof(string) || type == typeof(object))
        {
            return text;
        }
        
        TypeConverter converter = TypeDescriptor.GetConverter(type);
        if (!converter.CanConvertFrom(typeof(string)))
        {
            return text;
        }
        
        // For a double property, a Value of "1.5" becomes 1.5 regardless of the current culture.
        return converter.ConvertFromInvariantString(text);
    }
}
