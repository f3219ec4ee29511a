using System.Reflection;

namespace Dialogs;

/// <summary>The product name shown in the licence window, read like LicenseService.GetAssemblyVersion.</summary>
internal static class ProductInfo
{
    public static string GetProductName()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        string product = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        return string.IsNullOrWhiteSpace(product) ? asm.GetName().Name : product;
    }
}
