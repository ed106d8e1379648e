/*
 * Reads a per-machine drive configuration and applies it to this Windows session: it maps network
 * drives (type 1), maps HTTPS WebDAV addresses through the Windows WebClient UNC form (type 3), or
 * keeps desktop shortcuts to UNC shares (type 4). AusführenAsync gets the machine GUID and loads
 * the configuration online, falling back to a locally cached copy. It checks that the GUID in the
 * JSON matches, then sends each entry to its handler. WebDAV entries are rewritten into UNC form
 * and handled by the same code as type 1. Existing connections or shortcuts this code did not
 * create are left untouched. The fields _onlineHash and _onlineAbrufErfolgreich are reset on each
 * run and set only by a successful online fetch, and a success hash is stored only when that fetch
 * happened and every entry succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;
using System.Collections.Generic;
using System.Globalization;

using System.Runtime.InteropServices;
// ==========================================================
// NetzlaufwerkMapper.cs
// ----------------------------------------------------------
// Verbindet bzw. trennt Netzlaufwerke gemaess der vom Server
// abgerufenen "netzlaufwerkeConfig.json".
//
// GET /api/netzlaufwerkeConfig/{machineGuid} liefert JSON im Format:
//
//   {
//     "machineGuid": "<MachineGuid>",
//     "generatedAt": "2026-04-23T10:30:00+02:00",
//     "autoVerbinden": true,
//     "laufwerke": [
//        {
//          "Laufwerksbuchstabe": "M:",
//          "PfadUnc": "\\\\server.tld\\Daten\\Projekte",
//          "AnzeigeName": "M: - Projekte",
//          "Benutzername": "DOMAIN\\user",
//          "PasswortVerschluesselt": "<Hex-XOR>",
//          "Verbindungsart": 1,                 // 1 = Verbindung | 3 = WebDAV | 4 = Desktop-Verknuepfung
//          "Aktiv": true
//        }
//     ]
//   }
//
// Modi:
//   Verbindungsart = 1 (Verbindung)           -> net use Laufwerk (mit Zugangsdaten WNetAddConnection2) + optional Anzeigename via Shell
//   Verbindungsart = 3 (WebDAV)               -> Windows WebClient mit geprueftem HTTPS-URL
//   Verbindungsart = 4 (Desktop-Verknuepfung) -> Verknuepfung auf Desktop des angemeldeten Users
//
// Hinweise fuer Desktop-Verknuepfung (Verbindungsart = 4):
//   - Ziel = UNC-Pfad (z. B. \\server.tld\Daten\Projekte)
//   - Der Desktop-Pfad wird im angemeldeten User-Kontext ermittelt
//     (bei Start als SYSTEM-Context hier ggf. anderer Default-Desktop!)
//   - Existiert eine eigene Verknuepfung mit gleichem Namen schon, wird sie ggf. aktualisiert
// ==========================================================
namespace ZalneTor.Dienste
{
    /// <summary>
    /// Not thread-safe across concurrent runs, because AusführenAsync and the loaders share the two
    /// online-state fields.
    /// </summary>
    public sealed class NetzlaufwerkMapper
    {
        #region Win32 API Declarations

        /// <summary>
        /// Win32 call that returns the remote name bound to a local device name such as "M:";
        /// laenge is the buffer size in characters on input and is updated by Windows.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string lokalerName, StringBuilder remoteName, ref int laenge);

        /// <summary>
        /// Returns a bitmask of existing drive letters, where bit 0 is A:, bit 1 is B:, and so on.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetLogicalDrives();

        /// <summary>
        /// The NETRESOURCE is passed as a class, so it is marshalled by reference. Password comes
        /// before user name, as in the Win32 signature.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetzRessource ressource, string kennwort, string benutzer, int flags);

        /// <summary>
        /// Managed mirror of NETRESOURCE; the field order must match the native struct exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class NetzRessource
        {
            /// <summary>
            /// Maps to dwScope, dwType, dwDisplayType, dwUsage; only Typ is preset.
            /// </summary>
            public int Bereich, Typ = 1 /* RESOURCETYPE_DISK */, Anzeigetyp, Verwendung;
            /// <summary>
            /// Maps to lpLocalName, lpRemoteName, lpComment, lpProvider; the caller fills only the
            /// first two.
            /// </summary>
            public string? LokalerName, RemoteName, Kommentar, Anbieter;
        }

        #endregion

        private readonly Config _cfg;
        private readonly IProtokollierer _log;
        /// <summary>
        /// SHA-256 hash of the raw response body from the last successful online fetch in this run,
        /// or null after a cache fallback.
        /// </summary>
        private string? _onlineHash;
        /// <summary>
        /// True only after the online body was parsed and its GUID matched; it decides whether a
        /// success hash may be saved.
        /// </summary>
        private bool _onlineAbrufErfolgreich;
        /// <summary>
        /// Written as the Description of every shortcut this code creates. An existing .lnk with
        /// any other description is treated as foreign and never changed.
        /// </summary>
        private const string DesktopVerknuepfungKennzeichen = "BRIVORIO PfiffiX Netzlaufwerke";

        public NetzlaufwerkMapper(Config cfg, IProtokollierer log)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Entry point. Every early return before the loop leaves the success hash unchanged,
        /// except the "autoVerbinden false" and "no drives" cases, which count as fully processed.
        /// </summary>
        public async Task AusführenAsync()
        {
            _log.Log("[LAUFWERKE] Starte Netzlaufwerk-Mapping ...");

            // Called at the start of every run, before the configuration is loaded or any password
            // is decrypted.
            HttpHelfer.StelleDefaultNetzlaufwerkKeyInRegistrySicher(_cfg, _log.Log);

            // MachineGuid ermitteln
            string machineGuid = HoleMachineGuid();
            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                _log.Log("[LAUFWERKE] Keine MachineGuid ermittelt – Abbruch.");
                return;
            }
            _log.Log("[LAUFWERKE] MachineGuid = " + machineGuid);

            // Basis-URL aus Config pruefen
            if (string.IsNullOrWhiteSpace(_cfg.BaseUrl))
            {
                _log.Log("[LAUFWERKE] BaseUrl in Config ist leer – Abbruch.");
                return;
            }

            // Reset so that state from an earlier run on the same instance cannot make a
            // cache-based run save a hash.
            _onlineHash = null;
            _onlineAbrufErfolgreich = false;
            NetzlaufwerkeConfig? nlConfig = await LadeKonfigurationMitCacheAsync(machineGuid);
            if (nlConfig == null)
            {
                _log.Log("[LAUFWERKE] Keine gültige Konfiguration gefunden – Abbruch.");
                return;
            }
            // The loaders check this too; it is repeated here so no drive work runs on a
            // configuration for another machine.
            if (!string.Equals(nlConfig.MachineGuid, machineGuid, StringComparison.OrdinalIgnoreCase))
            {
                _log.Log("[LAUFWERKE][SICHERHEIT] MachineGuid in JSON weicht ab - Abbruch.");
                return;
            }

            // Pruefe Autoverbindungs-Flag
            if (nlConfig.AutoVerbinden.HasValue && !nlConfig.AutoVerbinden.Value)
            {
                _log.Log("[LAUFWERKE] autoVerbinden = false – es werden keine Laufwerke verbunden.");
                SetzeErfolgreichVerarbeitetenHash(true);
                return;
            }

            if (nlConfig.Laufwerke == null || nlConfig.Laufwerke.Count == 0)
            {
                _log.Log("[LAUFWERKE] Keine Laufwerke in der Konfiguration – nichts zu tun.");
                SetzeErfolgreichVerarbeitetenHash(true);
                return;
            }

            _log.Log($"[LAUFWERKE] {nlConfig.Laufwerke.Count} Einträge gefunden. Starte Mapping ...");

            int erfolgreich = 0, fehlgeschlagen = 0;
            // Tracks drive letters already used by type 1 or type 3 entries, ignoring case. With
            // "m" followed by "M:", both normalise to "M:", so the second entry is skipped and
            // counted as a failure. Type 4 entries and entries with unparsable letters skip this
            // check; the letter ones are later rejected by their handler.
            var bearbeiteteBuchstaben = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lw in nlConfig.Laufwerke)
            {
                if ((lw?.Verbindungsart == 1 || lw?.Verbindungsart == 3) &&
                    NormalisiereLaufwerksbuchstabe(lw.Laufwerksbuchstabe) is string buchstabe &&
                    !bearbeiteteBuchstaben.Add(buchstabe))
                {
                    _log.Log("[LAUFWERKE][SICHERHEIT] Doppelter Eintrag fuer " + buchstabe + " - uebersprungen.");
                    fehlgeschlagen++;
                    continue;
                }
                try
                {
                    bool ok;
                    // A null entry yields a null Verbindungsart and lands in default.
                    switch (lw?.Verbindungsart)
                    {
                        case 1: ok = await VerbindeEinzelnesLaufwerkAsync(lw); break;
                        case 4: ok = ErstelleDesktopVerknuepfung(lw); break;
                        case 3: ok = await VerbindeWebDavAsync(lw); break;
                        default:
                            _log.Log($"[LAUFWERKE][SICHERHEIT] Unbekannte Verbindungsart {lw?.Verbindungsart} - uebersprungen.");
                            ok = false;
                            break;
                    }
                    // "Already correct" and "inactive, nothing to do" both return true, so they
                    // count as successes.
                    if (ok) erfolgreich++; else fehlgeschlagen++;
                }
                catch (Exception ex)
                {
                    fehlgeschlagen++;
                    _log.Log("[LAUFWERKE] Fehler bei Laufwerk " + lw?.Laufwerksbuchstabe + ": " + ex.Message);
                }
            }

            _log.Log($"[LAUFWERKE] Verarbeitung abgeschlossen: Erfolgreich/unveraendert={erfolgreich}, Fehler={fehlgeschlagen}.");
            // Any single failure keeps the old hash, so the next online check processes the
            // configuration again.
            SetzeErfolgreichVerarbeitetenHash(fehlgeschlagen == 0);
        }

        /// <summary>
        /// Saves the hash of the online body only when all entries succeeded and the data came from
        /// the server in this run. Failures while saving are only logged.
        /// </summary>
        private void SetzeErfolgreichVerarbeitetenHash(bool alleErfolgreich)
        {
            if (!alleErfolgreich)
            {
                _log.Log("[LAUFWERKE] Teilweise fehlgeschlagen - Hash nicht aktualisiert; erneuter Versuch beim naechsten OnlineCheck.");
                return;
            }
            if (!_onlineAbrufErfolgreich || string.IsNullOrWhiteSpace(_onlineHash))
            {
                _log.Log("[LAUFWERKE] Offline-Cache verarbeitet - Online-Erfolgs-Hash bleibt unveraendert.");
                return;
            }
            try
            {
                NetzlaufwerkTaskHelfer.SpeichereErfolgsHash(_onlineHash);
                _log.Log("[LAUFWERKE] Konfiguration vollstaendig verarbeitet - SHA-256-Erfolgs-Hash gespeichert.");
            }
            catch (Exception ex)
            { _log.Log("[LAUFWERKE][WARN] Erfolgs-Hash konnte nicht gespeichert werden: " + ex.GetType().Name); }
        }

        #region Konfiguration laden

        /// <summary>
        /// Tries the server first. Any exception, including 404, HTTP errors, timeouts, bad JSON or
        /// a GUID mismatch, falls back to the cached file next to the executable. The cached file
        /// must also carry this machine's GUID; otherwise null is returned.
        /// </summary>
        private async Task<NetzlaufwerkeConfig?> LadeKonfigurationMitCacheAsync(string machineGuid)
        {
            string baseDir = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
            string cacheDir = Path.Combine(baseDir, "updatejson");
            // Creates the cache folder if missing, so the later cache write only fails on access
            // problems.
            Directory.CreateDirectory(cacheDir);
            string cachePfad = Path.Combine(cacheDir, "netzlaufwerkeConfig.json");

            try
            { return await LadeNetzlaufwerkeConfigAsync($"{HttpHelfer.BasisAdresse(_cfg)}/api/netzlaufwerkeConfig/{Uri.EscapeDataString(machineGuid)}", cachePfad, machineGuid); }
            catch (Exception ex)
            { _log.Log("[LAUFWERKE] Online-Konfiguration nicht verfuegbar: " + ex.GetType().Name); }

            try
            {
                if (!File.Exists(cachePfad)) return null;
                _log.Log("[LAUFWERKE] Verwende lokale Konfigurationskopie.");
                var json = File.ReadAllText(cachePfad, Encoding.UTF8);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var cfg = JsonSerializer.Deserialize<NetzlaufwerkeConfig>(json, opts);
                if (cfg == null || !string.Equals(cfg.MachineGuid, machineGuid, StringComparison.OrdinalIgnoreCase))
                    return null;
                // A cache hit never counts as an online success, even if a fetch earlier in this
                // run set these fields.
                _onlineHash = null;
                _onlineAbrufErfolgreich = false;
                return cfg;
            }
            catch (Exception ex)
            { _log.Log("[LAUFWERKE] Offline-Cache nicht nutzbar: " + ex.GetType().Name); return null; }
        }

        private async Task<NetzlaufwerkeConfig?> LadeNetzlaufwerkeConfigAsync(string url, string? cacheDateiPfad = null, string? erwarteteGuid = null)
        {
            // Uses an authenticated client from HttpHelfer with a 20-second timeout; the request
            // itself is also built by HttpHelfer from the config.
            using var client = HttpHelfer.ErzeugeHttpClientMitAuth(_cfg);
            client.Timeout = TimeSpan.FromSeconds(20);
            HttpHelfer.LoggeAuthStatus(client, _log.Log, "NetzlaufwerkMapper");

            using var request = HttpHelfer.ErzeugeNetzlaufwerkRequest(_cfg);
            using var resp = await client.SendAsync(request);
            // 404 is turned into an exception so the caller falls back to the cache instead of
            // treating the missing config as empty.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                throw new HttpRequestException("Not found");
            resp.EnsureSuccessStatusCode();

            var body = await resp.Content.ReadAsStringAsync();
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var cfg = JsonSerializer.Deserialize<NetzlaufwerkeConfig>(body, opts);
            // A null result or a GUID that differs from erwarteteGuid (compared ignoring case)
            // throws, so nothing from that body is hashed or cached.
            if (cfg == null || !string.Equals(cfg.MachineGuid, erwarteteGuid, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Server-Konfiguration enthaelt eine unpassende MachineGuid.");
            // The hash is taken over the exact body text, so a byte-identical configuration always
            // yields the same hash.
            _onlineHash = NetzlaufwerkTaskHelfer.BerechneHash(body);
            _onlineAbrufErfolgreich = true;

            if (!string.IsNullOrWhiteSpace(cacheDateiPfad))
            {
                // The unchanged body is cached, so an offline run parses the same JSON. A failed
                // write is logged and does not fail the fetch.
                try { File.WriteAllText(cacheDateiPfad, body, Encoding.UTF8); }
                catch (Exception ex) { _log.Log("[LAUFWERKE] Cache konnte nicht geschrieben werden: " + ex.Message); }
            }

            return cfg;
        }

        #endregion

        #region Helfer: Laufwerksbuchstabe normalisieren

        /// <summary>
        /// Normalisiert:
        ///  - "H:"  -> "H:"
        ///  - "H"   -> "H:"
        ///  - "h:"  -> "H:"
        ///  - " H " -> "H:"
        /// </summary>
        private static string? NormalisiereLaufwerksbuchstabe(string? wert)
        {
            // TrimEnd removes all trailing colons, so "H::" also becomes "H". Anything left that
            // is not one ASCII letter gives null: "AB", "1:" and "Ä:" are all rejected.
            string w = (wert ?? "").Trim().TrimEnd(':');
            if (w.Length != 1 || !char.IsLetter(w[0]) || w[0] > 127) return null;
            char laufwerk = char.ToUpperInvariant(w[0]);
            return $"{laufwerk}:";
        }


        /// <summary>
        /// Makes "\\srv\share\" and "\\srv\share" compare equal; case is handled by the caller's
        /// comparison.
        /// </summary>
        private static string NormalisiereUnc(string wert) => wert.Trim().TrimEnd('\\');

        /// <summary>
        /// Returns true with verbundenerPfad set when the letter is already a network drive, or
        /// true with null when the letter is free. It returns false with a reason when the letter
        /// is taken by a non-network drive or Windows gives an unexpected status.
        /// </summary>
        private static bool VersucheVorhandenesLaufwerkZuErmitteln(
            string buchstabe,
            out string? verbundenerPfad,
            out string fehler)
        {
            verbundenerPfad = null;
            fehler = "";
            // 4096 characters covers long UNC paths. If the buffer is too small, the return code
            // is not 0, 2250 or 1200, so the result is reported as unclear.
            int laenge = 4096;
            var ziel = new StringBuilder(laenge);
            int rc = WNetGetConnection(buchstabe, ziel, ref laenge);
            if (rc == 0)
            {
                verbundenerPfad = ziel.ToString();
                return true;
            }
            // 2250 and 1200 are the Win32 codes ERROR_NOT_CONNECTED and ERROR_BAD_DEVICE, meaning
            // no network connection exists under this name.
            if (rc is 2250 or 1200)
            {
                // The shift binds after the subtraction. For "M:", 'M' - 'A' = 12, so the mask is
                // 1u << 12 = 0x1000.
                uint mask = 1u << char.ToUpperInvariant(buchstabe[0]) - 'A';
                // The bit is set but there is no network connection, so a local disk, optical
                // drive or similar holds the letter and it is not taken over.
                if ((GetLogicalDrives() & mask) != 0)
                {
                    fehler = "Buchstabe durch lokales oder anderes Laufwerk belegt";
                    return false;
                }
                return true;
            }
            fehler = $"Windows-Verbindungsstatus nicht eindeutig (WNetGetConnection={rc})";
            return false;
        }

        #endregion

        #region Einzelnes Laufwerk (Verbindungsart = 1)

        /// <summary>
        /// Also used for WebDAV entries after their address has been rewritten into UNC form, so
        /// every check below applies to both types.
        /// </summary>
        private async Task<bool> VerbindeEinzelnesLaufwerkAsync(NetzlaufwerkEintrag? eintrag)
        {
            if (eintrag == null) return false;

            string? buchstabe = NormalisiereLaufwerksbuchstabe(eintrag.Laufwerksbuchstabe);
            if (buchstabe == null)
            {
                _log.Log("[LAUFWERKE][SICHERHEIT] Ungueltiger Laufwerksbuchstabe - uebersprungen.");
                return false;
            }

            string pfadUnc = (eintrag.PfadUnc ?? "").Trim();
            // The path must start with \\, be longer than the prefix, and contain no double quote,
            // because it is put inside quotes on the net.exe command line.
            if (!pfadUnc.StartsWith(@"\\", StringComparison.Ordinal) || pfadUnc.Length <= 2 || pfadUnc.Contains('"'))
            {
                _log.Log("[LAUFWERKE][SICHERHEIT] " + buchstabe + ": Kein gueltiger UNC-Pfad - uebersprungen.");
                return false;
            }

            if (!VersucheVorhandenesLaufwerkZuErmitteln(buchstabe, out string? istUnc, out string pruefFehler))
            {
                _log.Log($"[LAUFWERKE][SICHERHEIT] {buchstabe}: {pruefFehler}; keine Aenderung.");
                return false;
            }

            // The comparison ignores case and trailing backslashes on both sides.
            bool istZielUnc = istUnc != null &&
                string.Equals(NormalisiereUnc(istUnc), NormalisiereUnc(pfadUnc), StringComparison.OrdinalIgnoreCase);

            // Inaktiv -> nur die eigene, exakt passende Verbindung trennen.
            if (!eintrag.Aktiv)
            {
                if (istUnc == null)
                {
                    _log.Log("[LAUFWERKE] " + buchstabe + ": Inaktiv, keine Verbindung vorhanden.");
                    return true;
                }
                // A different mapping on the letter is left alone and still counted as success,
                // because an inactive entry only wants its own mapping gone.
                if (!istZielUnc)
                {
                    _log.Log("[LAUFWERKE][SICHERHEIT] " + buchstabe + ": Inaktiv, vorhandener UNC-Pfad weicht ab - nichts getrennt.");
                    return true;
                }
                _log.Log("[LAUFWERKE] " + buchstabe + ": Inaktiv und UNC stimmt ueberein - trenne Verbindung.");
                // /yes answers any confirmation prompt, which a hidden window could not show.
                int trennenRc = await StarteNetUseAsync($"use {buchstabe} /delete /yes", ignoreErrors: false);
                _log.Log(trennenRc == 0
                    ? "[LAUFWERKE] " + buchstabe + ": Verbindung getrennt."
                    : $"[LAUFWERKE][WARN] {buchstabe}: Trennen fehlgeschlagen (ExitCode={trennenRc}).");
                return trennenRc == 0;
            }

            if (istUnc != null)
            {
                if (istZielUnc)
                    _log.Log("[LAUFWERKE] " + buchstabe + ": Bereits mit dem richtigen UNC-Pfad verbunden - keine Aenderung.");
                else
                    _log.Log("[LAUFWERKE][SICHERHEIT] " + buchstabe + ": Anderes Netzlaufwerk vorhanden - nicht ueberschrieben.");
                // An active entry whose letter holds another share returns false, so it counts as
                // a failure and blocks saving the hash.
                return istZielUnc;
            }

            // Benutzername / Passwort
            string? benutzer  = string.IsNullOrWhiteSpace(eintrag.Benutzername) ? null : eintrag.Benutzername.Trim();
            string? passwort  = null;

            // A double quote in the user name is refused before any connection is tried.
            if (benutzer != null && benutzer.Contains('"'))
            {
                _log.Log("[LAUFWERKE][SICHERHEIT] " + buchstabe + ": Ungueltiger Benutzername - uebersprungen.");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(eintrag.PasswortVerschluesselt))
            {
                // Each key in the ring is tried in order; the first candidate that passes the
                // plausibility checks wins.
                string[] schluesselRing = HttpHelfer.HoleNetzlaufwerkKeyRing(
                    _cfg, _log.Log);
                for (int index = 0; index < schluesselRing.Length; index++)
                {
                    string kandidat = EntschluessleKennwort(
                        eintrag.PasswortVerschluesselt, schluesselRing[index]);
                    if (string.IsNullOrEmpty(kandidat)) continue;
                    // Plausibility filter for a decryption attempt: no control characters, no
                    // double quote, 4 to 64 characters, and at least 3 distinct characters. For
                    // example, a wrong key that yields "aaaa" fails the distinct-character test,
                    // and the next key is tried.
                    if (kandidat.Any(char.IsControl) || kandidat.Contains('"') ||
                        kandidat.Length < 4 || kandidat.Length > 64 ||
                        kandidat.Distinct().Count() < 3) continue;
                    passwort = kandidat;
                    // Only the key index is logged, never the password.
                    _log.Log($"[LAUFWERKE] Passwort entschluesselt (KeyRing-Index={index}).");
                    break;
                }

                // An encrypted password that no key can decrypt stops the entry; no connection
                // without the password is attempted.
                if (passwort == null)
                {
                    _log.Log("[LAUFWERKE][SICHERHEIT] " + buchstabe + ": Passwort nicht entschluesselbar - keine Verbindung versucht.");
                    return false;
                }
            }

            _log.Log("[LAUFWERKE] " + buchstabe + " -> " + pfadUnc);

            // These arguments are only used on the net.exe path, that is, when no user name or no
            // password is available. That connection then uses the current logon.
            var args = new StringBuilder();
            args.Append($"use {buchstabe} ");
            args.Append($"\"{pfadUnc}\"");
            args.Append(" /persistent:no");

            // With credentials mpr.dll connects, so the password is on no command line that other
            // processes can read; flags 0 keeps the connection not persistent.
            int rc = !string.IsNullOrEmpty(benutzer) && passwort != null
                ? WNetAddConnection2(new NetzRessource { LokalerName = buchstabe, RemoteName = pfadUnc }, passwort, benutzer!, 0)
                : await StarteNetUseAsync(args.ToString(), false);

            // rc is either a Win32 error from WNetAddConnection2 or the net.exe exit code (-1 if
            // the start failed); 0 means success in both cases.
            if (rc == 0)
            {
                _log.Log($"[LAUFWERKE] {buchstabe}: Erfolgreich verbunden.");
                // The display name is set only right after a new connection, not when the letter
                // was already correctly mapped.
                if (!string.IsNullOrWhiteSpace(eintrag.AnzeigeName))
                    VersucheAnzeigeNamenSetzen(buchstabe, eintrag.AnzeigeName!);
            }
            else
            {
                _log.Log($"[LAUFWERKE] {buchstabe}: Fehler (ExitCode={rc}).");
            }

            return rc == 0;
        }

        #endregion

        #region WebDAV (Verbindungsart = 3)

        /// <summary>
        /// Turns the HTTPS address into the WebClient UNC form and passes a copy of the entry to
        /// the type-1 handler. The copy keeps Aktiv, so an inactive WebDAV entry disconnects the
        /// rewritten path.
        /// </summary>
        private async Task<bool> VerbindeWebDavAsync(NetzlaufwerkEintrag? eintrag)
        {
            if (eintrag == null) return false;

            if (!VersucheWebDavUncZuErstellen((eintrag.PfadUnc ?? "").Trim(), out string unc, out string pruefFehler))
            {
                _log.Log("[LAUFWERKE][WEBDAV] Ungueltige WebDAV-Adresse: " + pruefFehler);
                return false;
            }
            var webDavEintrag = new NetzlaufwerkEintrag
            {
                Laufwerksbuchstabe = eintrag.Laufwerksbuchstabe,
                PfadUnc = unc,
                AnzeigeName = eintrag.AnzeigeName,
                Benutzername = eintrag.Benutzername,
                PasswortVerschluesselt = eintrag.PasswortVerschluesselt,
                Verbindungsart = 3,
                Aktiv = eintrag.Aktiv
            };
            _log.Log("[LAUFWERKE][WEBDAV] Verwende Windows-WebClient-Pfad: " + unc);
            bool erfolg = await VerbindeEinzelnesLaufwerkAsync(webDavEintrag);
            if (!erfolg) _log.Log("[LAUFWERKE][WEBDAV] Verbindung nicht hergestellt. Windows-Dienst 'WebClient', HTTPS-Zertifikat, Zugangsdaten und WebDAV-Unterstuetzung des Servers pruefen.");
            return erfolg;
        }

        private static bool VersucheWebDavUncZuErstellen(string adresse, out string unc, out string fehler)
        {
            unc = ""; fehler = "";
            // Only absolute https URLs are accepted; http and other schemes are rejected.
            if (!Uri.TryCreate(adresse, UriKind.Absolute, out Uri? uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            { fehler = "Es wird eine absolute HTTPS-Adresse benoetigt."; return false; }
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            { fehler = "Benutzerinformationen, Query-Parameter und Fragmente sind nicht zulaessig."; return false; }
            // IPv6 literals and other host types are rejected; only DNS names and IPv4 addresses
            // are allowed.
            if (uri.HostNameType != UriHostNameType.Dns && uri.HostNameType != UriHostNameType.IPv4)
            { fehler = "Nur DNS-Namen oder IPv4-Adressen werden unterstuetzt."; return false; }

            string absolutePath = uri.AbsolutePath;
            // Encoded slashes and backslashes are rejected before unescaping, so they cannot
            // become extra path separators after decoding.
            if (absolutePath.Contains("%2f", StringComparison.OrdinalIgnoreCase) ||
                absolutePath.Contains("%5c", StringComparison.OrdinalIgnoreCase) ||
                absolutePath.Contains('\\'))
            { fehler = "Der URL-Pfad enthaelt nicht unterstuetzte Pfadtrenner."; return false; }
            // After decoding, the path is checked again, so for example "%3F" turned into "?" is
            // rejected.
            string rawPath = Uri.UnescapeDataString(absolutePath).Trim('/');
            if (rawPath.Contains('\\') || rawPath.Contains('?') || rawPath.Contains('#'))
            { fehler = "Der URL-Pfad enthaelt nicht unterstuetzte Sonderzeichen."; return false; }

            // IdnHost gives the ASCII (punycode) form of international host names. Port 443 is
            // implied by "@SSL", and any other port is appended after it.
            string host = uri.IdnHost + (uri.Port == 443 ? "@SSL" : "@SSL@" + uri.Port);
            unc = @"\\" + host + @"\DavWWWRoot";
            // The remaining path becomes backslash-separated under DavWWWRoot; an empty path maps
            // the web root itself.
            if (rawPath.Length > 0) unc += @"\" + rawPath.Replace('/', '\\');
            return true;
        }

        #endregion

        #region net.exe Aufruf

        /// <summary>
        /// Runs net.exe hidden, without a shell and without redirected output. It returns the exit
        /// code, or -1 if no process started or an exception occurred. ignoreErrors only suppresses
        /// the log line.
        /// </summary>
        private async Task<int> StarteNetUseAsync(string arguments, bool ignoreErrors)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "net.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The argument string is not logged.
            _log.Log("[LAUFWERKE] net.exe wird gestartet (Zugangsdaten nicht protokolliert).");

            try
            {
                using var proc = Process.Start(psi);
                if (proc == null) return -1;
                await proc.WaitForExitAsync();
                return proc.ExitCode;
            }
            catch (Exception ex)
            {
                if (!ignoreErrors)
                    _log.Log("[LAUFWERKE] Fehler beim Aufruf von net.exe: " + ex.Message);
                return -1;
            }
        }

        #endregion

        #region Desktop-Verknuepfung (Verbindungsart = 4)

        /// <summary>
        /// Erstellt auf dem Desktop des aktuell angemeldeten Benutzers
        /// eine .lnk-Verknuepfung auf den UNC-Zielpfad.
        ///
        /// Wichtig: Wenn der Updater unter SYSTEM-Kontext laeuft, ist
        /// CurrentUser nicht identisch; ggf. sind Anpassungen noetig.
        /// </summary>
        private bool ErstelleDesktopVerknuepfung(NetzlaufwerkEintrag? eintrag)
        {
            if (eintrag == null) return false;

            string name = (eintrag.AnzeigeName ?? "").Trim();
            // The name becomes the .lnk file name. Invalid file-name characters include path
            // separators, so the shortcut can only land directly in the desktop folder; ".", "..",
            // trailing dots or spaces and names over 120 characters are refused.
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.Length > 120 || name.EndsWith('.') || name.EndsWith(' ') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { _log.Log("[LAUFWERKE][SICHERHEIT] Desktop-Verknuepfung: Ungueltiger oder fehlender AnzeigeName."); return false; }
            string quelle = (eintrag.PfadUnc ?? "").Trim();
            if (!quelle.StartsWith(@"\\", StringComparison.Ordinal) || quelle.Length <= 2)
            { _log.Log("[LAUFWERKE][SICHERHEIT] Desktop-Verknuepfung '" + name + "': Nur UNC-Freigaben sind fuer Typ 4 zugelassen."); return false; }

            // This is the desktop of the account the process runs under.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
            {
                _log.Log("[LAUFWERKE] Desktop des angemeldeten Benutzers nicht gefunden.");
                return false;
            }

            string lnkPfad = Path.Combine(desktop, name + ".lnk");

            try
            {
                // COM WScript.Shell via Type / Activator
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    _log.Log("[LAUFWERKE] WScript.Shell nicht verfuegbar - Desktop-Verknuepfung nicht erstellt.");
                    return false;
                }

                // The COM object is released in the matching finally, on every path.
                dynamic shell = Activator.CreateInstance(shellType)!;
                try
                {
                    if (File.Exists(lnkPfad))
                    {
                        dynamic existing = shell.CreateShortcut(lnkPfad);
                        try
                        {
                            // A shortcut without the marker description is treated as foreign: it
                            // is not changed and counts as a failure.
                            if (!string.Equals(Convert.ToString(existing.Description) ?? "", DesktopVerknuepfungKennzeichen, StringComparison.Ordinal))
                            { _log.Log("[LAUFWERKE][SICHERHEIT] Desktop-Verknuepfung '" + name + "' existiert fremd - nicht ueberschrieben."); return false; }
                            // Only a shortcut carrying the marker is deleted for an inactive
                            // entry.
                            if (!eintrag.Aktiv) { File.Delete(lnkPfad); _log.Log("[LAUFWERKE] Eigene Desktop-Verknuepfung '" + name + "' entfernt (inaktiv)."); return true; }
                            // Targets are compared ignoring case and trailing backslashes. A match
                            // means nothing is rewritten; a mismatch falls through and rewrites
                            // the same file.
                            if (string.Equals(((string)(Convert.ToString(existing.TargetPath) ?? "")).TrimEnd('\\'), quelle.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                            { _log.Log("[LAUFWERKE] Desktop-Verknuepfung '" + name + "' bereits vorhanden und korrekt."); return true; }
                        }
                        finally { Marshal.FinalReleaseComObject(existing); }
                    }
                    else if (!eintrag.Aktiv)
                    {
                        _log.Log("[LAUFWERKE] Desktop-Verknuepfung '" + name + "' inaktiv und nicht vorhanden."); return true;
                    }
                    // Setting the target and marker and then saving writes the .lnk whether it is
                    // new or an own shortcut with an old target.
                    dynamic sc = shell.CreateShortcut(lnkPfad);
                    try
                    {
                        sc.TargetPath = quelle;
                        sc.Description = DesktopVerknuepfungKennzeichen;
                        sc.Save();
                    }
                    finally { Marshal.FinalReleaseComObject(sc); }
                    _log.Log("[LAUFWERKE] Desktop-Verknuepfung '" + name + "' erstellt/aktualisiert -> " + quelle);
                    return true;
                }
                finally { Marshal.FinalReleaseComObject(shell); }
            }
            catch (Exception ex)
            {
                _log.Log("[LAUFWERKE] Desktop-Verknuepfung '" + name + "' fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

        #endregion

        #region Anzeigename fuer net use (Shell-Properties)

        /// <summary>
        /// Optional: Setzt einen "Anzeigenamen" fuer das verbundene Laufwerk
        /// im Explorer ueber Shell.Application.
        /// </summary>
        private void VersucheAnzeigeNamenSetzen(string buchstabeMitDoppelpunkt, string anzeigeName)
        {
            // Best effort: every failure here is only logged and never changes the result of the
            // connection.
            try
            {
                if (string.IsNullOrWhiteSpace(anzeigeName)) return;

                // Im Shell: Laufwerk als Namespace ansteuern
                // z. B. Shell.Application.NameSpace("M:\").Self.Name = "M: - Projekte"
                string shellPfad = buchstabeMitDoppelpunkt.EndsWith(":")
                    ? buchstabeMitDoppelpunkt + @"\"
                    : buchstabeMitDoppelpunkt + @":\";

                Type? shellAppType = Type.GetTypeFromProgID("Shell.Application");
                if (shellAppType == null)
                {
                    _log.Log("[LAUFWERKE] Shell.Application nicht verfügbar – Anzeigename nicht gesetzt.");
                    return;
                }

                dynamic shellApp = Activator.CreateInstance(shellAppType)!;
                // NameSpace returns null when the shell cannot resolve the path, for example if
                // the new mapping is not visible yet.
                dynamic? ns = shellApp.NameSpace(shellPfad);

                if (ns == null || ns.Self == null)
                {
                    _log.Log($"[LAUFWERKE] NameSpace für {shellPfad} nicht gefunden – Anzeigename nicht gesetzt.");
                    return;
                }

                // Renames the drive's folder item, which is the label Explorer shows for the
                // drive.
                ns.Self.Name = anzeigeName;
                _log.Log($"[LAUFWERKE] Anzeigename für {shellPfad} auf \"{anzeigeName}\" gesetzt.");
            }
            catch (Exception ex)
            {
                _log.Log("[LAUFWERKE] Anzeigename für " + buchstabeMitDoppelpunkt + " konnte nicht gesetzt werden: " + ex.Message);
            }
        }

        #endregion

        #region MachineGuid

        /// <summary>
        /// Prefers a GUID stored under the application's per-user key and otherwise reads the
        /// Windows MachineGuid. It returns an empty string if neither exists, and the caller then
        /// stops.
        /// </summary>
        private static string HoleMachineGuid()
        {
            using var sub = Registry.CurrentUser.OpenSubKey(@"Software\DRANEBEX-SOFTWARE\PfiffiX");
            string? pfiffixGuid = sub?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(pfiffixGuid)) return pfiffixGuid;

            // The 64-bit registry view is opened explicitly, so a 32-bit process reads the real
            // value and not a redirected location.
            using var guidSub = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return guidSub?.GetValue("MachineGuid") as string ?? string.Empty;
        }

        // Jedes Zeichen wird mit einem Schlüsselzeichen per XOR verrechnet.
        private static string EntschluessleKennwort(string verschluesselt, string schluessel)
        {
            // Any empty string returned here makes the caller skip this key and try the next one.
            if (string.IsNullOrEmpty(verschluesselt)) return string.Empty;
            if (string.IsNullOrEmpty(schluessel)) return string.Empty;
            // Every two hex digits form one encrypted byte, so an odd length cannot be parsed.
            if (verschluesselt.Length % 2 != 0) return string.Empty;
            int anzahl = schluessel.Length, index = 0;
            var sb = new StringBuilder(verschluesselt.Length / 2);
            for (int i = 0; i < verschluesselt.Length; i += 2)
            {
                if (!int.TryParse(verschluesselt.Substring(i, 2),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out int wert)) return string.Empty;
                // The key is reused cyclically. With a 3-character key, the fourth byte uses the
                // key's first character again. For example, pair "03" against key character 'b'
                // (0x62) gives 0x61, which is 'a'.
                wert ^= schluessel[index];
                sb.Append((char)wert);
                if (++index >= anzahl) index = 0;
            }
            return sb.ToString();
        }

        #endregion
    }
}
