using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;

namespace ZalneTor.Dienste;

/// <summary>
/// Runs the actions that the DRANEBEX update server holds for this PC, each through a silent
/// start of this exe in the requested mode, and reports every result back.
/// </summary>
public sealed class OnlineAktionsPruefer
{
    // Only modes that run without a dialog or further arguments may be requested by the server.
    private static readonly string[] ErlaubteModi =
    {
        "nur-upload", "appstatus-upload", "nur-update", "nur-laufwerke", "netzlaufwerke-task", "nur-updater", "online-check-task"
    };

    private readonly Config _cfg;
    private readonly IProtokollierer _log;

    public OnlineAktionsPruefer(Config cfg, IProtokollierer log)
    {
        _cfg = cfg;
        _log = log;
    }

    /// <summary>
    /// Returns the first non-zero return code of the actions, else 0 (also without a token).
    /// </summary>
    public async Task<int> AusfuehrenAsync()
    {
        using var http = HttpHelfer.ErzeugeHttpClientMitAuth(_cfg);
        string token = await HttpHelfer.StelleApiTokenSicherAsync(http, _cfg, _log.Log);
        if (string.IsNullOrWhiteSpace(token))
        {
            _log.Log("[ONLINE] Kein ApiToken vorhanden - OnlineAktionen uebersprungen.");
            return 0;
        }
        string machineGuid = RegistrierungsHelfer.LeseMachineGuidFuerProgrammInstallation(_cfg);
        string kundenId = RegistrierungsHelfer.LeseKundenId(_cfg);
        string url = HttpHelfer.BasisAdresse(_cfg) + "/api/onlineaktionen/";

        JsonElement[] aktionen;
        using (var anfrage = HttpHelfer.ApiRequest(HttpMethod.Get, url, token, machineGuid, kundenId))
        using (var antwort = await http.SendAsync(anfrage))
        {
            antwort.EnsureSuccessStatusCode();
            aktionen = JsonSerializer.Deserialize<JsonElement[]>(await antwort.Content.ReadAsStringAsync()) ?? [];
        }
        _log.Log($"[ONLINE] {aktionen.Length} OnlineAktionen ausstehend.");

        int ergebnis = 0;
        foreach (var aktion in aktionen)
        {
            int id = aktion.GetProperty("id").GetInt32();
            string modus = aktion.GetProperty("modus").GetString() ?? "";
            int rueckgabe = 2;
            if (ErlaubteModi.Contains(modus, StringComparer.OrdinalIgnoreCase))
            {
                _log.Log($"[ONLINE] Aktion {id}: --modus={modus}");
                var psi = new ProcessStartInfo(SelbstUpdateHelfer.SelbstPfad()) { UseShellExecute = false, CreateNoWindow = true };
                foreach (string argument in new[] { "--modus=" + modus, "--silent", "--elevated" }) psi.ArgumentList.Add(argument);
                using var prozess = Process.Start(psi) ?? throw new InvalidOperationException("ZalneTor konnte nicht gestartet werden.");
                await prozess.WaitForExitAsync();
                rueckgabe = prozess.ExitCode;
            }
            else
                _log.Log($"[ONLINE][SICHERHEIT] Aktion {id}: Modus '{modus}' ist nicht erlaubt.");

            _log.Log($"[ONLINE] Aktion {id} beendet: Rueckgabecode={rueckgabe}.");
            if (ergebnis == 0) ergebnis = rueckgabe;

            using var meldung = HttpHelfer.ApiRequest(HttpMethod.Post, url + id + "/", token, machineGuid, kundenId);
            meldung.Content = new StringContent(JsonSerializer.Serialize(new { rueckgabecode = rueckgabe }), Encoding.UTF8, "application/json");
            using var quittung = await http.SendAsync(meldung);
            if (!quittung.IsSuccessStatusCode)
                _log.Log($"[ONLINE][WARN] Aktion {id}: Rueckmeldung HTTP {(int)quittung.StatusCode}.");
        }
        return ergebnis;
    }
}
