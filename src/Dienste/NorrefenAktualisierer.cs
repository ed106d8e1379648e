using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;

namespace ZalneTor.Dienste;

/// <summary>
/// Installs a NORREFEN release from the DRANEBEX update server into the NORREFEN folder, and
/// replaces ZalneTor itself when the server offers a newer version.
/// </summary>
public sealed class NorrefenAktualisierer : IAktualisierer
{
    private readonly Config _cfg;
    private readonly IProtokollierer _log;

    public NorrefenAktualisierer(Config cfg, IProtokollierer log)
    {
        _cfg = cfg;
        _log = log;
    }

    public Task<int> AusführenAsync(bool leise, string logDateiPfad) => AusführenAsync(leise, logDateiPfad, false);

    /// <summary>
    /// The target is ForceRelease, else the release chosen in the dialog when releaseAuswahl is
    /// set, else the newest. Returns 0 when it is installed or already was, 1 on cancel or error.
    /// </summary>
    public async Task<int> AusführenAsync(bool leise, string logDateiPfad, bool releaseAuswahl)
    {
        try
        {
            using var http = HttpHelfer.ErzeugeHttpClientMitAuth(_cfg);
            string token = await HttpHelfer.StelleApiTokenSicherAsync(http, _cfg, _log.Log);
            if (string.IsNullOrWhiteSpace(token))
            {
                _log.Log("[RELEASES][FEHLER] Kein ApiToken vorhanden - kein NORREFEN-Update.");
                return 1;
            }

            string[] releases = JsonSerializer.Deserialize<string[]>(await HoleTextAsync(http, token, "/api/releases/")) ?? [];
            _log.Log($"[RELEASES] {releases.Length} Releases verfuegbar.");
            string? ziel = !string.IsNullOrWhiteSpace(_cfg.ForceRelease) ? _cfg.ForceRelease.Trim()
                : releaseAuswahl ? (releases.Length > 0 ? UiDienst.ZeigeReleaseAuswahl(releases) : UiDienst.ZeigeManuelleVersionseingabe())
                : releases.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(ziel))
            {
                _log.Log("[RELEASES][ABBRUCH] Kein Release ausgewaehlt.");
                return 1;
            }

            if (string.Equals(RegistrierungsHelfer.LeseReleaseId(_cfg), ziel, StringComparison.OrdinalIgnoreCase))
            {
                _log.Log($"[RELEASES] Release {ziel} ist bereits installiert.");
                return 0;
            }

            string pfad = "/api/releases/" + Uri.EscapeDataString(ziel) + "/";
            using var info = JsonDocument.Parse(await HoleTextAsync(http, token, pfad));
            string paket = await LadeGeprueftAsync(http, token, pfad + "paket", info.RootElement.GetProperty("sha256").GetString());
            if (paket == null) return 1;
            try
            {
                EntpackeRelease(paket);
            }
            finally
            {
                File.Delete(paket);
            }

            RegistrierungsHelfer.SchreibeReleaseId(_cfg, ziel);
            _log.Log($"[RELEASES] Release {ziel} installiert.");
            return 0;
        }
        catch (Exception ex)
        {
            _log.Log($"[RELEASES][FEHLER] {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Returns 0 when the server's ZalneTor is not newer than this one. Otherwise it downloads and
    /// checks the new exe and hands it to the self-replace helper; this process then ends.
    /// </summary>
    public async Task<int> AusführenNurUpdaterAsync(bool leise, string logDateiPfad)
    {
        try
        {
            using var http = HttpHelfer.ErzeugeHttpClientMitAuth(_cfg);
            string token = await HttpHelfer.StelleApiTokenSicherAsync(http, _cfg, _log.Log);
            if (string.IsNullOrWhiteSpace(token))
            {
                _log.Log("[SELFUPDATE][FEHLER] Kein ApiToken vorhanden - keine Selbstaktualisierung.");
                return 1;
            }

            using var info = JsonDocument.Parse(await HoleTextAsync(http, token, "/api/updater/"));
            var serverVersion = Version.Parse(info.RootElement.GetProperty("version").GetString()!);
            var eigeneVersion = typeof(NorrefenAktualisierer).Assembly.GetName().Version;
            if (serverVersion <= eigeneVersion)
            {
                _log.Log($"[SELFUPDATE] ZalneTor {eigeneVersion} ist aktuell (Server: {serverVersion}).");
                return 0;
            }

            _log.Log($"[SELFUPDATE] Neue ZalneTor-Version {serverVersion} (installiert: {eigeneVersion}).");
            string neueExe = await LadeGeprueftAsync(http, token, "/api/updater/datei", info.RootElement.GetProperty("sha256").GetString());
            if (neueExe == null) return 1;
            SelbstUpdateHelfer.StarteSelbstUpdate(neueExe, SelbstUpdateHelfer.SelbstPfad(), _log.Log, logDateiPfad);
            return 0;
        }
        catch (Exception ex)
        {
            _log.Log($"[SELFUPDATE][FEHLER] {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }

    private HttpRequestMessage Anfrage(string token, string pfad) =>
        HttpHelfer.ApiRequest(HttpMethod.Get, HttpHelfer.BasisAdresse(_cfg) + pfad, token,
            RegistrierungsHelfer.LeseMachineGuidFuerProgrammInstallation(_cfg), RegistrierungsHelfer.LeseKundenId(_cfg));

    private async Task<string> HoleTextAsync(HttpClient http, string token, string pfad)
    {
        using var anfrage = Anfrage(token, pfad);
        using var antwort = await http.SendAsync(anfrage);
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Downloads to a temp file and returns its path, or null (file deleted) when its SHA-256
    /// differs from the expected value.
    /// </summary>
    private async Task<string?> LadeGeprueftAsync(HttpClient http, string token, string pfad, string? sha256)
    {
        string datei = Path.Combine(Path.GetTempPath(), "zalnetor-" + Guid.NewGuid().ToString("N") + ".tmp");
        using (var anfrage = Anfrage(token, pfad))
        using (var antwort = await http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead))
        {
            antwort.EnsureSuccessStatusCode();
            using var ziel = File.Create(datei);
            await antwort.Content.CopyToAsync(ziel);
        }

        string pruefsumme;
        using (var lesen = File.OpenRead(datei))
            pruefsumme = Convert.ToHexString(SHA256.HashData(lesen));
        if (string.Equals(pruefsumme, sha256, StringComparison.OrdinalIgnoreCase)) return datei;

        File.Delete(datei);
        _log.Log($"[DOWNLOAD][FEHLER] SHA256-Pruefsumme von {pfad} stimmt nicht - verworfen.");
        return null;
    }

    /// <summary>
    /// Unpacks the package into the NORREFEN folder. A restricted PC gets only its released
    /// top-level folders. In every unpacked folder the files that the release no longer has are
    /// deleted, unless their share of that folder's files is above CleanupAbortThreshold and
    /// CleanupForce is off.
    /// </summary>
    private void EntpackeRelease(string paket)
    {
        string[]? erlaubt = RegistrierungsHelfer.LesePcProfil(_cfg) == "Eingeschraenkt"
            ? RegistrierungsHelfer.LeseErlaubteOrdner(_cfg)
            : null;
        string basis = Path.GetFullPath(_cfg.NorrefenOrdner);
        using var zip = ZipFile.OpenRead(paket);
        var ordnerDateien = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var eintrag in zip.Entries)
        {
            string name = eintrag.FullName.Replace('\\', '/');
            int trenner = name.IndexOf('/');
            string? ordner = trenner > 0 ? name.Substring(0, trenner) : null;
            if (erlaubt != null && (ordner == null || !erlaubt.Contains(ordner, StringComparer.OrdinalIgnoreCase))) continue;
            if (ordner != null)
            {
                if (!ordnerDateien.TryGetValue(ordner, out var dateien))
                    ordnerDateien[ordner] = dateien = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                dateien.Add(name.Substring(trenner + 1));
            }
            if (name.EndsWith("/")) continue;
            string ziel = Path.Combine(basis, name);
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            eintrag.ExtractToFile(ziel, true);
        }
        _log.Log($"[RELEASES] Entpackt nach {basis}: {string.Join(", ", ordnerDateien.Keys)}");

        foreach (var paar in ordnerDateien)
        {
            string ordnerPfad = Path.Combine(basis, paar.Key);
            string[] vorhanden = Directory.GetFiles(ordnerPfad, "*", SearchOption.AllDirectories);
            var veraltet = vorhanden
                .Where(d => !paar.Value.Contains(d.Substring(ordnerPfad.Length).TrimStart('\\', '/').Replace('\\', '/')))
                .ToList();
            if (veraltet.Count == 0) continue;
            double anteil = (double)veraltet.Count / vorhanden.Length;
            if (anteil > _cfg.CleanupAbortThreshold && !_cfg.CleanupForce)
            {
                _log.Log($"[CLEANUP][WARN] {paar.Key}: {veraltet.Count} von {vorhanden.Length} Dateien veraltet (Anteil {anteil:0.00} > {_cfg.CleanupAbortThreshold:0.00}) - Bereinigung uebersprungen.");
                continue;
            }
            foreach (string datei in veraltet) File.Delete(datei);
            _log.Log($"[CLEANUP] {paar.Key}: {veraltet.Count} veraltete Dateien entfernt.");
        }
    }
}
