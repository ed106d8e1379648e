using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;
using ZalneTor.Systeminfo;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalneTor.Dienste
{
    /// <summary>
    /// Übernimmt die Systeminfo-CSV aus <c>ServiceExports/Bereitstellen</c> nach
    /// <c>ServiceExports/ZuSenden</c> (Quelle bleibt erhalten) und lädt danach
    /// alle Dateien dort per HttpClient an den Server (X-Api-Token).
    /// Erfolgreich hochgeladene Dateien werden dort lokal entfernt.
    /// </summary>
    public sealed class TelemetrieUploader : ITelemetrieUploader
    {
        /// <summary>
        /// Both are taken as given and never null-checked here; a null config or logger surfaces
        /// only when a step first uses it.
        /// </summary>
        private readonly Config _cfg;
        private readonly IProtokollierer _log;

        public TelemetrieUploader(Config cfg, IProtokollierer log) { _cfg = cfg; _log = log; }

        /// <summary>
        /// Order matters: intake copy, then minimal CSV, then enrichment, then upload, so the
        /// upload loop sees the final file state of this run.
        /// </summary>
        public async Task AusführenAsync()
        {
            var baseDir = AppContext.BaseDirectory;
            var bereitDir = Path.Combine(baseDir, "ServiceExports", "Bereitstellen");
            var sendenDir = Path.Combine(baseDir, "ServiceExports", "ZuSenden");
            // Both folders are created up front so the copy and GetFiles below never fail on a
            // fresh install.
            Directory.CreateDirectory(bereitDir);
            Directory.CreateDirectory(sendenDir);

            // 1) Systeminfo-CSV aus Bereitstellen nach ZuSenden uebernehmen (kopieren, Quelle bleibt)
            try
            {
                // Only top-level CSVs are taken; a copy with the same name in ZuSenden is
                // overwritten, so a file that failed last run is replaced by the current
                // Bereitstellen version.
                foreach (var datei in Directory.GetFiles(bereitDir, "*.csv", SearchOption.TopDirectoryOnly))
                {
                    var ziel = Path.Combine(sendenDir, Path.GetFileName(datei));
                    File.Copy(datei, ziel, overwrite: true);
                    _log.Log("[INTAKE] CSV uebernommen (Quelle belassen): " + ziel);
                }
            }
            catch (Exception ex)
            {
                // One failing file aborts the remaining copies of this run; the run still
                // continues with whatever is already in ZuSenden.
                _log.Log("[INTAKE][WARN] CSV-Uebernahme: " + ex.Message);
            }

            // 2) Falls keine Systeminfo-CSV liegt: minimale Datei erzeugen
            await ErzeugeMinimalCsvWennKeineVorhandenAsync(_cfg, _log.Log);

            // 3) Vor dem Versand die Systeminfo-CSV anreichern.
            //    Schlaegt die Anreicherung fehl, wird die Datei entfernt und nicht hochgeladen.
            var systeminfoCsv = Path.Combine(sendenDir, "Kunde_SystemInfo.csv");
            // On any enrichment failure the CSV is deleted so an unenriched file is never
            // uploaded; if the delete itself fails, the file stays and is uploaded later in this
            // same run.
            try
            {
                // Customer ID falls back to an empty string; the other registry readers already
                // return empty strings rather than null on a missing value.
                ZalneTor.Systeminfo.SysteminfoCsvAnreicherung.Aktualisiere(
                    systeminfoCsv,
                    machineGuid: ReadMachineGuidFromHKCUorHKLM(),
                    kundenId: ReadCustomerIdFromRegistry(_cfg) ?? "",
                    rustDeskId: ReadRustDeskIdFromRegistry(_cfg),
                    updaterVersion: ErmittleZalneTorVersion(),
                    releaseId: ReadReleaseIdFromRegistry(_cfg),
                    pcProfil: RegistrierungsHelfer.LesePcProfil(_cfg),
                    protokoll: _log.Log);
            }
            catch (Exception ex)
            {
                _log.Log("[SYSTEMINFO][FEHLER] Anreicherung fehlgeschlagen, Systeminfo-Upload ausgelassen: " + ex.Message);
                try { File.Delete(systeminfoCsv); } catch { /* bleibt → naechster Lauf */ }
            }

            // 4) Upload
            using var http = HttpHelfer.ErzeugeHttpClientMitAuth(_cfg);
            // The token is obtained after the client is built, and without one nothing is
            // uploaded; all files stay in ZuSenden for the next run.
            HttpHelfer.LoggeAuthStatus(http, _log.Log, "TelemetrieUploader");
            var bearer = await HttpHelfer.StelleApiTokenSicherAsync(http, _cfg, _log.Log);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                _log.Log("[UPLOAD][WARN] Kein ApiToken erhalten – Upload übersprungen.");
                return;
            }

            await UploadAusstehendeCsvAsync(http, _cfg, bearer, _log.Log);
        }

        /// <summary>
        /// Haengt den Inhalt von <c>Kunde_SystemInfo.xml</c> (neben der CSV) als Zusatzspalte
        /// "xmlDataZwei" an die CSV an. Fehlt die XML-Datei, bleibt die CSV unveraendert.
        /// Die Datei wird als UTF-8 mit BOM gespeichert. Ist die Spalte schon vorhanden,
        /// wird nichts geaendert.
        /// </summary>
        private static async Task CsvUmZusatzXmlErweiternAsync(string csvPfad, Action<string> Log)
        {
            // The XML is looked up next to each CSV, so every CSV in the folder gets the same
            // Kunde_SystemInfo.xml content.
            var xmlPfad = Path.Combine(Path.GetDirectoryName(csvPfad)!, "Kunde_SystemInfo.xml");
            if (!File.Exists(xmlPfad)) return;

            var raw = await File.ReadAllTextAsync(xmlPfad, new UTF8Encoding(false));
            // Line breaks are removed so the XML fits in one CSV line; without this, ReadAllLines
            // on the next run would split the row.
            string xmlZeile = raw.Replace("\r", "").Replace("\n", ""); // Excel-tauglich: eine Zeile

            var utf8Bom = new UTF8Encoding(true);
            var zeilen = await File.ReadAllLinesAsync(csvPfad, utf8Bom);
            // An empty file is left untouched; with only a header, just the header gains the
            // column.
            if (zeilen.Length == 0) return;
            var kopf = zeilen[0];
            // The header check makes the method idempotent: a file retried on a later run, or a
            // minimal CSV that already has xmlDataZwei, is not extended twice.
            if (!kopf.Split(';').Any(k => string.Equals(k.Trim().Trim('"'), "xmlDataZwei", StringComparison.OrdinalIgnoreCase)))
            {
                // Appending at the end assumes no trailing separator; the minimal CSV already has
                // xmlDataZwei as column 46, so the check above skips it.
                zeilen[0] = kopf + ";" + CsvQuote("xmlDataZwei");
                for (int i = 1; i < zeilen.Length; i++)
                    zeilen[i] = zeilen[i] + ";" + CsvQuote(xmlZeile);
                await File.WriteAllLinesAsync(csvPfad, zeilen, utf8Bom);
                Log("[INTAKE] Zusatz-XML 'Kunde_SystemInfo.xml' in CSV als xmlDataZwei angehängt: "
                    + Path.GetFileName(csvPfad));
            }
        }

        /// <summary>
        /// Sendet alle CSV-Dateien im Ordner <c>ZuSenden</c> per multipart/form-data an die API
        /// und <b>loescht sie danach von hier</b>. Die Kopie in <c>Bereitstellen</c> bleibt erhalten.
        /// Fehlgeschlagene Dateien bleiben fuer den naechsten Lauf liegen.
        /// </summary>
        private static async Task UploadAusstehendeCsvAsync(HttpClient http, Config cfg, string bearer, Action<string> Log)
        {
            // Zielordner für ausstehende CSV-Dateien
            var outDir = Path.Combine(AppContext.BaseDirectory, "ServiceExports", "ZuSenden");

            // The folder is normally created by AusführenAsync before this runs; the check covers
            // being called on its own.
            if (!Directory.Exists(outDir))
            {
                Log("[UPLOAD] Ordner nicht vorhanden: " + outDir);
                return;
            }

            var files = Directory.GetFiles(outDir, "*.csv", SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
            {
                Log("[UPLOAD] Keine CSV-Dateien zum Hochladen.");
                return;
            }

            // POST-URL
            var baseUrl = cfg.BaseUrl.TrimEnd('/');
            var url = baseUrl + "/api/telemetry/submit/";

            // Stabile Geräte-ID = MachineGuid (HKCU Software\DRANEBEX-SOFTWARE\PfiffiX, sonst HKLM Cryptography) →
            // Dateiname für den Server = <machineGuid>.csv
            var machineGuid = ReadMachineGuid();

            // FirmenIDCSR aus der Registry
            var firmenIdDranebex = ReadCustomerId(cfg) ?? "";
            // Zielgerätename aus dem System
            var pcName = Environment.MachineName;

            // Version des Updaters
            var upVer = "";

            // Dateiname am Server: machineGuid.csv
            string serverFileName = (string.IsNullOrWhiteSpace(machineGuid) ? "unknown" : machineGuid) + ".csv";

            // Every file is sent under the same server name, so several CSVs from one device
            // arrive as the same machineGuid.csv.
            foreach (var path in files)
            {
                var localName = Path.GetFileName(path); // nur für Logs hier
                try
                {
                    // Zusatz-XML als eigene Spalte an die CSV anhaengen, BEVOR die Datei hochgeladen wird.
                    await CsvUmZusatzXmlErweiternAsync(path, Log);
                    Log($"[UPLOAD] Sende {localName} als {serverFileName} …");

                    // Request, multipart content and file stream are created per file and disposed
                    // at the end of each iteration.
                    using var req = new HttpRequestMessage(HttpMethod.Post, url);

                    // Token-Header ohne Validierung setzen
                    req.Headers.TryAddWithoutValidation("X-Api-Token", bearer);

                    using var mp = new MultipartFormDataContent();

                    // Pflichtfelder gemäss Vorgabe
                    mp.Add(new StringContent(machineGuid ?? ""), "machineGuid");
                    // Value comes from ReadCustomerId, which returns an empty string rather than
                    // null on a missing value or registry error.
                    mp.Add(new StringContent(firmenIdDranebex ?? ""), "customerId");
                    mp.Add(new StringContent(pcName), "pcName");
                    mp.Add(new StringContent(upVer ?? ""), "updaterVersion");

                    // Datei
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // FileShare.Read lets other readers open the file while it is uploaded.
                    var fileContent = new StreamContent(fs);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
                    // feldname "file" und Dateiname am Server: machineGuid.csv
                    mp.Add(fileContent, "file", serverFileName);

                    // Content auf SendAsync-Request setzen und senden
                    req.Content = mp;

                    using var resp = await http.SendAsync(req);
                    // The body is read for every response but only logged on failure.
                    var body = await resp.Content.ReadAsStringAsync();

                    if (resp.IsSuccessStatusCode)
                    {
                        Log($"[UPLOAD] OK: {localName} → {serverFileName}");

                        // ZuSenden räumen, Bereitstellen-Kopie bleibt erhalten
                        try
                        {
                            // The stream must be closed before File.Delete; the later
                            // using-dispose on an already closed stream is harmless.
                            fs.Close(); // Handles vor Delete schließen
                        }
                        catch { /* ignore */ }
                        // A delete failure lands in the catch below and is logged as an error
                        // although the upload succeeded; the file would be sent again next run.
                        File.Delete(path);
                    }
                    else
                    {
                        // Non-success status leaves the file in place; the body is logged whole,
                        // however large.
                        Log($"[UPLOAD][FAIL] {localName}: {(int)resp.StatusCode} {resp.ReasonPhrase}; Body={body}");
                        // Datei bleibt im Ordner → nächster Lauf versucht erneut
                    }
                }
                catch (Exception ex)
                {
                    // Network, timeout and IO errors only skip this file; the loop continues with
                    // the next one.
                    Log($"[UPLOAD][ERR] {localName}: " + ex.Message);
                    // Datei bleibt → nächster Lauf
                }
            }

        }

        private static string? ReadCustomerIdFromRegistry(Config cfg)
        {
            // Unlike ReadCustomerId, this version has no try/catch, so a registry access error
            // goes to the caller.
            return RegistrierungsHelfer.LeseKundenId(cfg);
        }

        /// <summary>ZalneTor-Version "&lt;Assembly-Version&gt; | &lt;Build-Angabe&gt;".</summary>
        private static string ErmittleZalneTorVersion()
        {
            try
            {
                var a = Assembly.GetExecutingAssembly();
                var asmVer = a.GetName().Version; // z.B. 6.9.1.0
                string version = asmVer is null ? "" : $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}";
                var info = a.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "";
                // Takes the text between "build " and the next comma, e.g. "x build 123, y" gives
                // "6.9.1 | 123"; without a comma after it only the version is returned.
                var idx = info.IndexOf("build ", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    idx += "build ".Length;
                    var komma = info.IndexOf(',', idx);
                    if (komma > idx)
                    {
                        var build = info.Substring(idx, komma - idx).Trim();
                        return version + " | " + build;
                    }
                }
                return version;
            }
            catch { return ""; }
        }

        private static string? ReadRustDeskIdFromRegistry(Config cfg)
        {
            try
            {
                RegistryKey rootKey = cfg.RegPath.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase)
                    ? Registry.LocalMachine
                    : Registry.CurrentUser;

                var subPath = cfg.RegPath.Substring(4).TrimStart('\\');

                using var k = rootKey.OpenSubKey(subPath);
                // Missing key or value and any registry error all give an empty string.
                return k?.GetValue("RustDeskID")?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        // Releasestand (Wert cfg.RegValue)
        private static string? ReadReleaseIdFromRegistry(Config cfg)
        {
            RegistryKey rootKey = cfg.RegPath.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) ? Registry.LocalMachine : Registry.CurrentUser;
            var subPath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var k = rootKey.OpenSubKey(subPath);
            // The value name comes from cfg.RegValue; without a try/catch, errors go to the
            // caller.
            return k?.GetValue(cfg.RegValue)?.ToString() ?? "";
        }

        // MachineGuid als stabile Geräte-ID:
        // 1) HKCU\Software\DRANEBEX-SOFTWARE\PfiffiX\MachineGuid
        // 2) HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid (64-Bit, dann 32-Bit)
        // Existiert an keiner Stelle ein Wert, gibt die Methode einen Leerstring zurück.
        private static string ReadMachineGuidFromHKCUorHKLM()
        {
            // 1) HKCU
            try
            {
                // The HKCU entry takes precedence so an ID stored by the application wins over the
                // system GUID.
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\DRANEBEX-SOFTWARE\PfiffiX", false);
                var v = k?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { /* nächste Stufe */ }

            // 2) HKLM: Cryptography MachineGuid
            try
            {
                // The 64-bit view is read explicitly so a 32-bit process still sees the native
                // Cryptography key instead of the redirected one.
                using var k64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                var v = k64?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { /* ignore */ }

            // 3) HKLM 32-Bit view (falls vorhanden)
            try
            {
                using var k32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                var v = k32?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { /* ignore */ }

            // An empty result makes the upload use "unknown.csv" as server file name.
            return ""; // KEIN DefaultGuid mehr zurückgeben!
        }

        /// <summary>
        /// Trennzeichen der Systeminfo-CSV.
        /// </summary>
        private const char SystemInfoCsvSeparator = ';';

        /// <summary>
        /// Quote für CSV-Ausgabe
        /// </summary>
        private static string Q(string s)
        {
            // Accepts null as empty; line breaks are stripped so each value stays on one CSV line.
            if (s is null) s = "";
            s = s.Replace("\r", "").Replace("\n", "");
            s = s.Replace("\"", "\"\"");
            return "\"" + s + "\"";
        }

        /// <summary>
        /// Erzeugt – falls NICHT vorhanden oder ohne Datenzeile – eine minimale CSV (Header + 1 Zeile).
        /// 
        /// Datei: ServiceExports\ZuSenden\Kunde_SystemInfo.csv
        /// Kodierung: UTF-8 mit BOM, voller Header (47 Felder, letzte Spalte ServiceInfosXml).
        /// </summary>
        private static async Task ErzeugeMinimalCsvWennKeineVorhandenAsync(Config cfg, Action<string> Log)
        {
            var baseDir = AppContext.BaseDirectory;
            var zuSendenDir = Path.Combine(baseDir, "ServiceExports", "ZuSenden");
            Directory.CreateDirectory(zuSendenDir); // falls nicht existent
            var outPath = Path.Combine(zuSendenDir, "Kunde_SystemInfo.csv");

            // 1) Wenn schon vorhanden, prüfen, ob eine Datenzeile existiert (Zeile 2+)
            if (File.Exists(outPath))
            {
                // The file is read with Encoding.UTF8, which also accepts the BOM written below.
                var lines = await File.ReadAllLinesAsync(outPath, Encoding.UTF8);
                // Only non-blank lines after the header count as data; a header-only file, or an
                // empty one, is overwritten.
                var hasData = lines.Skip(1).Any(zeile => !string.IsNullOrWhiteSpace(zeile));
                if (hasData) return; // schon eine Datenzeile vorhanden → fertig
                else                      // nur Kopf ist da → mit Daten überschreiben
                    Log("[INTAKE][WARN] Systeminfo-CSV ohne Datenzeile – Minimal-CSV wird erzeugt: " + outPath);
            }
            else
            {
                Log("[INTAKE] Systeminfo-CSV fehlt – Minimal-CSV wird erzeugt: " + outPath);
            }

            // Ermittlung der Felder
            var machineGuid = ReadMachineGuidFromHKCUorHKLM();     // "MachineGuid"
            // Column positions below must match the header exactly; adding or moving a field means
            // changing both in step.
            var computerName = Environment.MachineName;             // "Computername"
            var releaseId = ReadReleaseIdFromRegistry(cfg);         // "VersionNORREFEN"
            var customerId = ReadCustomerIdFromRegistry(cfg) ?? ""; // "FirmenIDCSR"
            var rustDeskId = ReadRustDeskIdFromRegistry(cfg);       // "RustDeskID"
            var updaterVer = ErmittleZalneTorVersion();           // "ZalneTorVersion"

            // Systeminfo-XML erzeugen; bei Fehler bleibt die Spalte leer.
            string xmlData;
            // xmlData is already quoted here, so it is appended to the row without a further Q().
            try { xmlData = Q(SysteminfoCollector.ErzeugeSysteminfoXmlString(false)); }
            catch (Exception ex) { Log("[INTAKE][WARN] Konnte Minimal-XML nicht erzeugen: " + ex.Message); xmlData = Q(""); }

            // Header (47 Felder, Semikolon; Quote)
            var header =
                "\"ID\";" // (Vorsicht: Es gibt hier kein Leerzeichen mehr zwischen den Feldnamen!)
               + "\"Benutzername\";"
               + "\"Computername\";"
               + "\"Anmeldedatum\";"
               + "\"Anmeldezeit\";"
               + "\"LetzteAnmeldungDatum\";"
               + "\"LetzteAnmeldungZeit\";"
               + "\"VersionPfiffi\";"
               + "\"VersionNORREFEN\";"
               + "\"Sachbearbeiter\";"
               + "\"OfficeVersion\";"
               + "\"OfficeBuild\";"
               + "\"WindowsVersion\";"
               + "\"WindowsBuild\";"
               + "\"WindowsArchitektur\";"
               + "\"PCArbeitsspeicher\";"
               + "\"PCProcessor\";"
               + "\"PCProcessorTakt\";"
               + "\"PCIPAdresse\";"
               + "\"PCGateway\";"
               + "\"RDPPort\";"
               + "\"DateiVersionKopieren\";"
               + "\"DateiVersionAusfuehren\";"
               + "\"Arbeitsgruppe\";"
               + "\"ProgrammNamePfiffi\";"
               + "\"PDFFormat\";"
               + "\"MitTapi\";"
               + "\"MitTapiMonitor\";"
               + "\"TapiServerName\";"
               + "\"TapiServerLoginName\";"
               + "\"WelcherTapi\";"
               + "\"Leitungsnummer\";"
               + "\"Leitungsname\";"
               + "\"SachbearbeiterIst\";"
               + "\"ReportPfad\";"
               + "\"BCC\";"
               + "\"MachineGuid\";"
               + "\"SachbearbeiterKuerzel\";"
               + "\"SachbearbeiterName\";"
               + "\"SachbearbeiterTelefon\";"
               + "\"SachbearbeiterMobil\";"
               + "\"SachbearbeiterEMail\";"
               + "\"FirmenIDCSR\";"
               + "\"RustDeskID\";"
               + "\"ZalneTorVersion\";"
               + "\"xmlDataZwei\";"
               + "\"ServiceInfosXml\""; // XML = Letzte (47)

            // Datenzeile (bekannte Werte, Rest leer; ServiceInfosXml enthält das XML)
            // Letzte Spalte als letztes Element (keine finalen Trenner)
            var now = DateTime.Now;

            // 47 values joined by 46 separators, no trailing separator; Anmeldedatum uses
            // CurrentCulture explicitly, the LetzteAnmeldung columns use the current thread
            // culture.
            var row =
                Q("") + SystemInfoCsvSeparator +                                // ID (1)
                Q("") + SystemInfoCsvSeparator +                              // Benutzername (2)
                Q(computerName) + SystemInfoCsvSeparator +                          // Computername (3)
                Q(now.ToString("d", CultureInfo.CurrentCulture)) + SystemInfoCsvSeparator +// Anmeldedatum (4)
                Q(now.ToString("T", CultureInfo.CurrentCulture)) + SystemInfoCsvSeparator +// Anmeldezeit (5)
                Q(now.ToString("d")) + SystemInfoCsvSeparator +                               // LetzteAnmeldungDatum (6)
                Q(now.ToString("T")) + SystemInfoCsvSeparator +                               // LetzteAnmeldungZeit (7)
                Q("") + SystemInfoCsvSeparator +                              // VersionPfiffi (8)
                Q(releaseId) + SystemInfoCsvSeparator +                       // VersionNORREFEN (9)
                Q("") + SystemInfoCsvSeparator +                              // Sachbearbeiter (10)
                Q("") + SystemInfoCsvSeparator +                              // OfficeVersion (11)
                Q("") + SystemInfoCsvSeparator +                              // OfficeBuild (12)
                Q("") + SystemInfoCsvSeparator +                              // WindowsVersion (13)
                Q("") + SystemInfoCsvSeparator +                              // WindowsBuild (14)
                Q("") + SystemInfoCsvSeparator +                              // WindowsArchitektur (15)
                Q("") + SystemInfoCsvSeparator +                              // PCArbeitsspeicher (16)
                Q("") + SystemInfoCsvSeparator +                              // PCProcessor (17)
                Q("") + SystemInfoCsvSeparator +                              // PCProcessorTakt (18)
                Q("") + SystemInfoCsvSeparator +                              // PCIPAdresse (19)
                Q("") + SystemInfoCsvSeparator +                              // PCGateway (20)
                Q("0") + SystemInfoCsvSeparator +                             // RDPPort (21)
                Q("") + SystemInfoCsvSeparator +                              // DateiVersionKopieren (22)
                Q("") + SystemInfoCsvSeparator +                              // DateiVersionAusfuehren (23)
                Q("") + SystemInfoCsvSeparator +                              // Arbeitsgruppe (24)
                Q("") + SystemInfoCsvSeparator +                              // ProgrammNamePfiffi (25)
                Q("") + SystemInfoCsvSeparator +                              // PDFFormat (26)
                Q("0") + SystemInfoCsvSeparator +                             // MitTapi (27)
                Q("0") + SystemInfoCsvSeparator +                             // MitTapiMonitor (28)
                Q("") + SystemInfoCsvSeparator +                              // TapiServerName (29)
                Q("") + SystemInfoCsvSeparator +                              // TapiServerLoginName (30)
                Q("") + SystemInfoCsvSeparator +                              // WelcherTapi (31)
                Q("") + SystemInfoCsvSeparator +                              // Leitungsnummer (32)
                Q("") + SystemInfoCsvSeparator +                              // Leitungsname (33)
                Q("") + SystemInfoCsvSeparator +                              // SachbearbeiterIst (34)
                Q("") + SystemInfoCsvSeparator +                              // ReportPfad (35)
                Q("") + SystemInfoCsvSeparator +                              // BCC (36)
                Q(machineGuid) + SystemInfoCsvSeparator +                     // MachineGuid (37)
                Q("") + SystemInfoCsvSeparator +                              // SachbearbeiterKuerzel (38)
                Q("") + SystemInfoCsvSeparator +                              // SachbearbeiterName (39)
                Q("") + SystemInfoCsvSeparator +                              // SachbearbeiterTelefon (40)
                Q("") + SystemInfoCsvSeparator +                              // SachbearbeiterMobil (41)
                Q("") + SystemInfoCsvSeparator +                              // SachbearbeiterEMail (42)
                Q(customerId) + SystemInfoCsvSeparator +                      // FirmenIDCSR (43)
                Q(rustDeskId) + SystemInfoCsvSeparator +                      // RustDeskID (44)
                Q(updaterVer) + SystemInfoCsvSeparator +                      // ZalneTorVersion (45)
                Q("") + SystemInfoCsvSeparator +                              // xmlDataZwei (46)
                xmlData;                                                // ServiceInfosXml (47)

            // Exactly two lines: header and one data row.
            var linesOut = new[] { header, row };

            // UTF-8 mit BOM
            await File.WriteAllLinesAsync(outPath, linesOut, new UTF8Encoding(true));

            Log("[INTAKE] Minimal-CSV mit einer Datenzeile erzeugt: " + outPath);
        }

        /// <summary>
        /// Escapet einen Wert für eine CSV-Zelle:
        /// - setzt ihn in doppelte Anführungszeichen
        /// - doppelte Anführungszeichen → ""
        /// </summary>
        internal static string CsvQuote(string s)
        {
            // Unlike Q, line breaks are kept; a value with a newline would split the CSV line when
            // read back line by line.
            s = s.Replace("\"", "\"\""); // Quotes verdoppeln
            return $"\"{s}\"";
        }

        /// <summary>
        /// Same lookup order as ReadMachineGuidFromHKCUorHKLM and must stay in step with it,
        /// otherwise the CSV and the upload form would report different device IDs.
        /// </summary>
        internal static string ReadMachineGuid()
        {
            // MachineGuid: zuerst HKCU, dann HKLM
            try
            {
                using var kCu = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\DRANEBEX-SOFTWARE\PfiffiX", false);
                object? v = kCu?.GetValue("MachineGuid");
                if (v is string s && !string.IsNullOrWhiteSpace(s)) return s;
            }
            catch { /* weiter unten */ }

            try
            {
                // Explicit 64-bit view, then 32-bit view below; each stage swallows its own errors
                // and falls through.
                using var k64 = Microsoft.Win32.RegistryKey
                               .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                object? v = k64?.GetValue("MachineGuid");
                if (v is string s && !string.IsNullOrWhiteSpace(s)) return s;
            }
            catch { /* ignore */ }

            // 3) HKLM 32-Bit view (falls vorhanden)
            try
            {
                using var k32 = Microsoft.Win32.RegistryKey
                               .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                object? v = k32?.GetValue("MachineGuid");
                if (v is string s && !string.IsNullOrWhiteSpace(s)) return s;
            }
            catch { /* ignore */ }

            return ""; // KEIN DefaultGuid mehr zurückgeben!
        }

        /// <summary>
        /// Same key as ReadCustomerIdFromRegistry, but errors and missing values give an empty
        /// string instead of an exception or null.
        /// </summary>
        private static string? ReadCustomerId(Config cfg)
        {
            try { return RegistrierungsHelfer.LeseKundenId(cfg) ?? ""; }
            catch { return ""; }
        }

    }
}
