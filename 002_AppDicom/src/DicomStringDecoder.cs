using System;
using System.Linq;
using System.Text;
using FellowOakDicom;

namespace App.Dicom;

/// <summary>
/// DICOM 텍스트 태그의 한글이 깨지지 않도록 여러 인코딩 후보로 디코딩하고,
/// 한글 점수가 가장 높은 결과를 고른다.
/// </summary>
internal static class DicomStringDecoder
{
    static readonly Encoding FallbackEncoding;
    static readonly Encoding Cp949;

    static DicomStringDecoder()
    {
        // The fallback encoding is resolved before the code-pages provider is registered, so it
        // must be one the runtime supports without that provider.
        FallbackEncoding = Encoding.GetEncoding(StringTable.GetStringSegment160());
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Code page 949 is only available after the provider registration on the line above.
        Cp949 = Encoding.GetEncoding(949);
    }

    /// <summary>
    /// 가장 그럴듯한 디코딩 문자열을 반환한다.
    /// CP949·UTF-8·보조 인코딩·라이브러리 결과 여러 후보 중 점수가 높은 결과를 고른다.
    /// </summary>
    public static string GetDicomText(DicomDataset dataset, DicomTag tag)
    {
        if (dataset == null || !dataset.Contains(tag)) return "";

        int bestScore = int.MinValue;
        string best = "";

        // Each candidate is cleaned before scoring, so the kept result is already in its cleaned
        // form.
        void Consider(string? candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return;
            candidate = CleanDicomText(candidate);
            int s = ScoreDecodedText(candidate);
            // 동점이면 먼저 나온 후보 유지, 점수가 더 높을 때만 갱신
            if (s > bestScore)
            {
                bestScore = s;
                best = candidate;
            }
        }

        byte[]? raw = null;
        string? lib = null;
        try
        {
            var el = dataset.GetDicomItem<DicomElement>(tag);
            if (el != null) raw = el.Buffer?.Data;
        }
        catch { }
        // Raw bytes and the library string are read separately so that a failure in one still
        // leaves the other as a candidate.
        try { lib = dataset.GetString(tag); } catch { }

        if (raw != null && raw.Length > 0)
        {
            // (1) CP949 명시
            try { Consider(Cp949.GetString(raw)); } catch { }
            try { Consider(Encoding.UTF8.GetString(raw)); } catch { }
            // (2) 보조 인코딩
            try { Consider(FallbackEncoding.GetString(raw)); } catch { }
        }

        // (3) fo-dicom Get (라벨 기반)
        Consider(lib);

        // (4) 라이브러리 결과를 보조 인코딩 바이트로 되돌려 CP949로 재해석
        if (!string.IsNullOrEmpty(lib))
        {
            try
            {
                // This round trip only helps when the fallback encoding maps each original byte
                // back to itself; otherwise the CP949 result is simply outscored.
                byte[] bytes = FallbackEncoding.GetBytes(lib);
                Consider(Cp949.GetString(bytes));
            }
            catch { }
        }

        // If every candidate was empty, the library string is still returned cleaned rather than
        // an empty string.
        if (string.IsNullOrWhiteSpace(best) && !string.IsNullOrWhiteSpace(lib))
            best = CleanDicomText(lib);

        return best;
    }

    /// <summary>높을수록 사람이 읽을 수 있는 한글에 가깝다.</summary>
    static int ScoreDecodedText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return -100;

        int hangulSyllables = 0;
        int asciiWords = 0;
        int replacement = 0;
        foreach (char c in text)
        {
            // A complete syllable counts double a standalone jamo, and any Hangul then multiplies
            // the total by ten, so "홍길동" (12 × 10 = 120) beats any plausible ASCII-only result.
            if (c >= 0xAC00 && c <= 0xD7A3) { hangulSyllables += 4; continue; }
            if (c >= 0x3130 && c <= 0x318F) { hangulSyllables += 2; continue; }
            if (c >= 0x1100 && c <= 0x11FF) { hangulSyllables += 2; continue; }
            if (c <= 127) { asciiWords++; continue; }
            if (c == 0xFFFD) { replacement += 3; continue; }
            // Latin-1 range characters usually come from CP949 bytes decoded the wrong way, so
            // they cost more than other non-ASCII characters.
            if (c >= 128 && c <= 255) { replacement += 2; continue; }
            replacement += 1;
        }

        if (hangulSyllables > 0) return hangulSyllables * 10 + asciiWords - replacement;
        // Without Hangul, each penalty point counts triple, so "Max" scores 3, while "Ã©" scores 1
        // − 6 = −5.
        return asciiWords - replacement * 3;
    }

    static string CleanDicomText(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Full-width and ASCII carets (DICOM name component separators) both become spaces.
        s = s.Replace("＾", " ", StringComparison.Ordinal).Replace("^", " ", StringComparison.Ordinal);
        while (s.Contains("  ", StringComparison.Ordinal))
            s = s.Replace("  ", " ", StringComparison.Ordinal);
        return s.Trim();
    }
}
