// Stand-in for the hidden dialog-text constants ValueInputDialog reads (like the string tables in
// this folder): each member holds its own name.
namespace VetSliceDicomViewer.Utilities;

internal static class TestIds
{
    public const string DialogHintGrayOnly = nameof(DialogHintGrayOnly);
    public const string DialogHintGrayOnlyLabel = nameof(DialogHintGrayOnlyLabel);
    public const string DialogOk = nameof(DialogOk);
    public const string DialogOkLabel = nameof(DialogOkLabel);
    public const string DialogCancel = nameof(DialogCancel);
    public const string DialogCancelLabel = nameof(DialogCancelLabel);
    public const string DialogValue2Label = nameof(DialogValue2Label);
    public const string DialogNumericMessage = nameof(DialogNumericMessage);
    public const string DialogValidationTitle = nameof(DialogValidationTitle);
    public const string DialogValidationTitleLabel = nameof(DialogValidationTitleLabel);
}
