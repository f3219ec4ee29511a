// Stand-in for the hidden string table App.Dicom.StringTable of the 002 sources: the program's own texts are not in this repository.
// Each member returns its own name; only members whose callers need a machine-readable value
// (colour, encoding, pattern, format, DICOM code string, dialog filter) return a neutral value of that kind.

namespace App.Dicom
{
    internal static class StringTable
    {
        public static string GetStringSegment099() => nameof(GetStringSegment099);
        public static string GetStringSegment196() => ".dcm"; // FileCache.cs: extension of a cached copy whose source has none
        public static string GetStringSegment197() => "*"; // FileCache.cs: file search pattern (every cached file)
        public static string GetStringSegment198() => nameof(GetStringSegment198);
    }
}
