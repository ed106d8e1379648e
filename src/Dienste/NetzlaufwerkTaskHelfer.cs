using System.Security.Cryptography;
using System.Text;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;

namespace ZalneTor.Dienste;

/// <summary>
/// Keeps the logon task "ZalneTor Netzlaufwerke", which maps the network drives, and remembers the
/// hash of the last drive configuration that was mapped without errors.
/// </summary>
public sealed class NetzlaufwerkTaskHelfer
{
    private const string TaskName = "ZalneTor Netzlaufwerke";
    private const string EinmalTaskName = "ZalneTor Netzlaufwerke Einmalig";

    private readonly Config _cfg;
    private readonly IProtokollierer _log;

    public NetzlaufwerkTaskHelfer(Config cfg, IProtokollierer log)
    {
        _cfg = cfg;
        _log = log;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text as hex.
    /// </summary>
    public static string BerechneHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Stored beside the configuration cache of NetzlaufwerkMapper, so user and SYSTEM runs of the
    /// same exe share it.
    /// </summary>
    public static void SpeichereErfolgsHash(string hash) => File.WriteAllText(ErfolgsHashPfad(), hash, Encoding.UTF8);

    private static string ErfolgsHashPfad()
    {
        string baseDir = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
        return Path.Combine(baseDir, "updatejson", "netzlaufwerkeConfig.sha256");
    }

    /// <summary>
    /// installieren=true creates the logon task only when it is missing, false creates it anew.
    /// loeschenNachEinmalLauf=true also compares the server's current drive configuration with the
    /// stored success hash and, when they differ, maps the drives once now through a task that
    /// deletes itself after its run.
    /// </summary>
    public async Task AusführenAsync(bool installieren, bool loeschenNachEinmalLauf)
    {
        string befehl = $"\"{SelbstUpdateHelfer.SelbstPfad()}\" --modus=nur-laufwerke --silent";
        if (installieren && await OnlineCheckTaskHelfer.SchtasksAsync(_log, "/Query", "/TN", TaskName) == 0)
            _log.Log($"[TASK] Aufgabe '{TaskName}' vorhanden - unveraendert.");
        else if (await OnlineCheckTaskHelfer.SchtasksAsync(_log, "/Create", "/TN", TaskName, "/TR", befehl, "/SC", "ONLOGON", "/F") == 0)
            _log.Log($"[TASK] Aufgabe '{TaskName}' angelegt.");
        else
            _log.Log($"[TASK][WARN] Aufgabe '{TaskName}' konnte nicht angelegt werden.");

        if (!loeschenNachEinmalLauf) return;

        using var http = HttpHelfer.ErzeugeHttpClientMitAuth(_cfg);
        using var anfrage = HttpHelfer.ErzeugeNetzlaufwerkRequest(_cfg);
        using var antwort = await http.SendAsync(anfrage);
        antwort.EnsureSuccessStatusCode();
        string onlineHash = BerechneHash(await antwort.Content.ReadAsStringAsync());
        string pfad = ErfolgsHashPfad();
        if (File.Exists(pfad) && string.Equals(File.ReadAllText(pfad, Encoding.UTF8).Trim(), onlineHash, StringComparison.OrdinalIgnoreCase))
        {
            _log.Log("[TASK] Netzlaufwerk-Konfiguration unveraendert - keine Einmal-Aufgabe.");
            return;
        }

        _log.Log("[TASK] Netzlaufwerk-Konfiguration geaendert - Einmal-Aufgabe wird angelegt und gestartet.");
        if (await OnlineCheckTaskHelfer.SchtasksAsync(_log, "/Create", "/TN", EinmalTaskName, "/TR", befehl,
                "/SC", "ONCE", "/ST", "00:00", "/Z", "/F") != 0 ||
            await OnlineCheckTaskHelfer.SchtasksAsync(_log, "/Run", "/TN", EinmalTaskName) != 0)
            _log.Log($"[TASK][WARN] Aufgabe '{EinmalTaskName}' konnte nicht ausgefuehrt werden.");
    }
}
