/*
 * Reads every value under each program subkey of a fixed per-user registry key, writes the values
 * as a semicolon-separated CSV with every field quoted, and posts that file as multipart form data
 * to the server's telemetry submit endpoint. AusfuehrenAsync runs the whole path in order: it
 * reads the registry, looks up the machine GUID, writes the file, gets a token, uploads, and
 * deletes the file only after a success status. LeseMaschinenGuid supplies the identifier that
 * names the file and fills the first column and a form field, and CsvWert quotes each field.
 * Exceptions are caught and logged rather than passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;

namespace ZalneTor.Dienste;

/// <summary>
/// Liest den Registry-Zweig HKCU\Software\DRANEBEX-SOFTWARE\AppStatus aus und
/// übergibt die Werte auf demselben Weg wie PfiffiX-Telemetrie an NetAdmin.
/// </summary>
public sealed class AppStatusUploader
{
    private readonly Config _konfiguration;
    private readonly IProtokollierer _protokoll;
    private const string RegistryPfad = @"Software\DRANEBEX-SOFTWARE\AppStatus";

    public AppStatusUploader(Config konfiguration, IProtokollierer protokoll)
    {
        _konfiguration = konfiguration;
        _protokoll = protokoll;
    }

    /// <summary>
    /// Erzeugt eine CSV-Datei in ServiceExports\AppStatus und lädt sie hoch.
    /// Bei Fehlern bleibt die Datei erhalten.
    /// </summary>
    public async Task AusfuehrenAsync()
    {
        try
        {
            using RegistryKey? hauptschluessel = Registry.CurrentUser.OpenSubKey(RegistryPfad, false);
            // OpenSubKey returns null when the key does not exist, so the run ends before any file
            // is created.
            if (hauptschluessel == null)
            {
                _protokoll.Log("[APPSTATUS] Registry-Pfad nicht vorhanden; kein Upload.");
                return;
            }

            string[] programme = hauptschluessel.GetSubKeyNames();
            if (programme.Length == 0)
            {
                _protokoll.Log("[APPSTATUS] Keine Programme vorhanden; kein Upload.");
                return;
            }

            // The GUID is looked up only once programs exist, and an empty result stops the run
            // because the file name and every row depend on it.
            string maschinenGuid = LeseMaschinenGuid();
            if (string.IsNullOrWhiteSpace(maschinenGuid))
            {
                _protokoll.Log("[APPSTATUS][WARN] Keine MachineGuid gefunden; Upload ausgesetzt.");
                return;
            }

            // The eight header columns match the order of the fields joined for each value row
            // below.
            var zeilen = new List<string> { "\"MachineGuid\";\"Computername\";\"RegistryPfad\";\"Programm\";\"Wertname\";\"Werttyp\";\"Wert\";\"ErfasstAm\"" };
            // All rows share one local timestamp with no zone, and the invariant culture keeps the
            // format independent of the system locale.
            string erfasstAm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            int anzahlWerte = 0;

            // Sorting case-insensitively keeps the row order stable between runs.
            foreach (string programm in programme.OrderBy(eintrag => eintrag, StringComparer.OrdinalIgnoreCase))
            {
                using RegistryKey? programmSchluessel = hauptschluessel.OpenSubKey(programm, false);
                // A listed subkey can still fail to open, and it is then skipped rather than
                // ending the run.
                if (programmSchluessel == null) continue;

                foreach (string wertname in programmSchluessel.GetValueNames())
                {
                    RegistryValueKind art = programmSchluessel.GetValueKind(wertname);
                    // DoNotExpandEnvironmentNames keeps %VAR% references as they are stored
                    // instead of replacing them.
                    object? rohwert = programmSchluessel.GetValue(wertname, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // Binary values become Base64 and multi-strings are joined, so {"a","b"} gives
                    // "a | b". Numbers use the invariant culture, so a DWORD of 5 gives "5".
                    string wert = rohwert switch
                    {
                        byte[] bytes => Convert.ToBase64String(bytes),
                        string[] mehrzeilig => string.Join(" | ", mehrzeilig),
                        null => "",
                        _ => Convert.ToString(rohwert, CultureInfo.InvariantCulture) ?? ""
                    };

                    zeilen.Add(string.Join(";", new[]
                    {
                        maschinenGuid, Environment.MachineName, RegistryPfad + "\\" + programm,
                        programm, wertname, art.ToString(), wert, erfasstAm
                    }
                        // CSV-Werte stets in Anführungszeichen, unabhängig von Semikolon oder führender Null
                        .Select(CsvWert)));
                    anzahlWerte++;
                }
            }

            // Programs can exist without holding any values, and in that case no file is written.
            if (anzahlWerte == 0)
            {
                _protokoll.Log("[APPSTATUS] Keine Registry-Werte gefunden; kein Upload.");
                return;
            }

            string exportOrdner = Path.Combine(AppContext.BaseDirectory, "ServiceExports", "AppStatus");
            Directory.CreateDirectory(exportOrdner);
            // The name is fixed per machine, so a later run overwrites a file left behind by a
            // failed upload.
            string csvName = maschinenGuid + "_AppStatus.csv";
            string csvPfad = Path.Combine(exportOrdner, csvName);
            // Passing true to UTF8Encoding writes a byte-order mark at the start of the file.
            await File.WriteAllLinesAsync(
                csvPfad,
                zeilen,
                new UTF8Encoding(true));

            using HttpClient http = HttpHelfer.ErzeugeHttpClientMitAuth(_konfiguration);
            // The token is fetched after the file is written, so a missing token leaves the CSV on
            // disk.
            string token = await HttpHelfer.StelleApiTokenSicherAsync(http, _konfiguration, _protokoll.Log);
            if (string.IsNullOrWhiteSpace(token))
            {
                _protokoll.Log("[APPSTATUS][WARN] API-Token fehlt; Datei bleibt lokal erhalten.");
                return;
            }

            // TrimEnd stops a base URL that ends in a slash from producing a double slash before
            // "api".
            string url = _konfiguration.BaseUrl.TrimEnd('/') + "/api/telemetry/submit/";
            using HttpRequestMessage anfrage = new(HttpMethod.Post, url);
            anfrage.Headers.TryAddWithoutValidation("X-Api-Token", token);
            using MultipartFormDataContent inhalt = new();
            inhalt.Add(new StringContent(maschinenGuid), "machineGuid");
            inhalt.Add(new StringContent(RegistrierungsHelfer.LeseKundenId(_konfiguration) ?? ""), "customerId");
            inhalt.Add(new StringContent(Environment.MachineName), "pcName");
            inhalt.Add(new StringContent(""), "updaterVersion");
            // The upload sends the bytes read back from disk, so the server gets the file exactly
            // as written, including the byte-order mark.
            byte[] csvBytes = await File.ReadAllBytesAsync(csvPfad);
            using var dateiinhalt = new ByteArrayContent(csvBytes);
            dateiinhalt.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
            inhalt.Add(dateiinhalt, "file", csvName);
            anfrage.Content = inhalt;

            using HttpResponseMessage antwort = await http.SendAsync(anfrage);
            if (antwort.IsSuccessStatusCode)
            {
                // programme.Length counts every listed subkey, including any that were skipped
                // because they could not be opened.
                _protokoll.Log($"[APPSTATUS] HTTP {(int)antwort.StatusCode}: {programme.Length} Programme, {anzahlWerte} Werte, Datei {csvName}.");
                // The file is deleted only after a success status, so any other status or an
                // exception leaves it for the next run.
                File.Delete(csvPfad);
            }
            else
            {
                _protokoll.Log($"[APPSTATUS][FEHLER] HTTP {(int)antwort.StatusCode} {antwort.ReasonPhrase}; Datei bleibt lokal erhalten.");
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, without the stack trace.
            _protokoll.Log("[APPSTATUS][FEHLER] " + ex.Message);
        }
    }

    /// <summary>Kapselt Textwerte immer in Anführungszeichen, für MSSQL BULK INSERT (FIELDQUOTE = '"').</summary>
    private static string CsvWert(string wert)
        => "\"" + (wert ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Bevorzugt die MachineGuid aus HKCU\Software\DRANEBEX-SOFTWARE\PfiffiX, sonst die aus
    /// HKLM\SOFTWARE\Microsoft\Cryptography (erst 64-Bit-, dann 32-Bit-Ansicht).
    /// </summary>
    private static string LeseMaschinenGuid()
    {
        try
        {
            using RegistryKey? benutzerSchluessel = Registry.CurrentUser.OpenSubKey(@"Software\DRANEBEX-SOFTWARE\PfiffiX", false);
            // A non-blank per-user value wins and is trimmed. If reading it throws, the lookup
            // falls back to the machine-wide key.
            if (benutzerSchluessel?.GetValue("MachineGuid") is string benutzerGuid && !string.IsNullOrWhiteSpace(benutzerGuid))
                return benutzerGuid.Trim();
        }
        catch { /* fällt auf HKLM zurück */ }

        // The 64-bit view is tried first so that a 32-bit process still reads the native key, and
        // the 32-bit view is the fallback.
        foreach (RegistryView ansicht in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ansicht);
                using RegistryKey? kryptoSchluessel = basis.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                if (kryptoSchluessel?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                    return guid.Trim();
            }
            catch { /* nächste Registry-Ansicht versuchen */ }
        }

        // An empty string means no GUID was found, and AusfuehrenAsync then skips the upload.
        return "";
    }
}
