/*
 * Runs the built program through Pc.Starte in nur-update and nur-updater modes against the release
 * and updater files in the shared server folder. It then checks the files under the PC's C:\
 * folder, the release ID in its registry and the log. The constructor registers each PC for
 * customer 12 and puts both releases on the server, so every test starts with nothing installed
 * and both releases offered. Update always passes --silent and --elevated, and its tuples become
 * environment variables for that one run only.
 */
using Xunit;

namespace ZalneTor.Tests;

/// <summary>
/// NORREFEN releases into C:\DRANEBEX\NORREFEN DRANEBEX and the self-update of ZalneTor.
/// </summary>
[Collection("ZalneTor")]
public sealed class AktualisierungTests : IDisposable
{
    private readonly ServerUmgebung _server;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh Pc with its own
    /// folders, registry and MachineGuid.
    /// </summary>
    private readonly Pc _pc;

    public AktualisierungTests(ServerUmgebung server)
    {
        _server = server;
        _pc = new Pc(server);
        _pc.Registriere(12);
        // LegeReleaseAn returns early when the package zip already exists, so later tests reuse
        // the zips the first one wrote to the shared server folder.
        Testdaten.LegeReleasesAn(server);
    }

    public void Dispose() => _pc.Dispose();

    /// <summary>
    /// Lauf is the working directory that stands for drive C:, so this mirrors C:\...\datei; datei
    /// may contain '/', as in "Daten/x.txt".
    /// </summary>
    private string Norrefen(string datei) => Path.Combine(_pc.Lauf, "C:", "DRANEBEX", "NORREFEN DRANEBEX", datei);

    /// <summary>
    /// Sorting makes the array comparisons independent of listing order; Directory.GetFiles throws
    /// if the folder does not exist.
    /// </summary>
    private string[] Dateien(string ordner) =>
        Directory.GetFiles(Norrefen(ordner)).Select(Path.GetFileName).OrderBy(d => d).ToArray();

    private int Update(params (string name, string wert)[] umgebung) =>
        _pc.Starte(umgebung.ToDictionary(u => u.name, u => u.wert), "--modus=nur-update", "--silent", "--elevated");

    [Fact]
    public void NurUpdateInstalliertDieNeuesteUndRaeumtBeimWechselAuf()
    {
        // First run with nothing installed takes Neueste: Programm gets a.txt and c.txt,
        // Daten/x.txt gets x8, and the ID is stored in the registry.
        Assert.Equal(0, Update());
        Assert.Equal(new[] { "a.txt", "c.txt" }, Dateien("Programm"));
        Assert.Equal("x8", File.ReadAllText(Norrefen("Daten/x.txt")));
        Assert.Equal(Testdaten.Neueste, _pc.LeseWert(Pc.RegPfad, "NORREFENReleaseId"));

        // With the same ID already stored, the second run only logs that the release is installed.
        Assert.Equal(0, Update());
        Assert.Contains($"[RELEASES] Release {Testdaten.Neueste} ist bereits installiert.", _pc.Log);

        // Forcing Aeltere switches back: b.txt arrives, a.txt gets a7, and c.txt, which exists
        // only in Neueste, is removed because no cleanup threshold is set.
        Assert.Equal(0, Update(("NORREFEN_FORCE_RELEASE", Testdaten.Aeltere)));
        Assert.Equal(new[] { "a.txt", "b.txt" }, Dateien("Programm"));
        Assert.Equal("a7", File.ReadAllText(Norrefen("Programm/a.txt")));
        Assert.Equal(Testdaten.Aeltere, _pc.LeseWert(Pc.RegPfad, "NORREFENReleaseId"));
    }

    [Fact]
    public void BereinigungUeberDerSchwelleNurMitCleanupForce()
    {
        Assert.Equal(0, Update());

        // With a threshold of 0.2, one stale file out of three (about 0.33) is over the limit, so
        // c.txt is kept and a warning is logged.
        Assert.Equal(0, Update(("NORREFEN_FORCE_RELEASE", Testdaten.Aeltere), ("NORREFEN_CLEANUP_THRESHOLD", "0.2")));
        Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, Dateien("Programm"));
        Assert.Contains("[CLEANUP][WARN] Programm: 1 von 3 Dateien veraltet", _pc.Log);

        // Putting the ID back to Neueste makes the next forced run a change from Neueste to
        // Aeltere again, as in the call before.
        _pc.SetzeWert(Pc.RegPfad, "NORREFENReleaseId", Testdaten.Neueste);
        // CLEANUP_FORCE=1 removes the stale file despite the same 0.2 threshold, leaving only
        // a.txt and b.txt.
        Assert.Equal(0, Update(("NORREFEN_FORCE_RELEASE", Testdaten.Aeltere), ("NORREFEN_CLEANUP_THRESHOLD", "0.2"), ("NORREFEN_CLEANUP_FORCE", "1")));
        Assert.Equal(new[] { "a.txt", "b.txt" }, Dateien("Programm"));
    }

    [Fact]
    public void EingeschraenkterPcBekommtNurDieFreigegebenenOrdner()
    {
        _pc.SetzeWert(Pc.RegPfad, "NORREFENPcProfil", "Eingeschraenkt");
        // The allowed folder is written in lowercase while the release folder is Daten, so this
        // expects a match that ignores case and no Programm folder.
        _pc.SetzeWert(Pc.RegPfad, "NORREFENErlaubteOrdner", "daten");

        Assert.Equal(0, Update());

        Assert.Equal("x8", File.ReadAllText(Norrefen("Daten/x.txt")));
        Assert.False(Directory.Exists(Norrefen("Programm")));
    }

    [Fact]
    public void PaketMitFalscherPruefsummeWirdVerworfen()
    {
        Testdaten.LegeReleaseAn(_server, "NORREFEN-2024.1", ("Programm/a.txt", "alt"));
        // Overwrites the served checksum with 64 '0' characters, which the test expects not to
        // match the zip; exit code 1, no Programm folder and no stored ID follow.
        _server.Schreibe(new string('0', 64), "releases", "NORREFEN-2024.1", "sha256");

        Assert.Equal(1, Update(("NORREFEN_FORCE_RELEASE", "NORREFEN-2024.1")));

        Assert.Contains("[DOWNLOAD][FEHLER] SHA256-Pruefsumme von /api/releases/NORREFEN-2024.1/paket stimmt nicht", _pc.Log);
        Assert.False(Directory.Exists(Norrefen("Programm")));
        Assert.Null(_pc.LeseWert(Pc.RegPfad, "NORREFENReleaseId"));
    }

    [Fact]
    public void NurUpdaterErsetztDieExeNurBeiNeuererVersion()
    {
        byte[] alt = File.ReadAllBytes(_pc.Exe);
        Testdaten.LegeUpdaterAn(_server, "1.0.0", _pc.Exe);
        Assert.Equal(0, _pc.Starte("--modus=nur-updater", "--silent", "--elevated"));
        Assert.Contains("[SELFUPDATE] ZalneTor 1.0.0.0 ist aktuell (Server: 1.0.0).", _pc.Log);

        Testdaten.LegeUpdaterAn(_server, "9.9.9", _pc.Exe);
        // The appended bytes make the served exe differ from the local one, so the byte comparison
        // below proves the 9.9.9 copy was installed.
        File.AppendAllText(_server.Pfad("updater", "ZalneTor.exe"), "neu");
        Assert.Equal(0, _pc.Starte("--modus=nur-updater", "--silent", "--elevated"));

        Assert.Equal(File.ReadAllBytes(_server.Pfad("updater", "ZalneTor.exe")), File.ReadAllBytes(_pc.Exe));
        // The .bak file must hold the exe bytes read before the first run.
        Assert.Equal(alt, File.ReadAllBytes(_pc.Exe + ".bak"));
        Assert.Contains("[SELFUPDATE] OK ersetzt.", _pc.Log);
    }

    [Fact]
    public void SelbstErsetzenOhneNeueExeGibtDrei()
    {
        string log = Path.Combine(_pc.Ordner, "ersetzen.log");
        // --selfreplace takes the exe to replace, the new exe and a log path; a new exe that does
        // not exist ends with exit code 3 and an error in that log.
        Assert.Equal(3, _pc.Starte("--selfreplace", _pc.Exe, Path.Combine(_pc.Ordner, "fehlt.exe"), "--log", log));
        Assert.Contains("[SELFUPDATE][FEHLER] Neue EXE existiert nicht", File.ReadAllText(log));
    }
}
