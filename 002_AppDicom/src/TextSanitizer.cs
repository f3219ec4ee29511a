using System.Globalization;
using System.Linq;
using System.Text;

namespace App.Dicom;

internal static class TextSanitizer
{
    /// <summary>
    /// Cleans a value made of a number followed by a unit letter and upper-cases the letter.
    /// A zero number yields a fixed placeholder text; anything else is returned cleaned only.
    /// </summary>
    public static string NormalizeLabel(string age)
    {
        string source = SanitizeText(age);
        int n = source.Length;
        // Fewer than two characters cannot hold both a number and a unit letter.
        if (n < 2) return source;
        char last = source[n - 1];
        if (!char.IsLetter(last)) return source;
        // For example, "003d" becomes "3D". Negative numbers fail the check and are returned
        // cleaned only.
        if (int.TryParse(source[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int val) && val >= 0)
        {
            return val == 0
                ? MessageFormatter.Combine(StringTable.GetStringSegment341(), StringTable.GetStringSegment342())
                : $"{val.ToString(CultureInfo.InvariantCulture)}{char.ToUpperInvariant(last)}";
        }
        return source;
    }

	/// <summary>Cleans a raw DICOM text value for display: replaces padding and component separators and strips control characters.</summary>
	public static string SanitizeText(string? s, bool treatNbspAsSpace = true)
	{
		if (string.IsNullOrWhiteSpace(s))
			return StringTable.GetStringSegment019();
		s = s.Replace('\0', ' ').Replace('^', ' ').Trim();
		// A single Replace pass does not rescan its own output, so this repeats until the segment
		// is gone.
		while (s.Contains(StringTable.GetStringSegment162()))
			s = s.Replace(StringTable.GetStringSegment162(), StringTable.GetStringSegment031());
		StringBuilder sb = new(s.Length);
		foreach (char c in s)
		{
			// Keeps printable characters plus newline, carriage return and tab. Drops other
			// control characters and the U+FFFD replacement character.
			if (c >= ' ' || c == '\n' || c == '\r' || c == '\t')
				if (c != '\uFFFD')
					sb.Append(c);
		}
		string trimmed = sb.ToString().Trim();
		// A value such as "?? ?" gets the same fallback as empty input.
		if (trimmed.Length > 0 && trimmed.All(ch => ch == '?' || ch == ' '))
			return StringTable.GetStringSegment019();
		return trimmed;
	}
}
