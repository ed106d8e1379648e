/*
 * Runs the program in its two upload modes against a test server, then checks what reached the
 * server and what was left locally. Each test gets its own Pc on the shared ServerUmgebung and
 * disposes it afterwards. Input is staged as files under the PC's Lauf folder or as registry
 * values, Starte runs the program, and the upload is read back through the server's Pfad.
 */
using Xunit;

namespace ZalneTor.Tests;

/// <summary>
/// Telemetry and AppStatus uploads to the server.
/// </summary>
[Collection("ZalneTor")]
public sealed class UploadTests : IDisposable
{
    private readonly ServerUmgebung _server;
    private readonly Pc _pc;

    public UploadTests(ServerUmgebung server)
    {
        _server = server;
        _pc = new Pc(server);
    }

    public void Dispose() => _pc.Dispose();

    [Fact]
    public void NurUploadSendetDieAngereicherteSysteminfoCsv()
    {
        _pc.Registriere(12);
        string bereit = Path.Combine(_pc.Lauf, "ServiceExports", "Bereitstellen");
        Directory.CreateDirectory(bereit);
        // The staged CSV has an empty FirmenIDCSR and no MachineGuid column. The assertions below
        // expect the upload to carry the 12 given to Registriere and to add the machine's GUID.
        File.WriteAllText(Path.Combine(bereit, "Kunde_SystemInfo.csv"), "\"Benutzername\";\"FirmenIDCSR\"\r\n\"anna\";\"\"\r\n");

        Assert.Equal(0, _pc.Starte("--modus=nur-upload", "--silent", "--elevated"));

        string csv = File.ReadAllText(_server.Pfad("uploads", _pc.MachineGuid + ".csv"));
        var zeilen = csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        // Header names may start with a byte order mark and are quoted, so both are trimmed before
        // columns are found by name. The values keep their quotes, so they are compared quoted.
        var kopf = zeilen[0].Split(';').Select(k => k.Trim('\uFEFF', '"')).ToList();
        var werte = zeilen[1].Split(';');
        Assert.Equal("\"anna\"", werte[kopf.IndexOf("Benutzername")]);
        Assert.Equal("\"12\"", werte[kopf.IndexOf("FirmenIDCSR")]);
        Assert.Equal($"\"{_pc.MachineGuid}\"", werte[kopf.IndexOf("MachineGuid")]);
        Assert.Empty(Directory.GetFiles(Path.Combine(_pc.Lauf, "ServiceExports", "ZuSenden"), "*.csv"));
    }

    [Fact]
    public void NurUploadOhneTokenBehaeltDieDatei()
    {
        // Without a Registriere call no token is obtained, so the prepared CSV must stay queued in
        // ZuSenden.
        Assert.Equal(0, _pc.Starte("--modus=nur-upload", "--silent", "--elevated"));
        Assert.Contains("[UPLOAD][WARN] Kein ApiToken erhalten", _pc.Log);
        Assert.Single(Directory.GetFiles(Path.Combine(_pc.Lauf, "ServiceExports", "ZuSenden"), "*.csv"));
    }

    [Fact]
    public void AppStatusUploadSendetDieRegistryWerte()
    {
        _pc.Registriere(12);
        _pc.SetzeWert(@"Software\DRANEBEX-SOFTWARE\AppStatus\PfiffiX", "Version", "6.9.1");
        _pc.SetzeWert(@"Software\DRANEBEX-SOFTWARE\AppStatus\Kasse", "Fehler", 3);

        Assert.Equal(0, _pc.Starte("--modus=appstatus-upload", "--silent"));

        string csv = File.ReadAllText(_server.Pfad("uploads", _pc.MachineGuid + "_AppStatus.csv"));
        // The comparison ignores case, so the app key names match whatever case the upload writes
        // them in.
        Assert.Contains("\"kasse\";\"Fehler\";\"DWord\";\"3\"", csv, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("\"pfiffix\";\"Version\";\"String\";\"6.9.1\"", csv, StringComparison.OrdinalIgnoreCase);
        Assert.Empty(Directory.GetFiles(Path.Combine(_pc.Lauf, "ServiceExports", "AppStatus")));
    }
}
