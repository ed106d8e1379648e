/*
 * Calls ProgrammInstallationsDienst directly inside the test process instead of through start.sh.
 * The constructor therefore points the process working directory, PATH and HOME at the PC, and
 * Dispose restores them. Test parallelization is turned off for the whole assembly, which keeps
 * these process-wide changes from reaching other tests. The service reads its settings from an
 * HKCU key with a new GUID for each instance; Registriere fills it and Dispose deletes it. Eintrag
 * writes one download file to the server folder and returns its catalogue entry with a computed or
 * supplied SHA-256.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;
using ZalneTor.ProgrammInstallation;

namespace ZalneTor.Tests;

/// <summary>
/// The program catalogue through ProgrammInstallationsDienst, as ProgrammInstallationsFormular
/// calls it, in this process with its working directory as drive C: and the stand-ins on PATH.
/// </summary>
[Collection("ZalneTor")]
public sealed class ProgrammInstallationTests : IDisposable
{
    private readonly ServerUmgebung _server;
    private readonly Pc _pc;
    private readonly Config _cfg;
    /// <summary>
    /// A random subkey for each instance, so runs never share registry values.
    /// </summary>
    private readonly string _regPfad = @"Software\ZalneTorTest\" + Guid.NewGuid().ToString("N");
    private readonly string _vorherOrdner = Directory.GetCurrentDirectory();
    private readonly string? _vorherPath = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _vorherHome = Environment.GetEnvironmentVariable("HOME");
    private readonly List<string> _log = new();

    public ProgrammInstallationTests(ServerUmgebung server)
    {
        _server = server;
        _pc = new Pc(server);
        // RegPath has the HKCU\ prefix plus the same subkey that Registriere writes through
        // Registry.CurrentUser.
        _cfg = new Config { BaseUrl = "https://localhost:" + ServerUmgebung.Port, RegPath = @"HKCU\" + _regPfad };
        // Relative paths such as Path.Combine("C:", ...) below now resolve under the PC's Lauf
        // folder.
        Directory.SetCurrentDirectory(_pc.Lauf);
        // The stubs' bin folder comes first, so their tools, such as msiexec, are found before any
        // system ones; ':' is the Unix PATH separator.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(server.Repo, "stubs", "bin") + ":" + _vorherPath);
        Environment.SetEnvironmentVariable("HOME", _pc.Home);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_vorherOrdner);
        Environment.SetEnvironmentVariable("PATH", _vorherPath);
        Environment.SetEnvironmentVariable("HOME", _vorherHome);
        // false means no exception when the key was never created, as in the unregistered test.
        Registry.CurrentUser.DeleteSubKeyTree(_regPfad, false);
        // Removes the redirect file written by the catalogue test; File.Delete does nothing if the
        // file is missing.
        File.Delete(_server.Pfad("downloads", "spiegel.txt"));
        _pc.Dispose();
    }

    private void Registriere()
    {
        // Registers the PC on the server, then copies its token, MachineGuid and customer ID (as a
        // DWORD) into the key the service reads.
        _pc.Registriere(12);
        using var schluessel = Registry.CurrentUser.CreateSubKey(_regPfad);
        schluessel.SetValue("ApiToken", _pc.Token);
        schluessel.SetValue("MachineGuid", _pc.MachineGuid);
        schluessel.SetValue("FirmenIDCSR", 12, RegistryValueKind.DWord);
    }

    private string Eintrag(string kennung, string art, string datei, byte[] inhalt, string sha256 = null, string ziel = "")
    {
        Directory.CreateDirectory(_server.Pfad("downloads", "dateien"));
        File.WriteAllBytes(_server.Pfad("downloads", "dateien", kennung), inhalt);
        // Hashed from the bytes unless a checksum is passed in, as for KAPUTT, which gets 64 'a'
        // characters.
        sha256 ??= BitConverter.ToString(SHA256.Create().ComputeHash(inhalt)).Replace("-", "");
        return $"{{\"Kennung\":\"{kennung}\",\"Name\":\"{kennung} Name\",\"Version\":\"1.0\",\"Kategorie\":\"Werkzeuge\",\"Beschreibung\":\"Test\","
            + $"\"Dateiname\":\"{datei}\",\"DownloadUrl\":\"/api/downloads/?anwendung=ZalneTor&datei={kennung}\",\"Sha256\":\"{sha256}\","
            + $"\"Installationsart\":\"{art}\",\"Installationsparameter\":\"/qn\",\"Zielverzeichnis\":\"{ziel.Replace("\\", "\\\\")}\"}}";
    }

    [Fact]
    public async Task KatalogWirdGeladenUndInstalliert()
    {
        // Run as a program before any registration or catalogue exists, this mode ends with 2, the
        // same code online-check reports for it.
        Assert.Equal(2, _pc.Starte("--modus=programm-installation", "--silent", "--elevated"));
        Registriere();
        byte[] msi = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 1, 2, 3 };
        // A 'datei' entry with a full target path, an 'exe' entry whose checksum does not match
        // its bytes, and an 'msi' entry.
        _server.Schreibe("{\"SchemaVersion\":1,\"status\":\"ok\",\"Programme\":["
            + Eintrag("DRANEBEX_RDP_HELPER", "datei", "DRANEBEX_RDP_Richtlinie.exe", new byte[] { 1, 2 }, ziel: @"C:\Program Files\DRANEBEX-SOFTWARE\RDP\DRANEBEX_RDP_Richtlinie.exe") + ","
            + Eintrag("KAPUTT", "exe", "kaputt.exe", new byte[] { 3 }, sha256: new string('a', 64)) + ","
            + Eintrag("WERKZEUG", "msi", "werkzeug.msi", msi) + "]}", "downloads", "katalog.json");
        var dienst = new ProgrammInstallationsDienst(_cfg, new DelegatProtokollierer(_log.Add));
        var fortschritt = new List<string>();

        var katalog = await dienst.LadeKatalogAsync();
        // Entries keep the order of the catalogue, so the indexes below refer to these three.
        Assert.Equal(new[] { "DRANEBEX_RDP_HELPER", "KAPUTT", "WERKZEUG" }, katalog.Select(e => e.id));

        Assert.Equal(0, await dienst.InstalliereAsync(katalog[0], new Progress<string>(fortschritt.Add)));
        // The 'datei' entry is copied byte for byte to its Zielverzeichnis, which lands under Lauf
        // because of the working directory.
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine("C:", "Program Files", "DRANEBEX-SOFTWARE", "RDP", "DRANEBEX_RDP_Richtlinie.exe")));
        // The checksum mismatch surfaces as an exception, not as an exit code.
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.InstalliereAsync(katalog[1], new Progress<string>(fortschritt.Add)));
        Assert.Contains("SHA256-Pruefsumme stimmt nicht", fehler.Message);
        Assert.Equal(0, await dienst.InstalliereAsync(katalog[2], new Progress<string>(fortschritt.Add)));
        // The msiexec stub's log must show /i with an .msi path followed by the entry's /qn
        // parameters.
        Assert.Matches(@"\t/i \S+\.msi /qn", File.ReadAllText(Path.Combine(_pc.Home, ".windows-stubs", "msiexec.log")));
        Assert.Contains("[PROGRAMME] WERKZEUG: ExitCode=0", _log);

        // A catalogue that the server redirects to another host is refused.
        _server.Schreibe("https://spiegel.localhost:" + ServerUmgebung.Port, "downloads", "spiegel.txt");
        var umgeleitet = await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.LadeKatalogAsync());
        Assert.Contains("unerlaubte Adresse", umgeleitet.Message);
    }

    [Fact]
    public async Task NichtRegistrierterPcBekommtDieRegistrierungsmeldung()
    {
        var dienst = new ProgrammInstallationsDienst(_cfg, new DelegatProtokollierer(_log.Add));
        // Without Registriere the key has no token, and LadeKatalogAsync throws instead of
        // requesting the catalogue.
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.LadeKatalogAsync());
        Assert.Contains("noch nicht vollstaendig mit dem DRANEBEX-Updateserver registriert", fehler.Message);
    }
}
