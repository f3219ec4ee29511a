using System;
using System.Text.Json;
using Resources;

namespace Imaging;

internal sealed class ReportInstance
{
    public string SopInstanceUid     { get; set; } = Strings.Unknown();
    public string SeriesInstanceUid  { get; set; } = Strings.Unknown();
    public string StudyInstanceUid   { get; set; } = Strings.Unknown();
    public int    Version            { get; set; }
    public string Author             { get; set; } = Strings.Unknown();
    public string Creator            { get; set; }
    public string ReferringVet       { get; set; }
    public string SavedAt            { get; set; } = Strings.Unknown();
    public Document  Findings     { get; set; } = new();
    public Document  Impression   { get; set; } = new();
    public string       Calc         { get; set; }
    public bool         Deleted      { get; set; }

    public string Token
    {
        get
        {
            return $"{SopInstanceUid}{Strings.Sidecar_TokenSuffix()}{Version}";
        }
    }

    /// <summary>
    /// A bare SOP instance UID also matches, so it selects this record whatever its version; null
    /// never matches.
    /// </summary>
    public bool MatchesToken(string token) =>
        token != null && (token == Token || token == SopInstanceUid);
}

internal sealed record InstanceRef(
    string SeriesUid,
    string SopUid,
    int    Version,
    string ContentDate,
    string ContentTime)
{
    /// <summary>
    /// Built the same way as ReportInstance.Token, so a record and its content key give equal tokens
    /// for the same UID and version.
    /// </summary>
    public string Token => $"{SopUid}{Strings.Sidecar_TokenSuffix()}{Version}";

    public bool MatchesIdentifier(string token) =>
        token != null && (token == Token || token == SopUid);
}
