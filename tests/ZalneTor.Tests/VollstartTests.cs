using System.Diagnostics;
using Xunit;

namespace ZalneTor.Tests;

/// <summary>
/// Mode Alles: install to the fixed path, registration, both tasks, telemetry and NORREFEN update.
/// </summary>
[Collection("ZalneTor")]
public sealed class VollstartTests : IDisposable
{
    private readonly ServerUmgebung _server;
    private readonly Pc _pc;

    public VollstartTests(ServerUmgebung server)
    {
        _server = server;
        _pc = new Pc(server);
        Testdaten.LegeReleasesAn(server);
    }

    public void Dispose() => _pc.Dispose();

    private string Aufgabe(string name) => Path.Combine(_pc.Home, ".windows-stubs", "schtasks", name + ".json");

    [Fact]
    public void VollstartInstalliertRegistriertUndRichtetAllesEin()
    {
        string code = "CODE-" + Guid.NewGuid().ToString("N");
        _server.Schreibe("", "installationscodes", code);

        Assert.Equal(0, _pc.Starte("--silent", "--profil=pfiffix", "--install-code=" + code));

        Assert.True(File.Exists(Path.Combine(_pc.Lauf, "C:", "DRANEBEX", "NORREFEN DRANEBEX", "Updater", "ZalneTor.exe")));
        Assert.Equal(64, _pc.LeseWert(Pc.RegPfad, "ApiToken")?.Length);
        Assert.True(File.Exists(_server.Pfad("installationscodes", code + ".verwendet")));
        Assert.Contains("--modus=online-check --silent", File.ReadAllText(Aufgabe("ZalneTor OnlineCheck")));
        Assert.Contains("--modus=nur-laufwerke --silent", File.ReadAllText(Aufgabe("ZalneTor Netzlaufwerke")));
        Assert.True(File.Exists(_server.Pfad("uploads", _pc.MachineGuid + ".csv")));
        Assert.Equal(Testdaten.Neueste, _pc.LeseWert(Pc.RegPfad, "NORREFENReleaseId"));
        Assert.Contains("[TASK] Aufgabe 'ZalneTor OnlineCheck' gestartet.", _pc.Log);

        // A second full run keeps the existing drive task.
        File.WriteAllText(Aufgabe("ZalneTor Netzlaufwerke"), File.ReadAllText(Aufgabe("ZalneTor Netzlaufwerke")).Replace("ONLOGON", "ALT"));
        Assert.Equal(0, _pc.Starte("--silent"));
        Assert.Contains("\"ALT\"", File.ReadAllText(Aufgabe("ZalneTor Netzlaufwerke")));
        Assert.Contains("[TASK] Aufgabe 'ZalneTor Netzlaufwerke' vorhanden - unveraendert.", _pc.Log);
    }

    [Fact]
    public void FalscherInstallationscodeBrichtMitEinsAb()
    {
        Assert.Equal(1, _pc.Starte("--silent", "--elevated", "--installiert-weiter", "--profil=pfiffix", "--install-code=UNBEKANNT"));
        Assert.Contains("/api/register/ Status=400", _pc.Log);
        Assert.Contains("[INSTALLATION][ABBRUCH] Kein API-Token vorhanden", _pc.Log);
        Assert.Null(_pc.LeseWert(Pc.RegPfad, "ApiToken"));
    }

    [Fact]
    public void InteraktiverVollstartLaeuftNachDenDialogenWeiter()
    {
        string code = "CODE-" + Guid.NewGuid().ToString("N");
        _server.Schreibe("", "installationscodes", code);
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":97 -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardError = true })!;
        // Confirms the profile dialog and then the release selection, as a user would with Enter.
        using var benutzer = Process.Start(new ProcessStartInfo("bash", "-c \"export DISPLAY=:97; "
            + "timeout 60 xdotool search --sync --name 'ZalneTor - PC einrichten' windowfocus --sync key Return && "
            + "timeout 60 xdotool search --sync --name 'NORREFEN-Version' windowfocus --sync key Return\"") { UseShellExecute = false })!;
        try
        {
            Assert.Equal(0, _pc.Starte(new Dictionary<string, string> { ["DISPLAY"] = ":97" },
                "--elevated", "--installiert-weiter", "--kunden-id=12", "--install-code=" + code));
            Assert.Equal("PfiffiX", _pc.LeseWert(Pc.RegPfad, "NORREFENPcProfil"));
            Assert.Equal(Testdaten.Neueste, _pc.LeseWert(Pc.RegPfad, "NORREFENReleaseId"));
        }
        finally
        {
            if (!xvfb.HasExited) xvfb.Kill();
        }
    }
}
