/*
 * Drives full runs of the program against a test server seeded with releases. The tests check the
 * installed copy, registry values, stub scheduled tasks, uploads and logs. Each test builds its
 * own Pc and disposes it afterwards. The interactive case starts a virtual X display and a bash
 * script that uses xdotool to press keys in the program's dialogs while it runs. The display is
 * killed when the test ends.
 */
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

    /// <summary>
    /// Scheduled tasks are recorded as JSON files under the PC's home folder, one file per task
    /// name, which the tests read and edit.
    /// </summary>
    private string Aufgabe(string name) => Path.Combine(_pc.Home, ".windows-stubs", "schtasks", name + ".json");

    [Fact]
    public void VollstartInstalliertRegistriertUndRichtetAllesEin()
    {
        string code = "CODE-" + Guid.NewGuid().ToString("N");
        // Places an install code on the server with empty content. Once the code has been used, a
        // matching .verwendet file is expected to appear.
        _server.Schreibe("", "installationscodes", code);

        Assert.Equal(0, _pc.Starte("--silent", "--profil=pfiffix", "--install-code=" + code));

        Assert.True(File.Exists(Path.Combine(_pc.Lauf, "C:", "DRANEBEX", "NORREFEN DRANEBEX", "Updater", "ZalneTor.exe")));
        // A successful registration stores a 64-character ApiToken in the registry.
        Assert.Equal(64, _pc.LeseWert(Pc.RegPfad, "ApiToken")?.Length);
        Assert.True(File.Exists(_server.Pfad("installationscodes", code + ".verwendet")));
        Assert.Contains("--modus=online-check --silent", File.ReadAllText(Aufgabe("ZalneTor OnlineCheck")));
        Assert.Contains("--modus=nur-laufwerke --silent", File.ReadAllText(Aufgabe("ZalneTor Netzlaufwerke")));
        Assert.True(File.Exists(_server.Pfad("uploads", _pc.MachineGuid + ".csv")));
        Assert.Equal(Testdaten.Neueste, _pc.LeseWert(Pc.RegPfad, "NORREFENReleaseId"));
        Assert.Equal("c8", File.ReadAllText(Path.Combine(_pc.Lauf, "C:", "DRANEBEX", "NORREFEN DRANEBEX", "Programm", "c.txt")));
        Assert.Contains("[TASK] Aufgabe 'ZalneTor OnlineCheck' gestartet.", _pc.Log);

        // A second full run keeps the existing drive task.
        File.WriteAllText(Aufgabe("ZalneTor Netzlaufwerke"), File.ReadAllText(Aufgabe("ZalneTor Netzlaufwerke")).Replace("ONLOGON", "ALT"));
        Assert.Equal(0, _pc.Starte("--silent"));
        // The ALT marker written in place of ONLOGON is still present, so the existing task file
        // was not rewritten.
        Assert.Contains("\"ALT\"", File.ReadAllText(Aufgabe("ZalneTor Netzlaufwerke")));
        Assert.Contains("[TASK] Aufgabe 'ZalneTor Netzlaufwerke' vorhanden - unveraendert.", _pc.Log);
    }

    [Fact]
    public void StillerVollstartLaesstEinenAnderenZalneTorAmZielOhneDialog()
    {
        string ziel = Path.Combine(_pc.Lauf, "C:", "DRANEBEX", "NORREFEN DRANEBEX", "Updater", "ZalneTor.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
        File.WriteAllText(ziel, "andere Version");
        // Without a display, a message box would end the run with an unhandled exception.
        Assert.Equal(1, _pc.Starte(new Dictionary<string, string> { ["DISPLAY"] = "" }, "--silent", "--elevated"));
        Assert.DoesNotContain("Unhandled Exception", _pc.Fehlerausgabe);
        // The other file at the target is left as it was, and the run ends with exit code 1
        // instead of crashing.
        Assert.Equal("andere Version", File.ReadAllText(ziel));
    }

    [Fact]
    public void FalscherInstallationscodeBrichtMitEinsAb()
    {
        // The server answers 400 for an unknown code, so no token is stored and the run aborts
        // with 1.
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
        // An empty program list means the catalogue loads with 0 entries, which the script waits
        // for before pressing Escape.
        _server.Schreibe("{\"SchemaVersion\":1,\"status\":\"ok\",\"Programme\":[]}", "downloads", "katalog.json");
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":97 -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardError = true })!;
        // Polls at most 100 times, 100 ms apart (about ten seconds), until xdotool can reach
        // display :97. The test goes on even if it never can.
        for (int versuch = 0; versuch < 100 && !DisplayBereit(); versuch++) Thread.Sleep(100);
        // Confirms the profile dialog and then the release selection, as a user would with Enter;
        // pressed again while the dialog is still there, since a window can show before it reads keys.
        // Then closes the program catalogue with Escape once it has loaded, or after 30 s.
        using var benutzer = Process.Start(new ProcessStartInfo("bash", "-c \"export DISPLAY=:97; "
            + "bestaetige() { timeout 60 xdotool search --sync --name \\\"$1\\\" > /dev/null || return 1; "
            + "for i in $(seq 30); do xdotool search --name \\\"$1\\\" windowfocus key ${2:-Return} 2> /dev/null || return 0; sleep 1; done; }; "
            + "bestaetige 'ZalneTor - PC einrichten' && bestaetige 'NORREFEN-Version' && "
            + "for i in $(seq 30); do grep -qs 'Installationskatalog geladen' " + Path.Combine(_pc.Lauf, "Logs") + "/* && break; sleep 1; done; "
            + "bestaetige 'Programme installieren' Escape\"") { UseShellExecute = false })!;
        try
        {
            Assert.Equal(0, _pc.Starte(new Dictionary<string, string> { ["DISPLAY"] = ":97" },
                "--elevated", "--installiert-weiter", "--kunden-id=12", "--install-code=" + code, "--programme-nach-installation"));
            Assert.Equal("PfiffiX", _pc.LeseWert(Pc.RegPfad, "NORREFENPcProfil"));
            Assert.Equal(Testdaten.Neueste, _pc.LeseWert(Pc.RegPfad, "NORREFENReleaseId"));
            Assert.Contains("[PROGRAMME] Vom Server freigegebener Installationskatalog geladen: 0 Eintraege.", _pc.Log);
        }
        finally
        {
            // Killing Xvfb ends the virtual display even when an assertion above fails.
            if (!xvfb.HasExited) xvfb.Kill();
        }
    }

    /// <summary>
    /// Uses exit code 0 of a harmless xdotool query as the sign that display :97 accepts
    /// connections.
    /// </summary>
    private static bool DisplayBereit()
    {
        var psi = new ProcessStartInfo("xdotool", "getmouselocation") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["DISPLAY"] = ":97";
        using var xdotool = Process.Start(psi)!;
        // Both pipes are drained before WaitForExit, so the child cannot block on a full pipe
        // buffer.
        xdotool.StandardOutput.ReadToEnd();
        xdotool.StandardError.ReadToEnd();
        xdotool.WaitForExit();
        return xdotool.ExitCode == 0;
    }
}
