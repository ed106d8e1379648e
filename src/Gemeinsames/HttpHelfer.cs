/*
 * Handles registration with the update server and builds authenticated API requests, keeping the
 * resulting state in the current user's registry. ErzeugeHttpClientMitAuth creates a client that
 * sends Basic credentials from Config. StelleApiTokenSicherAsync then does one of two things. If a
 * token is already stored, it reuses it and runs a one-time assignment check against the server.
 * Otherwise it registers with an installation code, taken from the command line or a one-time
 * dialog, and stores the 64-hex-digit token the server returns. Later calls use ApiRequest, which
 * puts the token, machine GUID and customer ID into custom headers. Static flags limit the dialog
 * and the assignment check to at most one run per process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ZalneTor.Modelle;
using Microsoft.Win32;

namespace ZalneTor.Gemeinsames
{
    public static class HttpHelfer
    {
        /// <summary>
        /// Set just before the dialog opens, so within a process the installation code is asked for
        /// at most once, even if registration then fails.
        /// </summary>
        private static bool CodeDialogBereitsGezeigt = false;
        public static bool InstallationscodeDialogErlaubt { get; set; } = false;
        public static string InstallationscodeAusCli { get; set; } = null;

        /// <summary>
        /// Set at the start of PruefeBestandsZuordnungAsync, before any precondition is checked. An
        /// early return or a failed request therefore does not lead to a retry in the same process.
        /// </summary>
        private static bool BestandsZuordnungGeprueft = false;
        // Fixer Netzlaufwerk-Key als letzter Fallback nach den Registry-Keys.
        private const string DefaultNetzlaufwerkKey = "NLW-KEY-PLACEHOLDER";
        private const string RegNameNetzKeyNeu = "NetzlaufwerkKey";
        private const string RegNameNetzKeyAlt = "NetzlaufwerkKeyAlt";

        public static HttpClient ErzeugeHttpClientMitAuth(Config cfg)
        {
            // The handler decompresses gzip and deflate responses transparently, so callers read
            // plain content.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            var http = new HttpClient(handler);
            // Without a user name no Authorization header is set at all. A password without a user
            // is ignored.
            if (!string.IsNullOrWhiteSpace(cfg.User))
            {
                // Basic credentials are the Base64 form of "user:pass" in UTF-8. For example, User
                // "a" and Pass "b" give "a:b", which encodes to "YTpi". A null Pass adds nothing
                // after the colon.
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.User + ":" + cfg.Pass));
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
            return http;
        }

        /// <summary>
        /// BaseUrl without a trailing '/', so a path starting with '/' can be appended.
        /// </summary>
        public static string BasisAdresse(Config cfg) => cfg.BaseUrl.TrimEnd('/');

        /// <summary>
        /// Reports only whether a default Authorization header exists and its scheme, never the
        /// credentials. Any exception, including one thrown by the log delegate, is swallowed so
        /// diagnostics cannot break the caller.
        /// </summary>
        public static void LoggeAuthStatus(HttpClient http, Action<string> log, string tag)
        {
            try
            {
                var a = http.DefaultRequestHeaders.Authorization;
                log($"[HTTP][{tag}] DefaultAuth gesetzt={(a != null ? "True" : "False")}" + (a != null ? $", Scheme={a.Scheme}" : ""));
            }
            catch { }
        }

        public static async Task<string> StelleApiTokenSicherAsync(HttpClient http, Config cfg, Action<string> log)
        {
            // A stored token ends the method early with no check of its format here. Only the
            // assignment check tests its length and hex digits.
            var vorhandenerToken = LeseApiTokenAusRegistry(cfg);
            if (!string.IsNullOrWhiteSpace(vorhandenerToken))
            {
                await PruefeBestandsZuordnungAsync(http, cfg, vorhandenerToken, log);
                return vorhandenerToken;
            }

            var code = InstallationscodeAusCli;
            // An installation code passed on the command line takes priority. The dialog is only
            // offered when it is allowed, no code is present, and it has not been shown yet in
            // this process.
            if (string.IsNullOrWhiteSpace(code) && InstallationscodeDialogErlaubt && !CodeDialogBereitsGezeigt)
            {
                CodeDialogBereitsGezeigt = true;
                code = UiDienst.FrageInstallationscodeAb();
            }
            if (string.IsNullOrWhiteSpace(code))
            {
                log("[REGISTER] Kein Installationscode vorhanden; Registrierung wird uebersprungen.");
                return null;
            }

            var machineGuid = LeseMachineGuidHKCUoderHKLM();
            // A missing customer ID is sent as an empty string rather than omitted.
            var kundenId = LeseFirmenId(cfg) ?? "";

            // Request bauen
            var payload = JsonSerializer.Serialize(new
            {
                machineGuid = machineGuid,
                customerId = kundenId,
                installationscode = code,
                computerName = Environment.MachineName,
                releaseId = RegistrierungsHelfer.LeseReleaseId(cfg)
            });

            // TrimEnd keeps the path at exactly one slash, whether or not BaseUrl ends in '/'.
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/register/";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };

            // The Basic header is set on the request itself, so registration authenticates even
            // when the HttpClient was created without default credentials.
            if (!string.IsNullOrEmpty(cfg.User))
            {
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.User + ":" + cfg.Pass));
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
            req.Headers.TryAddWithoutValidation("X-MachineGuid", machineGuid ?? "");
            req.Headers.TryAddWithoutValidation("X-CustomerId", kundenId ?? "");

            using var resp = await http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            log($"[REGISTER] URL={url} Status={(int)resp.StatusCode} {resp.ReasonPhrase}");
            // Cleared once any response has arrived, success or not, so a later call does not
            // resend a used code. If SendAsync throws, the exception propagates and the code is
            // kept.
            InstallationscodeAusCli = null;
            if (!resp.IsSuccessStatusCode)
            {
                // Failure dialogs appear only when interaction is allowed. In both modes the
                // method returns null on failure.
                if (InstallationscodeDialogErlaubt)
                {
                    string meldung;
                    // 400 and 409 both point to an invalid or already used code, 403 to a rejected
                    // customer and 401 to failed server credentials. Every other status gets a
                    // generic message that includes its number.
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.BadRequest:
                            meldung = "Der Installationscode ist ungueltig, abgelaufen oder wurde bereits verwendet. " +
                                      "Bitte pruefen Sie den Code oder fordern Sie einen neuen an.";
                            break;
                        case HttpStatusCode.Forbidden:
                            meldung = "Die Registrierung wurde abgelehnt. Bitte pruefen Sie die DRANEBEX-Kunden-ID " +
                                      "und ob dieser Kunde freigegeben ist.";
                            break;
                        case HttpStatusCode.Unauthorized:
                            meldung = "Die Anmeldung am DRANEBEX-Updateserver ist fehlgeschlagen. " +
                                      "Bitte DRANEBEX-SOFTWARE kontaktieren.";
                            break;
                        case HttpStatusCode.Conflict:
                            meldung = "Der Installationscode ist ungueltig oder wurde bereits verwendet. " +
                                      "Bitte einen neuen Code anfordern.";
                            break;
                        default:
                            meldung = $"Die Registrierung ist fehlgeschlagen (HTTP {(int)resp.StatusCode}). " +
                                      "Bitte versuchen Sie es erneut oder kontaktieren Sie DRANEBEX-SOFTWARE.";
                            break;
                    }
                    System.Windows.Forms.MessageBox.Show(meldung,
                        "ZalneTor - Registrierung fehlgeschlagen",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("apiToken", out var tokEl) &&
                    tokEl.ValueKind == JsonValueKind.String)
                {
                    var newToken = tokEl.GetString();
                    // A token is accepted only if it has exactly 64 hexadecimal characters, in
                    // either case. Anything else is treated like a missing token.
                    if (!string.IsNullOrWhiteSpace(newToken) &&
                        newToken.Length == 64 &&
                        newToken.All(Uri.IsHexDigit))
                    {
                        // The token is persisted before it is returned, so the next call takes the
                        // early path that reuses it.
                        SchreibeApiTokenInRegistry(cfg, newToken);
                        log("[REGISTER] ApiToken erhalten & gespeichert.");
                        return newToken;
                    }
                }
            }
            catch (Exception ex) { log("[REGISTER] JSON-Parse-Fehler: " + ex.Message); }

            // Reached when the JSON is unparsable or lacks a valid apiToken. Either way the caller
            // gets null.
            if (InstallationscodeDialogErlaubt)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Der Server hat keinen gueltigen API-Token zurueckgegeben. " +
                    "Die Installation wurde nicht gestartet.",
                    "ZalneTor - Registrierung fehlgeschlagen",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
            return null;
        }

        /// <summary>
        /// The API token goes in the X-Api-Token header, not Authorization. Each header is added
        /// only when its value is non-blank. The caller owns the returned request and must dispose
        /// it.
        /// </summary>
        public static HttpRequestMessage ApiRequest(HttpMethod method, string url, string bearer,
                                                    string machineGuid = null, string customerId = null)
        {
            var req = new HttpRequestMessage(method, url);
            if (!string.IsNullOrWhiteSpace(bearer))
                req.Headers.TryAddWithoutValidation("X-Api-Token", bearer);
            if (!string.IsNullOrWhiteSpace(machineGuid))
                req.Headers.TryAddWithoutValidation("X-MachineGuid", machineGuid);
            if (!string.IsNullOrWhiteSpace(customerId))
                req.Headers.TryAddWithoutValidation("X-CustomerId", customerId);
            return req;
        }

        public static HttpRequestMessage ErzeugeNetzlaufwerkRequest(Config cfg)
        {
            var token = LeseApiTokenAusRegistry(cfg);
            var mg = LeseMachineGuidHKCUoderHKLM();
            var fid = LeseFirmenId(cfg);
            // All three values are read fresh from the registry on every call. If any is blank, an
            // exception is thrown instead of sending an incomplete request.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(mg) || string.IsNullOrWhiteSpace(fid))
                throw new InvalidOperationException("Netzlaufwerk-Abruf: ApiToken, MachineGuid oder Kunden-ID fehlt.");
            var url = cfg.BaseUrl.TrimEnd('/') + "/api/netzlaufwerke/";
            return ApiRequest(HttpMethod.Get, url, token, mg, fid);
        }

        private static async Task PruefeBestandsZuordnungAsync(
            HttpClient http, Config cfg, string token, Action<string> log)
        {
            if (BestandsZuordnungGeprueft) return;
            BestandsZuordnungGeprueft = true;

            var machineGuid = LeseMachineGuidHKCUoderHKLM();
            var kundenId = LeseFirmenId(cfg)?.Trim() ?? "";
            // The check runs only with a machine GUID, a customer ID that parses as a positive
            // integer, and a 64-hex-digit token. A customer ID of "0", as seeded by
            // StelleFirmenIdDranebexSicher, or of "abc" skips it silently.
            if (string.IsNullOrWhiteSpace(machineGuid) ||
                !int.TryParse(kundenId, out var kundenIdWert) ||
                kundenIdWert <= 0 ||
                token.Length != 64 ||
                !token.All(Uri.IsHexDigit))
            {
                return;
            }

            try
            {
                var url = cfg.BaseUrl.TrimEnd('/') + "/api/zuordnung/";
                using var req = ApiRequest(HttpMethod.Post, url, token, machineGuid, kundenId);
                using var resp = await http.SendAsync(req);

                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // Aelterer Server ohne geschuetzten Bestands-Endpunkt:
                    // nicht als Integritaetsfehler behandeln.
                    return;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    // Any non-success status other than 404 is only logged. The stored token is
                    // kept and returned either way.
                    log($"[ZUORDNUNG] Serverpruefung: HTTP {(int)resp.StatusCode}.");
                    return;
                }

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // A response without a "zuordnung" property is logged as "unbekannt".
                var ergebnis = doc.RootElement.TryGetProperty("zuordnung", out var z)
                    ? z.GetString()
                    : "unbekannt";
                log($"[ZUORDNUNG] Ergebnis: {ergebnis}.");
            }
            catch (Exception ex) when (ex is HttpRequestException ||
                                       ex is TaskCanceledException ||
                                       ex is JsonException)
            {
                // Only network errors, timeouts and malformed JSON are absorbed here. Any other
                // exception type propagates to StelleApiTokenSicherAsync.
                log("[ZUORDNUNG] Server zurzeit nicht erreichbar oder Antwort ungueltig.");
            }
        }

        /// <summary>
        /// Liefert einen Key-Ring fuer Netzlaufwerke:
        /// 1. Neuer Key aus der Registry (NetzlaufwerkKey)
        /// 2. Alter Key aus der Registry (NetzlaufwerkKeyAlt)
        /// 3. Fixer Default-Key (kein Registry-Lookup, letzter Fallback)
        /// </summary>
        public static string[] HoleNetzlaufwerkKeyRing(Config cfg, Action<string> log = null)
        {
            var keys = new List<string>();

            // Skips blank entries, trims the rest and drops exact duplicates (case-sensitive). If
            // both registry values are equal, or either matches the default, the ring holds fewer
            // entries. The count is always between 1 and 3.
            void Add(string k)
            {
                if (string.IsNullOrWhiteSpace(k)) return;
                k = k.Trim();
                if (!keys.Contains(k)) keys.Add(k);
            }

            // 1) Und 2) aus der Registry
            try
            {
                // Registry errors are swallowed, so the ring still contains at least the default
                // key.
                var subpath = GetRegistrySubPath(cfg.RegPath);
                using var key = Registry.CurrentUser.OpenSubKey(subpath);
                Add(key?.GetValue(RegNameNetzKeyNeu)?.ToString());
                Add(key?.GetValue(RegNameNetzKeyAlt)?.ToString());
            }
            catch { }

            // 3) Default als letzter Fallback
            Add(DefaultNetzlaufwerkKey);

            if (log != null) log($"[KEY] Netzlaufwerk-KeyRing.Count={keys.Count}");
            return keys.ToArray();
        }

        /// <summary>
        /// Setzt NetzlaufwerkKey im CurrentUser-Schluessel auf den Default-Key,
        /// falls noch kein Wert vorhanden ist. Ist der Schluessel schon
        /// vorhanden, wird NICHTS geschrieben.
        /// </summary>
        public static void StelleDefaultNetzlaufwerkKeyInRegistrySicher(Config cfg, Action<string> log = null)
        {
            try
            {
                var subpath = GetRegistrySubPath(cfg.RegPath);
                // CreateSubKey creates the path if it is missing. A value that is empty or only
                // whitespace counts as absent and is overwritten.
                using var key = Registry.CurrentUser.CreateSubKey(subpath);
                if (!string.IsNullOrWhiteSpace(key.GetValue(RegNameNetzKeyNeu)?.ToString()))
                    return; // bereits korrekt

                key.SetValue(RegNameNetzKeyNeu, DefaultNetzlaufwerkKey, Microsoft.Win32.RegistryValueKind.String);
                if (log != null) log("[KEY] Default-NetzlaufwerkKey in Registry gesetzt.");
            }
            catch (Exception ex)
            {
                // Failures are only logged. The key ring still falls back to the default key in
                // memory.
                if (log != null) log("[KEY][WARN] Registry-Write fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops the first four characters of RegPath, the hive prefix, and any leading
        /// backslashes. For example, "HKCU\Software\X" becomes "Software\X". The hive named there
        /// is ignored, since every caller opens CurrentUser. A blank RegPath, or one of four
        /// characters or fewer, falls back to a fixed path.
        /// </summary>
        private static string GetRegistrySubPath(string regPath)
        {
            if (string.IsNullOrWhiteSpace(regPath) || regPath.Length <= 4)
                return @"Software\DRANEBEX-SOFTWARE\PfiffiX";
            return regPath.Substring(4).TrimStart('\\');
        }

        private static string LeseApiTokenAusRegistry(Config cfg)
        {
            var subpath = GetRegistrySubPath(cfg.RegPath);
            // Returns null when the key or value is absent. Registry exceptions are not caught
            // here and reach the caller.
            using var key = Registry.CurrentUser.OpenSubKey(subpath);
            return key?.GetValue("ApiToken")?.ToString();
        }

        private static void SchreibeApiTokenInRegistry(Config cfg, string token)
        {
            var subpath = GetRegistrySubPath(cfg.RegPath);
            using var key = Registry.CurrentUser.CreateSubKey(subpath);
            // A string passed to SetValue is stored as REG_SZ under the value name that
            // LeseApiTokenAusRegistry reads.
            key.SetValue("ApiToken", token);
        }

        private static string LeseFirmenId(Config cfg)
        {
            // Under CurrentUser, where RegistrierungsHelfer writes the customer ID.
            var subpath = GetRegistrySubPath(cfg.RegPath);
            using var key = Registry.CurrentUser.OpenSubKey(subpath);
            // The ID is stored as a DWORD by RegistrierungsHelfer. ToString turns it into its
            // decimal text, which the assignment check parses back to an integer.
            return key?.GetValue("FirmenIDCSR")?.ToString();
        }
        /// <summary>
        /// Tries three sources in order: the fixed application path under CurrentUser (not
        /// cfg.RegPath), then the LocalMachine cryptography key in the 64-bit view, then the 32-bit
        /// view. Non-string or blank values and exceptions move on to the next source. Returns an
        /// empty string, never null, when all fail.
        /// </summary>
        private static string LeseMachineGuidHKCUoderHKLM()
        {
            try
            {
                using var hkcu = Registry.CurrentUser.OpenSubKey(@"Software\DRANEBEX-SOFTWARE\PfiffiX");
                var v = hkcu?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }

            try
            {
                // The 64-bit view is read explicitly so that a 32-bit process still reaches the
                // native value instead of a redirected one.
                using var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                              .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var v = hklm64?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }

            try
            {
                using var hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                                              .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var v = hklm32?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }

            return "";
        }
    }
}
