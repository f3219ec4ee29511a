namespace SyneRen.Services;

/// <summary>
/// Where a report template comes from or is stored (TemplateStore, Settings, the report window).
/// </summary>
internal enum TemplateScope
{
    BuiltIn,
    Shared,
    Personal,
    Calculator,
    Generate,
}
