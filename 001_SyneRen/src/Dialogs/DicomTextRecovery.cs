/*
 * Recovers readable text for a DICOM tag whose bytes may not match the dataset's declared
 * character set. ReadBestString gathers candidates from the raw element bytes, decoded as code
 * page 949, as strict UTF-8 and with a fallback encoding. It adds the library's own string and
 * that string read again as code page 949. Consider cleans and scores each candidate with
 * ScoreText and keeps the highest. Both encodings are built once in the static constructor and
 * shared by every call.
 */
using System.Runtime.InteropServices;
using System.Text;
using FellowOakDicom;
using Resources;

namespace Dialogs;

internal static class DicomTextRecovery
{
    /// <summary>
    /// Used both to decode raw bytes and to turn the library string back into bytes for the code
    /// page 949 reading.
    /// </summary>
    private static readonly Encoding fallbackEncoding;
    private static readonly Encoding koreanEncoding;

    static DicomTextRecovery()
    {
        fallbackEncoding = Encoding.GetEncoding(StringTable.GetString2346());
        // The provider must be registered before code page 949 is requested, or GetEncoding
        // throws. Bytes that are no Korean text throw, so that decoding drops out.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        koreanEncoding = Encoding.GetEncoding(949, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }

    public static string ReadBestString(DicomDataset dataset, DicomTag tag)
    {
        if (dataset == null || !dataset.Contains(tag))
        {
            return StringTable.GetString15();
        }
        TextCandidate best = default;
        byte[] raw = null;
        try
        {
            DicomElement element = dataset.GetDicomItem<DicomElement>(tag);
            if (element != null)
            {
                raw = element.Buffer?.Data;
            }
        }
        catch
        {
        }
        string decoded = null;
        try
        {
            decoded = dataset.GetString(tag);
        }
        catch
        {
        }
        // Starting at int.MinValue lets the first non-empty candidate win; if none comes, the
        // GetString15 text is returned.
        best.Text = StringTable.GetString15();
        best.Score = int.MinValue;
        // Bytes with ISO 2022 escape sequences (ESC) are left to the library string, which reads
        // them by the dataset's character set; decoded whole, the escapes would show in the text.
        if (raw != null && raw.Length > 0 && Array.IndexOf(raw, (byte)0x1B) < 0)
        {
            try
            {
                Consider(koreanEncoding.GetString(raw), ref best);
            }
            catch
            {
            }
            try
            {
                // The strict decoder throws on malformed UTF-8, so only well-formed byte sequences
                // become a candidate.
                Consider(new UTF8Encoding(false, true).GetString(raw), ref best);
            }
            catch
            {
            }
            try
            {
                Consider(fallbackEncoding.GetString(raw), ref best);
            }
            catch
            {
            }
        }
        // Consider replaces only on a higher score, so a tie goes to the earlier candidate: code
        // page 949, then UTF-8, then the fallback, then the library string, then its re-read.
        Consider(decoded, ref best);
        if (!string.IsNullOrEmpty(decoded))
        {
            try
            {
                byte[] bytes = fallbackEncoding.GetBytes(decoded);
                Consider(koreanEncoding.GetString(bytes), ref best);
            }
            catch
            {
            }
        }
        if (string.IsNullOrWhiteSpace(best.Text) && !string.IsNullOrWhiteSpace(decoded))
        {
            best.Text = Clean(decoded);
        }
        return best.Text;
    }

    /// <summary>
    /// Hangul syllables count 4 each, compatibility and conjoining jamo 2 and ASCII 1. U+FFFD costs
    /// 3, other Latin-1 characters 2 and anything else 1. With any Hangul the result is hangul*10 +
    /// ascii - penalty, so two syllables and a space give 81. Without Hangul, penalties weigh
    /// triple, so two Latin-1 characters give -12.
    /// </summary>
    private static int ScoreText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return -100;
        }
        int hangul = 0;
        int ascii = 0;
        int penalty = 0;
        foreach (char ch in text)
        {
            if (ch >= '\uAC00' && ch <= '\uD7A3')
            {
                hangul += 4;
            }
            else if (ch >= '\u3130' && ch <= '\u318F')
            {
                hangul += 2;
            }
            else if (ch >= '\u1100' && ch <= '\u11FF')
            {
                hangul += 2;
            }
            else if (ch <= 127)
            {
                ascii++;
            }
            else if (ch == '\uFFFD')
            {
                penalty += 3;
            }
            else if (ch >= 128 && ch <= 255)
            {
                penalty += 2;
            }
            else
            {
                penalty++;
            }
        }
        if (hangul > 0)
        {
            return hangul * 10 + ascii - penalty;
        }
        return ascii - penalty * 3;
    }

    private static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return StringTable.GetString15();
        }
        text = text.Replace(StringTable.GetString2347(), StringTable.GetString323()).Replace(StringTable.GetString2306(), StringTable.GetString323());
        // The loop runs until no GetString235 text is left, so it also catches occurrences that
        // one pass of Replace forms anew.
        while (text.Contains(StringTable.GetString235()))
        {
            text = text.Replace(StringTable.GetString235(), StringTable.GetString323());
        }
        // The NUL that pads an odd-length UI value is dropped with the white space.
        return text.TrimEnd('\0').Trim();
    }

    private static void Consider(string text, ref TextCandidate best)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // Cleaning before scoring means the score belongs to exactly the text that is kept.
        text = Clean(text);
        int score = ScoreText(text);
        if (score > best.Score)
        {
            best.Score = score;
            best.Text = text;
        }
    }

    /// <summary>
    /// A mutable pair passed by ref, so Consider can update the running best in place.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct TextCandidate
    {
        public int Score;
        public string Text;
    }
}
