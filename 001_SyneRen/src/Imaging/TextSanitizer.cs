using System.Globalization;
using System.Linq;
using System.Text;
using Dialogs;
using Resources;

namespace Imaging;

/// <summary>
/// Cleans DICOM text values for display.
/// </summary>
internal static class TextSanitizer
{
    /// <summary>Cleans a value such as a DICOM age and writes a number with a unit
    /// letter in compact form (leading zeros dropped, unit upper-cased).</summary>
    public static string NormalizeLabel(string? age)
    {
        // Values shorter than 2 characters, including the default text, cannot hold a number and a
        // unit.
        string formatted = SanitizeText(age, true);
        if (formatted.Length < 2)
            return formatted;

        char suffix = formatted[^1];
        // Examples: "012y" becomes "12Y". A negative number or one that does not parse is returned
        // unchanged.
        if (char.IsLetter(suffix)
            && int.TryParse(formatted[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
            && n >= 0)
        {
            if (n != 0)
                return n.ToString(CultureInfo.InvariantCulture) + char.ToUpperInvariant(suffix);
            // An age of zero shows localized text in place of "0".
            return Localizer.Choose(StringTable.piu(), StringTable.piv());
        }

        return formatted;
    }

    /// <summary>
    /// Cleans a raw DICOM string: replaces embedded NULs and caret separators with
    /// spaces, trims, drops control and replacement characters, and returns the
    /// default text when nothing readable remains.
    /// </summary>
    public static string SanitizeText(string? raw, bool normalize = true)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return StringTable.GetString15();

        // NUL and caret both become spaces before the trim, so padding and name separators are
        // removed together.
        string cleaned = raw.Replace('\0', ' ').Replace('^', ' ').Trim();
        // Repeats until no match remains, because one Replace pass can leave new matches.
        while (cleaned.Contains(StringTable.GetString235()))
            cleaned = cleaned.Replace(StringTable.GetString235(), StringTable.GetString323());

        var sb = new StringBuilder(cleaned.Length);
        foreach (char c in cleaned)
        {
            // Control characters are dropped except newline, carriage return and tab.
            if (c >= ' ' || c == '\n' || c == '\r' || c == '\t')
            {
                if (c != '\uFFFD')
                    sb.Append(c);
            }
        }

        string result = sb.ToString().Trim();

        // Text made only of '?' and spaces comes from failed decoding, so the default text is
        // returned.
        if (result.Length > 0 && result.All(c => c == '?' || c == ' '))
            return StringTable.GetString15();

        return result;
    }
}
