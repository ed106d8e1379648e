/*
 * Loads a server-approved catalog of installers for this PC, validates every entry that has an
 * installation type, and installs a chosen entry. Both public methods start by requiring a
 * complete registration, so nothing is fetched on an unregistered PC. Installation downloads
 * either from the update server with authentication or from an external HTTPS host. For external
 * hosts each redirect hop is checked by hand. The file is streamed to a random temporary name
 * under Program Files while size and SHA256 are checked, then either copied to a fixed target or
 * run directly or through msiexec. The temporary file is deleted in every case.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;

namespace ZalneTor.ProgrammInstallation;

/// <summary>
/// Downloads program installers from the DRANEBEX update server, verifies their SHA256 checksum and installs them.
/// </summary>
public sealed class ProgrammInstallationsDienst
{
    /// <summary>
    /// Case-insensitive matching lets JSON property names bind regardless of their casing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptionen = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Cap for the catalog response: 1 MiB.
    /// </summary>
    private const int MaxKatalogBytes = 1024 * 1024;
    /// <summary>
    /// Cap for one installer file: 1 GiB, checked against Content-Length and again against the
    /// bytes actually read.
    /// </summary>
    private const long MaxDateiBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// The redirect loop runs for step 0 through 8, so at most 9 requests are made: the start
    /// address plus 8 redirects.
    /// </summary>
    private const int MaxWeiterleitungen = 8;

    private readonly Config _cfg;
    private readonly IProtokollierer _log;

    public ProgrammInstallationsDienst(Config cfg, IProtokollierer log)
    {
        _cfg = cfg;
        _log = log;
    }

    /// <summary>
    /// Returns the API token only if it is 64 hex characters, the machine GUID is non-blank and the
    /// customer ID parses to a positive int. Otherwise it throws. A null token or customer ID
    /// becomes "" and so fails the check.
    /// </summary>
    private string RegistrierungsToken()
    {
        string token = RegistrierungsHelfer.LeseApiToken(_cfg) ?? "";
        string machineGuid = RegistrierungsHelfer.LeseMachineGuidFuerProgrammInstallation(_cfg);
        string kunde = RegistrierungsHelfer.LeseKundenId(_cfg) ?? "";
        if (token.Length != 64 || !token.All(Uri.IsHexDigit)
            || string.IsNullOrWhiteSpace(machineGuid) || !int.TryParse(kunde, out int kundenId) || kundenId <= 0)
        {
            throw new InvalidOperationException("Dieser PC ist noch nicht vollstaendig mit dem DRANEBEX-Updateserver registriert. Zuerst die regulaere NORREFEN-Installation abschliessen.");
        }
        return token;
    }

    private Uri Adresse(string pfad)
    {
        var basis = new Uri(_cfg.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        if (basis.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("HTTPS ist erforderlich.");
        var uri = new Uri(basis, pfad.TrimStart('/'));
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != basis.Host || uri.Port != basis.Port
            || !uri.AbsolutePath.StartsWith(basis.AbsolutePath, StringComparison.Ordinal))
            throw new InvalidOperationException("Unzulaessige Download-Adresse.");
        return uri;
    }

    /// <summary>
    /// Builds an authenticated GET through HttpHelfer, rereading the machine GUID and customer ID
    /// from the config on each call.
    /// </summary>
    private HttpRequestMessage Anfrage(Uri uri, string token)
        => HttpHelfer.ApiRequest(HttpMethod.Get, uri.AbsoluteUri, token,
            RegistrierungsHelfer.LeseMachineGuidFuerProgrammInstallation(_cfg),
            RegistrierungsHelfer.LeseKundenId(_cfg));

    /// <summary>
    /// RequestMessage.RequestUri holds the final address after any redirects the client followed.
    /// It must be HTTPS on the original host and port, with a path under "/api/downloads/". This is
    /// checked before the status code, so a redirected response is rejected even when it succeeded.
    /// </summary>
    private static void PruefeAntwort(HttpResponseMessage antwort, Uri adresse)
    {
        var endadresse = antwort.RequestMessage?.RequestUri;
        if (endadresse is null || endadresse.Scheme != Uri.UriSchemeHttps || endadresse.Host != adresse.Host
            || endadresse.Port != adresse.Port || !endadresse.AbsolutePath.StartsWith("/api/downloads/", StringComparison.Ordinal))
            throw new InvalidOperationException("Download wurde auf eine unerlaubte Adresse umgeleitet.");
        antwort.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reads a whole response into memory, allowing at most max bytes, and disposes the request it
    /// is given.
    /// </summary>
    private static async Task<byte[]> HoleBegrenzt(HttpClient http, HttpRequestMessage anfrage, int max)
    {
        using var msg = anfrage;
        // Taken before sending, since a followed redirect rewrites msg.RequestUri.
        var adresse = msg.RequestUri!;
        using var antwort = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead);
        PruefeAntwort(antwort, adresse);
        // The declared length allows early rejection, but the running check below also covers a
        // missing or understated header.
        if (antwort.Content.Headers.ContentLength is long groesse && groesse > max)
            throw new InvalidOperationException("Serverantwort ist zu gross.");
        using Stream quelle = await antwort.Content.ReadAsStreamAsync();
        using var puffer = new MemoryStream();
        byte[] block = new byte[64 * 1024];
        int n;
        while ((n = await quelle.ReadAsync(block)) > 0)
        {
            // Example with max 1,048,576: a buffer of 1,000,000 bytes plus a 65,536-byte block
            // gives 1,065,536, which throws before the write.
            if (puffer.Length + n > max) throw new InvalidOperationException("Serverantwort ist zu gross.");
            await puffer.WriteAsync(block.AsMemory(0, n));
        }
        return puffer.ToArray();
    }

    /// <summary>
    /// Fetches the catalog, checks its status, schema version and size, then validates every entry
    /// that has an installation type. Any invalid entry aborts the whole load instead of being
    /// skipped. Entries are returned sorted by sortierung, then by name.
    /// </summary>
    public async Task<List<ProgrammEintrag>> LadeKatalogAsync()
    {
        string token = RegistrierungsToken();
        using var http = HttpHelfer.ErzeugeHttpClientMitAuth(_cfg);
        var adresse = Adresse("api/downloads/?anwendung=ZalneTor");
        byte[] daten = await HoleBegrenzt(http, Anfrage(adresse, token), MaxKatalogBytes);
        var katalog = JsonSerializer.Deserialize<ProgrammKatalog>(daten, JsonOptionen)
            ?? throw new InvalidOperationException("Downloadkatalog ist ungueltig.");
        if (katalog.status != "ok" || katalog.SchemaVersion != 1 || katalog.Programme.Count > 100)
            throw new InvalidOperationException("Katalog nicht freigegeben oder falsche Version.");
        // Maps staff ID to trimmed abbreviation. Entries with ID ≤ 0 or a blank abbreviation are
        // dropped. For duplicate IDs the first entry wins, and a missing list yields an empty map.
        var kuerzelZuID = (katalog.Sachbearbeiter ?? new())
            .Where(x => x.ID > 0 && !string.IsNullOrWhiteSpace(x.Kuerzel))
            .GroupBy(x => x.ID)
            .ToDictionary(x => x.Key, x => x.First().Kuerzel.Trim());

        var liste = new List<ProgrammEintrag>();
        // Case-insensitive, so "Foo" and "foo" count as duplicates; Add returns false on a
        // duplicate and the entry throws.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in katalog.Programme)
        {
            // Such entries are skipped before any validation, so their fields are never checked.
            if (string.IsNullOrWhiteSpace(p.Installationsart)) continue; // clear info entry without installer
            // A Kennung is a letter followed by 1 to 63 letters, digits, "_" or "-", so 2 to 64
            // characters in total.
            bool idOk = System.Text.RegularExpressions.Regex.IsMatch(p.Kennung, "^[A-Za-z][A-Za-z0-9_-]{1,63}$") && ids.Add(p.Kennung);
            // The Dateiname pattern requires an alphanumeric start and a .exe or .msi ending for
            // every type, including "datei".
            if (!idOk || p.Name.Length < 1 || p.Name.Length > 150 || p.Beschreibung.Length > 500
                || p.Kategorie.Length > 80 || p.Unterkategorie.Length > 80 || p.Sortierung < 0 || p.Sortierung > 99999
                || !System.Text.RegularExpressions.Regex.IsMatch(p.Dateiname, @"^[A-Za-z0-9][A-Za-z0-9_.-]{0,180}\.(exe|msi)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || !System.Text.RegularExpressions.Regex.IsMatch(p.Sha256, "^[A-Fa-f0-9]{64}$")
                || p.Installationsart is not ("exe" or "msi" or "datei") || p.Installationsparameter.Length > 300 || p.Zielverzeichnis.Length > 260)
                throw new InvalidOperationException("Unsicherer Katalogeintrag: " + p.Kennung);
            // && binds tighter than ||, so each type is paired only with its own extension.
            if (p.Installationsart == "exe" && !p.Dateiname.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || p.Installationsart == "msi" && !p.Dateiname.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Dateityp nicht passend: " + p.Kennung);
            // The file-copy type is allowed for exactly one Kennung, with a fixed file name and a
            // fixed target path.
            if (p.Installationsart == "datei" && (p.Kennung != "DRANEBEX_RDP_HELPER"
                || p.Dateiname != "DRANEBEX_RDP_Richtlinie.exe"
                || p.Zielverzeichnis != @"C:\Program Files\DRANEBEX-SOFTWARE\RDP\DRANEBEX_RDP_Richtlinie.exe"))
                throw new InvalidOperationException("Unzulaessige Dateikopie.");
            // The URL must be the exact internal form for this Kennung or pass the external HTTPS
            // rules.
            if (!IstInternerDownload(p.DownloadUrl, p.Kennung) && !IstExterneHttpsAdresse(p.DownloadUrl))
                throw new InvalidOperationException("Ungueltige Downloadadresse: " + p.Kennung);
            liste.Add(new ProgrammEintrag
            {
                id = p.Kennung,
                name = p.Name,
                version = p.Version,
                beschreibung = p.Beschreibung,
                kategorie = p.Kategorie,
                unterkategorie = p.Unterkategorie,
                sortierung = p.Sortierung,
                datei = p.Dateiname,
                sha256 = p.Sha256,
                typ = p.Installationsart,
                argumente = p.Installationsparameter,
                ziel = p.Zielverzeichnis,
                downloadUrl = p.DownloadUrl,
                administratorErforderlich = p.AdministratorErforderlich,
                erstelltVonSachbearbeiterID = p.ErstelltVonSachbearbeiterID is > 0 ? p.ErstelltVonSachbearbeiterID : null,
                erstelltVonSachbearbeiterKuerzel = ErmittleKuerzel(p, kuerzelZuID)
            });
        }

        _log.Log($"[PROGRAMME] Vom Server freigegebener Installationskatalog geladen: {liste.Count} Eintraege.");
        return liste.OrderBy(e => e.sortierung).ThenBy(e => e.name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Precedence: abbreviation from the catalog staff list, then the entry's own trimmed
    /// abbreviation, then "ID n". Returns "" when there is no positive ID. Example: ID 7 missing
    /// from the map with a blank own abbreviation gives "ID 7".
    /// </summary>
    private static string ErmittleKuerzel(ProgrammAntwort programm,
        Dictionary<int, string> kuerzelZuID)
    {
        if (programm.ErstelltVonSachbearbeiterID is not > 0) return "";
        if (kuerzelZuID.TryGetValue(programm.ErstelltVonSachbearbeiterID.Value, out var kuerzel))
            return kuerzel;
        if (!string.IsNullOrWhiteSpace(programm.ErstelltVonSachbearbeiterKuerzel))
            return programm.ErstelltVonSachbearbeiterKuerzel.Trim();
        return "ID " + programm.ErstelltVonSachbearbeiterID.Value;
    }

    /// <summary>
    /// Exact string comparison. Example: Kennung "Foo_1" matches only
    /// "/api/downloads/?anwendung=ZalneTor&amp;datei=Foo_1".
    /// </summary>
    private static bool IstInternerDownload(string url, string id)
        => url == "/api/downloads/?anwendung=ZalneTor&datei=" + Uri.EscapeDataString(id);

    /// <summary>
    /// Used for catalog entries, at install time and on every redirect hop. The address must use
    /// HTTPS on port 443 (explicit or default), with no user info or fragment. The host must be a
    /// DNS name that is not loopback, so IP literals fail. The string must be at most 2048
    /// characters with no control characters.
    /// </summary>
    private static bool IstExterneHttpsAdresse(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps
            && uri.Port == 443
            && uri.UserInfo.Length == 0
            && uri.Fragment.Length == 0
            && !uri.IsLoopback
            && uri.HostNameType == UriHostNameType.Dns
            && !string.IsNullOrWhiteSpace(uri.Host)
            && url.Length <= 2048
            && !url.Any(char.IsControl);
    }

    /// <summary>
    /// No registration headers are added, so the token and machine data are not sent to external
    /// hosts.
    /// </summary>
    private HttpRequestMessage ExterneAnfrage(Uri uri)
        => new(HttpMethod.Get, uri);

    /// <summary>
    /// The caller owns and disposes the returned response. Here it is disposed only when the
    /// address or status check fails.
    /// </summary>
    private async Task<HttpResponseMessage> LadeInterneDateiAsync(HttpClient http, Uri url, string token)
    {
        using var anfrage = Anfrage(url, token);
        var antwort = await http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead);
        try
        {
            PruefeAntwort(antwort, url);
            return antwort;
        }
        catch
        {
            antwort.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The client used here has automatic redirects turned off, so each hop is read and checked
    /// again before it is followed. A relative Location is resolved against the current address.
    /// Any other non-success status throws.
    /// </summary>
    private async Task<HttpResponseMessage> LadeExterneDateiAsync(HttpClient http, Uri start)
    {
        var ziel = start;
        for (int schritt = 0; schritt <= MaxWeiterleitungen; schritt++)
        {
            if (!IstExterneHttpsAdresse(ziel.AbsoluteUri))
                throw new InvalidOperationException("Unsichere HTTPS-Weiterleitung blockiert.");
            HttpResponseMessage antwort;
            using (var anfrage = ExterneAnfrage(ziel))
                antwort = await http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead);
            int status = (int)antwort.StatusCode;
            // Parses as (301 to 303) or 307 or 308.
            if (status is >= 301 and <= 303 or 307 or 308)
            {
                var weiter = antwort.Headers.Location;
                antwort.Dispose();
                if (weiter is null) throw new InvalidOperationException("HTTP-Weiterleitung ohne Ziel.");
                ziel = weiter.IsAbsoluteUri ? weiter : new Uri(ziel, weiter);
                continue;
            }
            try
            {
                antwort.EnsureSuccessStatusCode();
                return antwort;
            }
            catch
            {
                antwort.Dispose();
                throw;
            }
        }
        throw new InvalidOperationException("Zu viele Download-Weiterleitungen.");
    }

    /// <summary>
    /// Returns the installer exit code (0, 3010 or 1641) or 0 for the file copy. Any other outcome
    /// throws.
    /// </summary>
    public async Task<int> InstalliereAsync(ProgrammEintrag programm, IProgress<string> fortschritt)
    {
        string token = RegistrierungsToken();
        bool intern = IstInternerDownload(programm.downloadUrl, programm.id);
        // The download rule is applied again here instead of relying on the catalog load.
        if (!intern && !IstExterneHttpsAdresse(programm.downloadUrl))
            throw new InvalidOperationException("Downloadadresse nicht erlaubt.");
        // Internal paths go through Adresse, so they resolve under BaseUrl with its host and path
        // checks.
        var url = intern ? Adresse(programm.downloadUrl) : new Uri(programm.downloadUrl, UriKind.Absolute);
        string basis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "DRANEBEX-SOFTWARE", "ZalneTor", "ProgrammDownloads");
        Directory.CreateDirectory(basis);
        // A random name keeps the catalog's extension, which matters for the exe path started
        // directly. CreateNew below fails if the file already exists.
        string datei = Path.Combine(basis, Guid.NewGuid().ToString("N") + Path.GetExtension(programm.datei));
        try
        {
            fortschritt.Report("Lade " + programm.name + " ...");
            // The handler is used only by the external client. The internal client comes from
            // HttpHelfer.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = intern
                ? HttpHelfer.ErzeugeHttpClientMitAuth(_cfg)
                : new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
            using var antwort = intern ? await LadeInterneDateiAsync(http, url, token) : await LadeExterneDateiAsync(http, url);
            if (antwort.Content.Headers.ContentLength is long groesse && groesse > MaxDateiBytes)
                throw new InvalidOperationException("Installationsdatei zu gross.");
            using Stream quelle = await antwort.Content.ReadAsStreamAsync();
            // The hash covers exactly the bytes written, and the file is closed at the end of this
            // block before it is copied or run.
            using (var ziel = new FileStream(datei, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] block = new byte[64 * 1024];
                long gesamt = 0;
                int n;
                while ((n = await quelle.ReadAsync(block)) > 0)
                {
                    gesamt += n;
                    // The running total catches bodies longer than their declared length or those
                    // with no length header.
                    if (gesamt > MaxDateiBytes) throw new InvalidOperationException("Installationsdatei zu gross.");
                    hash.AppendData(block, 0, n);
                    await ziel.WriteAsync(block.AsMemory(0, n));
                }
                // ToHexString yields uppercase hex, so the comparison ignores case to match
                // catalog values in either case.
                var pruefsumme = Convert.ToHexString(hash.GetHashAndReset());
                if (!string.Equals(pruefsumme, programm.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("SHA256-Pruefsumme stimmt nicht. Installation verweigert.");
            }

            fortschritt.Report("Pruefsumme OK: " + programm.name);
            _log.Log("[PROGRAMME] SHA256 OK: " + programm.id);
            if (programm.typ == "datei")
            {
                // A datei entry is copied to its fixed target, replacing any existing file, and is
                // never executed.
                Directory.CreateDirectory(Path.GetDirectoryName(programm.ziel)!);
                File.Copy(datei, programm.ziel!, overwrite: true);
                _log.Log("[PROGRAMME] DRANEBEX-Hilfsprogramm installiert: " + programm.id);
                return 0;
            }

            var psi = programm.typ == "msi"
                ? new ProcessStartInfo("msiexec.exe") { UseShellExecute = false }
                : new ProcessStartInfo(datei) { UseShellExecute = false };
            if (programm.typ == "msi") { psi.ArgumentList.Add("/i"); psi.ArgumentList.Add(datei); }
            foreach (string argument in TeileArgumente(programm.argumente)) psi.ArgumentList.Add(argument);
            psi.WorkingDirectory = basis;
            using var prozess = Process.Start(psi) ?? throw new InvalidOperationException("Installer konnte nicht gestartet werden.");
            await prozess.WaitForExitAsync();
            int exit = prozess.ExitCode;
            _log.Log($"[PROGRAMME] {programm.id}: ExitCode={exit}");
            // 3010 and 1641 are Windows Installer success codes that mean a restart is required or
            // was started.
            if (exit is not (0 or 3010 or 1641))
                throw new InvalidOperationException($"{programm.name}: Installer meldet Fehlercode {exit}");
            fortschritt.Report(programm.name + (exit is 3010 or 1641 ? ": Neustart erforderlich" : ": installiert"));
            return exit;
        }
        finally
        {
            // Delete errors are swallowed so cleanup cannot replace the result or the original
            // exception.
            try { if (File.Exists(datei)) File.Delete(datei); } catch { }
        }
    }

    /// <summary>
    /// Splits on single spaces and drops the empty pieces. Example: "/quiet  /norestart" gives
    /// "/quiet" and "/norestart". Quotes and line breaks are rejected outright.
    /// </summary>
    private static IEnumerable<string> TeileArgumente(string roh)
    {
        if (string.IsNullOrWhiteSpace(roh)) return [];
        if (roh.Contains('"') || roh.Contains('\r') || roh.Contains('\n'))
            throw new InvalidOperationException("Installationsargumente muessen einfache, leerzeichengetrennte Schalter sein.");
        return roh.Split(' ').Select(x => x.Trim()).Where(x => x.Length > 0);
    }
}
