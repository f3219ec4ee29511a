/*
 * Talks to a remote license and update server over JSON, and accepts a reply only after an ECDSA
 * signature check with a built-in public key. Every POST carries a fresh nonce. The client
 * rebuilds the message it expects from that nonce, the canonical serial, the machine id and the
 * raw numbers in the reply, then verifies the server's signature over it. Failures of any kind
 * turn into neutral results (unreachable, null or false) rather than exceptions. A signed lease
 * from CheckLicenseAsync can later be rechecked offline by TryValidateLease or TryReadLeaseExpiry.
 * One static HttpClient with a 10-second timeout is shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Resources;

namespace Dialogs
{
    /// <summary>
    /// Stateless apart from its static readonly fields, so its methods can be called from any
    /// thread without setup.
    /// </summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Base address used only by FetchRemoteSettingsAsync, through a plain GET.
        /// </summary>
        private static readonly string serverUrl = StringTable.oqc();
        /// <summary>
        /// Prefix for every path passed to PostJsonAsync. The path is appended by plain string
        /// concatenation.
        /// </summary>
        private static readonly string updateServerUrl = StringTable.oqd();
        /// <summary>
        /// A timeout surfaces as an exception, which each caller's catch block turns into its
        /// failure result.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// Base64 SubjectPublicKeyInfo that is decoded and imported again on each VerifySignature
        /// call.
        /// </summary>
        private static readonly string SigVerifyKeySpki = StringTable.oqe();
        private static readonly string MessagePrefix = StringTable.oqg();
        private static readonly string SettingsQuery = StringTable.oqh();
        /// <summary>
        /// Consulted by IsAllowedUrl only for the second allowed host. The first host is accepted
        /// on any path.
        /// </summary>
        private static readonly string[] AllowedPathPrefixes = new string[] { StringTable.oqi(), StringTable.oqj() };

        /// <summary>
        /// Turns 16 random bytes into 32 lowercase hex characters. Signed replies must include this
        /// nonce, so a reply signed for an earlier request fails verification.
        /// </summary>
        private static string GenerateNonce()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        /// <summary>
        /// Trims, upper-cases and strips whatever matches the opb pattern, then requires the whole
        /// pattern built around LicenseManager2.SerialPrefix. On a mismatch it returns the
        /// StringTable.GetString15 value, so the signed message carries that value in place of the
        /// serial.
        /// </summary>
        private static string CanonicalizeSerial(string serial)
        {
            string normalized = Regex.Replace((serial ?? StringTable.GetString15()).Trim().ToUpperInvariant(), StringTable.opb(), StringTable.GetString15());
            if (!Regex.IsMatch(normalized, StringTable.odo() + LicenseManager2.SerialPrefix + StringTable.opc()))
            {
                return StringTable.GetString15();
            }

            return normalized;
        }

        /// <summary>
        /// Same trim and upper-case as CanonicalizeSerial but without stripping. Input that fails
        /// the opd pattern is replaced by the StringTable.GetString15 value.
        /// </summary>
        private static string CanonicalizeMachineId(string machineId)
        {
            string normalized = (machineId ?? StringTable.GetString15()).Trim().ToUpperInvariant();
            if (!Regex.IsMatch(normalized, StringTable.opd()))
            {
                return StringTable.GetString15();
            }

            return normalized;
        }

        /// <summary>
        /// Returns false on a blank signature, bad base64, a key import error or a mismatch,
        /// because the catch absorbs every exception. The signature must be raw fixed-length r||s
        /// (IEEE P1363), not DER, and the message is hashed as UTF-8 with SHA-256.
        /// </summary>
        private static bool VerifySignature(string message, string sigBase64)
        {
            if (string.IsNullOrWhiteSpace(sigBase64)) return false;
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SigVerifyKeySpki), out _);
                byte[] sig = Convert.FromBase64String(sigBase64);
                byte[] data = Encoding.UTF8.GetBytes(message);
                return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned response and must dispose it. Every caller here does so
        /// with a using declaration.
        /// </summary>
        private static async Task<HttpResponseMessage> PostJsonAsync(string path, Dictionary<string, object> fields)
        {
            string body = JsonSerializer.Serialize(fields);
            using var content = new StringContent(body, Encoding.UTF8, StringTable.rfb());
            return await httpClient.PostAsync(updateServerUrl + path, content);
        }

        /// <summary>
        /// Shared by ValidateLeaseAsync and ReportHeartbeatAsync. ClientVersion is declared further
        /// down, but it is read only inside this method, so the type initializer has always set it
        /// before this runs.
        /// </summary>
        private static Dictionary<string, object> BuildRequestPayload(string serial, string machineId)
        {
            return new Dictionary<string, object>
            {
                [StringTable.ope()] = serial,
                [StringTable.opf()] = machineId,
                [StringTable.opg()] = Environment.MachineName,
                [StringTable.oph()] = Environment.OSVersion.VersionString,
                [StringTable.opi()] = ClientVersion,
                [StringTable.opj()] = StringTable.opk()
            };
        }

        public static string GetAssemblyVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                string cleaned = info.Split('+')[0];
                return cleaned;
            }
            return asm.GetName().Version?.ToString() ?? StringTable.opl();
        }

        /// <summary>
        /// Posts the key, fingerprint, nonce and a fixed 3, then verifies the signed reply. A bad
        /// signature, a bad status, malformed JSON or an exception all report ServerReachable =
        /// false. Callers therefore see a rejected reply exactly as they see an outage.
        /// </summary>
        public static async Task<ActivationStatus> CheckLicenseAsync(string licenseKey)
        {
            ActivationStatus result = new ActivationStatus();
            try
            {
                string nonce = GenerateNonce();
                string machineId = LicenseManager2.GetMachineFingerprint();
                using HttpResponseMessage res = await PostJsonAsync(StringTable.rdx(), new Dictionary<string, object>
                {
                    [StringTable.ope()] = licenseKey,
                    [StringTable.opf()] = machineId,
                    [StringTable.rdy()] = nonce,
                    [StringTable.rdz()] = 3,
                    [StringTable.opi()] = ClientVersion,
                    [StringTable.opj()] = StringTable.opk(),
                });
                // A non-success status is reported as unreachable, not as an invalid serial.
                if (!res.IsSuccessStatusCode)
                {
                    result.ServerReachable = false;
                    return result;
                }
                string body = await res.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // The ok field must be a JSON boolean. A string such as "true", or a missing
                // field, is treated as unreachable.
                if (!root.TryGetProperty(StringTable.rea(), out var okProp) ||
                    (okProp.ValueKind != JsonValueKind.True && okProp.ValueKind != JsonValueKind.False))
                {
                    result.ServerReachable = false;
                    return result;
                }
                bool valid = okProp.GetBoolean();
                string message = root.TryGetProperty(StringTable.reb(), out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null;

                string expiresRaw = StringTable.GetString15();
                DateTime? expiresUtc = null;
                // Expiry is read only for valid replies. The raw text, for example
                // "1700000000000", is kept verbatim so the signed message uses the server's exact
                // digits. A number that does not fit Int64 leaves expiresRaw at its default and
                // expiresUtc null.
                if (valid && root.TryGetProperty(StringTable.rec(), out var expProp) && expProp.ValueKind == JsonValueKind.Number)
                {
                    if (expProp.TryGetInt64(out long expMs))
                    {
                        expiresRaw = expProp.GetRawText();
                        expiresUtc = DateTimeOffset.FromUnixTimeMilliseconds(expMs).UtcDateTime;
                    }
                }
                string heartbeat = root.TryGetProperty(StringTable.red(), out var hbProp) && hbProp.ValueKind == JsonValueKind.String ? hbProp.GetString() : null;

                string canonSerial = CanonicalizeSerial(licenseKey);
                string canonMachine = CanonicalizeMachineId(machineId);
                int validInt = valid ? 1 : 0;
                bool sigOk = false;

                // Both timestamps are taken only when the serial is valid and both are JSON
                // numbers. If either one is missing, the shorter message format is used.
                string seenAtMsRaw = null;
                string receivedAtMsRaw = null;
                if (valid && root.TryGetProperty(StringTable.ree(), out var saProp)
                    && saProp.ValueKind == JsonValueKind.Number
                    && root.TryGetProperty(StringTable.reg(), out var raProp)
                    && raProp.ValueKind == JsonValueKind.Number)
                {
                    seenAtMsRaw = saProp.GetRawText();
                    receivedAtMsRaw = raProp.GetRawText();
                }

                // Three message layouts are tried. The timestamped one (reh prefix, seven fields)
                // is used when both timestamps exist. Otherwise the rei-prefixed five-field form
                // is used, and for invalid replies only, a reh-prefixed form with nonce, serial,
                // machine and the rej suffix.
                if (seenAtMsRaw != null && receivedAtMsRaw != null)
                {
                    string tsMsg = StringTable.reh() + nonce + StringTable.lgi() + canonSerial + StringTable.lgi() + canonMachine + StringTable.lgi()
                        + validInt + StringTable.lgi() + expiresRaw + StringTable.lgi()
                        + seenAtMsRaw + StringTable.lgi() + receivedAtMsRaw;
                    sigOk = VerifySignature(tsMsg, heartbeat);
                    if (sigOk)
                    {
                        // Only the timestamped layout yields a lease. The exact message and
                        // signature are kept so TryValidateLease can verify them later without the
                        // server.
                        result.SignedLease = new LeaseToken
                        {
                            Message = tsMsg,
                            Signature = heartbeat ?? StringTable.GetString15()
                        };
                    }
                }
                else
                {
                    string verifyMsg = StringTable.rei() + nonce + StringTable.lgi() + canonSerial + StringTable.lgi() + canonMachine + StringTable.lgi() + validInt + StringTable.lgi() + expiresRaw;
                    sigOk = VerifySignature(verifyMsg, heartbeat);
                    if (!sigOk && !valid)
                    {
                        string verifyMsgV1 = StringTable.reh() + nonce + StringTable.lgi() + canonSerial + StringTable.lgi() + canonMachine + StringTable.rej();
                        sigOk = VerifySignature(verifyMsgV1, heartbeat);
                    }
                }

                // Any signature failure drops every field parsed above and reports the server as
                // unreachable.
                if (!sigOk)
                {
                    result.ServerReachable = false;
                    return result;
                }

                result.ServerReachable = true;
                result.SerialValid = valid;
                result.ServerExpiresUtc = expiresUtc;
                if (!valid)
                {
                    // The server's message is used if present, otherwise a localized default.
                    result.SerialMessage = message ?? Localizer.Choose(StringTable.pxe(), StringTable.pxf());
                }
                return result;
            }
            catch
            {
                result.ServerReachable = false;
                return result;
            }
        }

        /// <summary>
        /// Proceeds only when LicenseManager2.IsPlaceholderSerial accepts the key and a machine id
        /// is given. Returns null on every failure, otherwise the value of
        /// LicenseManager2.RefreshLease for the computed expiry.
        /// </summary>
        public static async Task<bool?> ValidateLeaseAsync(string licenseKey, string machineId)
        {
            if (!LicenseManager2.IsPlaceholderSerial(licenseKey) || string.IsNullOrWhiteSpace(machineId))
            {
                return null;
            }

            try
            {
                DateTime? activatedUtc = LicenseManager2.LoadLicense()?.ActivatedUtc;
                // An activation time at or before the Unix epoch is treated as absent. No
                // activation field is sent and the expiry clamp below is skipped.
                if (activatedUtc.HasValue && activatedUtc.Value <= DateTime.UnixEpoch)
                {
                    activatedUtc = null;
                }

                Dictionary<string, object> payload = BuildRequestPayload(licenseKey, machineId);
                string nonce = GenerateNonce();
                payload[StringTable.rdy()] = nonce;
                if (activatedUtc.HasValue)
                {
                    // SpecifyKind relabels the stored value as UTC without converting it, so a
                    // local time would be sent shifted by the UTC offset.
                    payload[StringTable.rek()] = new DateTimeOffset(DateTime.SpecifyKind(activatedUtc.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                }

                using HttpResponseMessage res = await PostJsonAsync(StringTable.rel(), payload);
                if (!res.IsSuccessStatusCode)
                {
                    return null;
                }
                string body = await res.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Unlike CheckLicenseAsync, anything but a literal JSON true ends with null here.
                if (!root.TryGetProperty(StringTable.oee(), out var okProp) || okProp.ValueKind != JsonValueKind.True)
                {
                    return null;
                }
                // TryGetInt64 throws if the property is not a number. The catch below then returns
                // null.
                if (!root.TryGetProperty(StringTable.rem(), out var expProp) || !expProp.TryGetInt64(out long expMs))
                {
                    return null;
                }
                if (!root.TryGetProperty(StringTable.ren(), out var hbProp) || hbProp.ValueKind != JsonValueKind.Number)
                {
                    return null;
                }

                // Built from the raw text of the expiry and heartbeat numbers, so differences in
                // number formatting do not break the signature match.
                string msg = StringTable.reo() + nonce + StringTable.lgi() + CanonicalizeSerial(licenseKey) + StringTable.lgi() + CanonicalizeMachineId(machineId) + StringTable.lgi() + expProp.GetRawText() + StringTable.lgi() + hbProp.GetRawText();
                string sig = root.TryGetProperty(StringTable.red(), out var sigProp) && sigProp.ValueKind == JsonValueKind.String ? sigProp.GetString() : null;
                if (!VerifySignature(msg, sig))
                {
                    return null;
                }

                DateTimeOffset expDto = DateTimeOffset.FromUnixTimeMilliseconds(expMs);
                DateTime leaseExpiryUtc = expDto.UtcDateTime;
                // The lease never outlives the activation time. When activatedUtc is earlier than
                // the server's expiry, it becomes the expiry passed to RefreshLease.
                if (activatedUtc.HasValue && activatedUtc.Value < leaseExpiryUtc)
                {
                    leaseExpiryUtc = activatedUtc.Value;
                }
                return LicenseManager2.RefreshLease(leaseExpiryUtc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the POST calls, this GET carries no nonce and its reply has no signature check.
        /// Returns null on a failed status, a blank body, a body equal to the rer value after
        /// trimming, or any exception.
        /// </summary>
        public static async Task<UpdateInfo> FetchRemoteSettingsAsync()
        {
            try
            {
                using HttpResponseMessage res = await httpClient.GetAsync(serverUrl + StringTable.rep() + SettingsQuery);
                if (!res.IsSuccessStatusCode)
                {
                    return null;
                }

                string body = await res.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body) || body.Trim() == StringTable.rer())
                {
                    return null;
                }

                // Property names match case-insensitively through jsonOptions.
                return JsonSerializer.Deserialize<UpdateInfo>(body, jsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sent as the client version field by every request except FetchRemoteSettingsAsync.
        /// </summary>
        private static readonly string ClientVersion = StringTable.oqf();

        /// <summary>
        /// Returns the StringTable.GetString15 value when the property is missing, is not a string,
        /// or is a JSON null.
        /// </summary>
        private static string JsonString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            {
                return StringTable.GetString15();
            }
            return prop.GetString() ?? StringTable.GetString15();
        }

        /// <summary>
        /// Posts a nonce and ClientVersion. It requires a boolean ok that is true, a hash matching
        /// the rfa pattern and an allowed download URL before verifying the signature. Any failure
        /// or exception returns null.
        /// </summary>
        public static async Task<UpdateManifest> CheckForUpdateAsync()
        {
            try
            {
                string nonce = GenerateNonce();
                using HttpResponseMessage res = await PostJsonAsync(StringTable.res(), new Dictionary<string, object>
                {
                    [StringTable.rdy()] = nonce,
                    [StringTable.ret()] = ClientVersion
                });

                if (!res.IsSuccessStatusCode)
                {
                    return null;
                }

                string body = await res.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                if (!root.TryGetProperty(StringTable.oat(), out var okProp) ||
                    (okProp.ValueKind != JsonValueKind.True && okProp.ValueKind != JsonValueKind.False))
                {
                    return null;
                }

                // Read before the ok check, but used only after the format checks pass.
                string sigMsg = root.TryGetProperty(StringTable.red(), out var sigProp) && sigProp.ValueKind == JsonValueKind.String ? sigProp.GetString() : null;
                if (!okProp.GetBoolean())
                {
                    return null;
                }

                string version = JsonString(root, StringTable.rev());
                string downloadUrl = JsonString(root, StringTable.rew());
                // Trimmed and lower-cased before both the pattern check and the signed message, so
                // the server must have signed the lowercase form.
                string sha256 = JsonString(root, StringTable.rex()).Trim().ToLowerInvariant();
                string releaseNotes = JsonString(root, StringTable.rey());
                // Only a literal JSON true counts as mandatory. A missing field or any other value
                // means optional.
                bool mandatory = root.TryGetProperty(StringTable.rez(), out var mandProp) && mandProp.ValueKind == JsonValueKind.True;

                if (!Regex.IsMatch(sha256, StringTable.rfa()) || !IsAllowedUrl(downloadUrl))
                {
                    return null;
                }

                string verifyMsg = BuildLeaseMessage(nonce, version, mandatory, sha256, downloadUrl, releaseNotes);

                if (!VerifySignature(verifyMsg, sigMsg))
                {
                    return null;
                }

                return new UpdateManifest
                {
                    Version = version,
                    DownloadUrl = downloadUrl,
                    Sha256 = sha256,
                    Mandatory = mandatory,
                    ReleaseNotes = releaseNotes
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Version, URL and notes are base64-encoded, so separators inside them cannot shift field
        /// boundaries. The sha256 field is already limited to the rfa pattern by the caller. The
        /// mandatory flag is encoded as either the oev or the lvh value.
        /// </summary>
        internal static string BuildLeaseMessage(string nonce, string version, bool mandatory, string sha256, string downloadUrl, string releaseNotes)
        {
            return MessagePrefix + StringTable.lgi() + nonce + StringTable.opm() + EncodeBase64(version) + StringTable.lgi() + (mandatory ? StringTable.oev() : StringTable.lvh()) + StringTable.lgi() + sha256 + StringTable.lgi() + EncodeBase64(downloadUrl) + StringTable.lgi() + EncodeBase64(releaseNotes);
        }

        /// <summary>
        /// Accepts only absolute https URLs without user info. The opn host is allowed on any path.
        /// The opo host is allowed only under an AllowedPathPrefixes entry, and every other host is
        /// rejected.
        /// </summary>
        public static bool IsAllowedUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }
            // IdnHost gives the ASCII (punycode) form. Trimming a trailing dot makes "host."
            // compare equal to "host".
            string host = uri.IdnHost.TrimEnd('.');
            if (host.Length == 0)
            {
                return false;
            }
            if (string.Equals(host, StringTable.opn(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!string.Equals(host, StringTable.opo(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // AbsolutePath is in escaped form, and prefixes match case-insensitively.
            string path = uri.AbsolutePath;
            foreach (string prefix in AllowedPathPrefixes)
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the trimmed URL again to get the Uri, then hands AbsoluteUri to the shell so the
        /// default handler opens it. Returns false if the check fails or the launch throws.
        /// </summary>
        public static bool OpenInBrowser(string url)
        {
            if (!IsAllowedUrl(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fire-and-forget report. It skips a blank key, and a fingerprint that is blank or equals
        /// the oqy value. The body of a failed reply is read and discarded, and exceptions are
        /// swallowed.
        /// </summary>
        public static async Task ReportHeartbeatAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return;
            string machineId = LicenseManager2.GetMachineFingerprint();
            if (string.IsNullOrWhiteSpace(machineId) || machineId == StringTable.oqy()) return;
            try
            {
                using HttpResponseMessage res = await PostJsonAsync(StringTable.rfc(), BuildRequestPayload(licenseKey, machineId));
                if (!res.IsSuccessStatusCode)
                {
                    await res.Content.ReadAsStringAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget like ReportHeartbeatAsync. The activation time goes under the same rec
        /// key as the expiry in CheckLicenseAsync, and only when a time is given and the key is not
        /// a placeholder serial.
        /// </summary>
        public static async Task SendEventAsync(string licenseKey, DateTime? activatedUtc = null)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    [StringTable.ope()] = licenseKey,
                    [StringTable.opi()] = ClientVersion
                };
                if (activatedUtc.HasValue && !LicenseManager2.IsPlaceholderSerial(licenseKey))
                {
                    payload[StringTable.rec()] = new DateTimeOffset(DateTime.SpecifyKind(activatedUtc.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                }
                using HttpResponseMessage res = await PostJsonAsync(StringTable.rfd(), payload);
                if (!res.IsSuccessStatusCode)
                {
                    await res.Content.ReadAsStringAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Rechecks a stored lease offline: signature first, then nine '|'-separated fields. Fields
        /// 3 and 4 must match the canonical serial and machine, field 7 is the lease expiry, field
        /// 8 is the server time and field 6 is an optional license expiry. Each time check allows 5
        /// minutes (300000 ms) of clock skew.
        /// </summary>
        public static bool TryValidateLease(string message, string signature, string licenseKey, string machineId, out string error, out DateTime expiresUtc)
        {
            // Set first so that every early false return carries the generic localized error. It
            // is cleared only on success.
            error = Localizer.Choose(StringTable.opp(), StringTable.opq());
            expiresUtc = default;
            if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(signature) || !VerifySignature(message, signature))
            {
                return false;
            }
            string[] parts = message.Split('|');
            if (parts.Length != 9 || parts[0] != StringTable.opr() || parts[1] != StringTable.ops() || parts[5] != StringTable.oev())
            {
                return false;
            }
            if (!string.Equals(parts[3], CanonicalizeSerial(licenseKey), StringComparison.Ordinal) || !string.Equals(parts[4], CanonicalizeMachineId(machineId), StringComparison.Ordinal))
            {
                return false;
            }
            // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 5" fail the
            // parse.
            if (!long.TryParse(parts[7], NumberStyles.None, CultureInfo.InvariantCulture, out long expiresMs)
                || !long.TryParse(parts[8], NumberStyles.None, CultureInfo.InvariantCulture, out long serverTimeMs))
            {
                return false;
            }
            DateTime now = DateTime.UtcNow;
            expiresUtc = DateTimeOffset.FromUnixTimeMilliseconds(expiresMs).UtcDateTime;
            DateTime serverTimeUtc = DateTimeOffset.FromUnixTimeMilliseconds(serverTimeMs).UtcDateTime;
            // A local clock more than 5 minutes behind the server time at signing is reported as a
            // clock error.
            if (now < serverTimeUtc.AddMinutes(-5))
            {
                error = Localizer.Choose(StringTable.opt(), StringTable.opu());
                return false;
            }
            // With lease expiry E ms, the lease is accepted until E + 300000 ms. The error shows
            // the expiry in local time.
            if (now > expiresUtc.AddMinutes(5))
            {
                string localExpiry = expiresUtc.ToLocalTime().ToString(StringTable.GetString117());
                string first = StringTable.opv() + localExpiry + StringTable.opw();
                string second = StringTable.opx() + localExpiry + StringTable.opy();
                error = Localizer.Choose(first, second);
                return false;
            }
            // An empty field 6 means the license has no expiry of its own.
            if (parts[6].Length > 0)
            {
                if (!long.TryParse(parts[6], NumberStyles.None, CultureInfo.InvariantCulture, out long licenseExpiresMs))
                {
                    return false;
                }
                DateTime licenseExpiresUtc = DateTimeOffset.FromUnixTimeMilliseconds(licenseExpiresMs).UtcDateTime;
                if (now > licenseExpiresUtc.AddMinutes(5))
                {
                    error = Localizer.Choose(StringTable.opz(), StringTable.oqa());
                    return false;
                }
            }
            error = StringTable.GetString15();
            return true;
        }

        /// <summary>
        /// Runs the same field checks as TryValidateLease but skips the clock checks, so an already
        /// expired lease still returns true with its expiry. The cheap checks run before the
        /// signature check.
        /// </summary>
        internal static bool TryReadLeaseExpiry(string message, string signature, string licenseKey, string machineId, out DateTime expiresUtc)
        {
            expiresUtc = DateTime.MinValue;
            if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(signature))
            {
                return false;
            }
            string[] parts = message.Split('|');
            if (parts.Length != 9 || parts[0] != StringTable.opr() || parts[1] != StringTable.ops() || parts[5] != StringTable.oev())
            {
                return false;
            }
            if (parts[3] != CanonicalizeSerial(licenseKey) || parts[4] != CanonicalizeMachineId(machineId))
            {
                return false;
            }
            if (!long.TryParse(parts[7], NumberStyles.None, CultureInfo.InvariantCulture, out long expiresMs))
            {
                return false;
            }
            if (!VerifySignature(message, signature))
            {
                return false;
            }
            expiresUtc = DateTimeOffset.FromUnixTimeMilliseconds(expiresMs).UtcDateTime;
            return true;
        }

        /// <summary>
        /// False when either side is blank, otherwise true only when candidate sorts strictly above
        /// current.
        /// </summary>
        internal static bool IsNewerVersion(string candidate, string current)
        {
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(current))
            {
                return false;
            }
            return CompareVersions(candidate, current) > 0;
        }

        /// <summary>
        /// Falls back to an ordinal string comparison if either side fails to parse. "1.10" vs
        /// "1.9" compares as greater numerically but as smaller ordinally.
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            if (Version.TryParse(NormalizeVersion(left), out Version leftVersion) && Version.TryParse(NormalizeVersion(right), out Version rightVersion))
            {
                return leftVersion.CompareTo(rightVersion);
            }
            return string.CompareOrdinal(left, right);
        }

        /// <summary>
        /// Drops any '-' prerelease and '+' build suffix, for example "2.3.0-beta+7" becomes
        /// "2.3.0", so a prerelease compares equal to its release. A single-part version gets oqb
        /// appended, because Version.TryParse rejects one component.
        /// </summary>
        private static string NormalizeVersion(string version)
        {
            string core = version.Split('-', 2)[0].Split('+', 2)[0];
            if (core.Split('.').Length != 1)
            {
                return core;
            }
            return core + StringTable.oqb();
        }

        /// <summary>
        /// UTF-8 then base64. Null encodes the StringTable.GetString15 value instead of throwing.
        /// </summary>
        internal static string EncodeBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? StringTable.GetString15()));
        }
    }
}
