/*
 * Checks the two task-setup modes and the online-check mode against files that the stubs keep
 * under the PC's HOME. LegeAufgabeAn first writes an existing task, so the task modes have to
 * overwrite it. The online-check test serves a drive configuration and a queue of two actions. It
 * expects the drive to be connected, the queue emptied and each action echoed with its return
 * code. A second run must then neither set up a one-off task nor find any actions.
 */
using Xunit;

namespace ZalneTor.Tests;

/// <summary>
/// The two scheduled tasks, the online check and the actions the server asks it to run.
/// </summary>
[Collection("ZalneTor")]
public sealed class AufgabenTests : IDisposable
{
    private readonly ServerUmgebung _server;
    private readonly Pc _pc;

    public AufgabenTests(ServerUmgebung server)
    {
        _server = server;
        _pc = new Pc(server);
        _pc.Registriere(12);
        // Serves this build as updater version 1.0.0, which AktualisierungTests shows is reported
        // as current, so no exe replacement interferes with these runs.
        Testdaten.LegeUpdaterAn(server, "1.0.0", _pc.Exe);
    }

    public void Dispose() => _pc.Dispose();

    /// <summary>
    /// Each scheduled task is one JSON file named after the task in the stub's schtasks folder.
    /// </summary>
    private string Aufgabe(string name) => Path.Combine(_pc.Home, ".windows-stubs", "schtasks", name + ".json");

    private void LegeAufgabeAn(string name, string befehl)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Aufgabe(name))!);
        // Doubled braces are literal braces. The result is {"TN":name,"TR":befehl,"SC":"DAILY"},
        // with a command and schedule that differ from what the modes write, so the checks below
        // show it was replaced.
        File.WriteAllText(Aufgabe(name), $"{{\"TN\":\"{name}\",\"TR\":\"{befehl}\",\"SC\":\"DAILY\"}}");
    }

    [Fact]
    public void OnlineCheckTaskErsetztDieAufgabe()
    {
        LegeAufgabeAn("ZalneTor OnlineCheck", "alt.exe");
        Assert.Equal(0, _pc.Starte("--modus=online-check-task", "--silent", "--elevated"));
        string aufgabe = File.ReadAllText(Aufgabe("ZalneTor OnlineCheck"));
        // The stored command has JSON-escaped quotes around the exe path, which is why the
        // expected text contains \" on both sides.
        Assert.Contains($"\\\"{_pc.Exe}\\\" --modus=online-check --silent", aufgabe);
        Assert.Contains("\"SC\": \"HOURLY\"", aufgabe);
        Assert.Contains("\"RU\": \"SYSTEM\"", aufgabe);
        Assert.Contains("\"RL\": \"HIGHEST\"", aufgabe);
    }

    [Fact]
    public void NetzlaufwerkeTaskErsetztDieAufgabe()
    {
        LegeAufgabeAn("ZalneTor Netzlaufwerke", "alt.exe");
        Assert.Equal(0, _pc.Starte("--modus=netzlaufwerke-task", "--silent", "--elevated"));
        string aufgabe = File.ReadAllText(Aufgabe("ZalneTor Netzlaufwerke"));
        Assert.Contains($"\\\"{_pc.Exe}\\\" --modus=nur-laufwerke --silent", aufgabe);
        Assert.Contains("\"SC\": \"ONLOGON\"", aufgabe);
    }

    [Fact]
    public void OnlineCheckVerbindetGeaenderteLaufwerkeUndFuehrtDieAktionenAus()
    {
        // After the JSON and C# escapes are undone, drive M: points to \\srv\m, which is what
        // net-use.txt must show below.
        _server.Schreibe($"{{\"machineGuid\":\"{_pc.MachineGuid}\",\"laufwerke\":[{{\"Laufwerksbuchstabe\":\"M:\",\"PfadUnc\":\"\\\\\\\\srv\\\\m\",\"Verbindungsart\":1,\"Aktiv\":true}}]}}",
            "netzlaufwerke", _pc.MachineGuid + ".json");
        _server.Schreibe("[{\"id\":1,\"modus\":\"nur-upload\"},{\"id\":2,\"modus\":\"appstatus-upload\"}]", "onlineaktionen", _pc.MachineGuid + ".json");
        // Writes an AppStatus version before the run; the test then expects the appstatus-upload
        // action to produce an AppStatus CSV on the server.
        _pc.SetzeWert(@"Software\DRANEBEX-SOFTWARE\AppStatus\PfiffiX", "Version", "6.9.1");

        Assert.Equal(0, _pc.Starte("--modus=online-check", "--silent"));

        Assert.True(File.Exists(Aufgabe("ZalneTor Netzlaufwerke")));
        // A changed drive configuration leaves the logon task in place, while the one-off task
        // must not remain after the run.
        Assert.False(File.Exists(Aufgabe("ZalneTor Netzlaufwerke Einmalig")));
        Assert.Equal("M:\t\\\\srv\\m\t", File.ReadAllText(Path.Combine(_pc.Home, ".windows-stubs", "net-use.txt")).TrimEnd('\n'));
        Assert.True(File.Exists(_server.Pfad("uploads", _pc.MachineGuid + "_AppStatus.csv")));
        // The queue file is emptied, and the actions move in order to the .erledigt file, each
        // with rueckgabecode added.
        Assert.Equal("[]", File.ReadAllText(_server.Pfad("onlineaktionen", _pc.MachineGuid + ".json")));
        Assert.Equal("[{\"id\":1,\"modus\":\"nur-upload\",\"rueckgabecode\":0},{\"id\":2,\"modus\":\"appstatus-upload\",\"rueckgabecode\":0}]",
            File.ReadAllText(_server.Pfad("onlineaktionen", _pc.MachineGuid + ".erledigt.json")));
        Assert.Contains("[ENDE] OnlineCheck – OK.", _pc.Log);

        // With the same configuration and an empty queue, the second run logs that nothing changed
        // and that no actions are pending.
        Assert.Equal(0, _pc.Starte("--modus=online-check", "--silent"));
        Assert.Contains("[TASK] Netzlaufwerk-Konfiguration unveraendert - keine Einmal-Aufgabe.", _pc.Log);
        Assert.Contains("[ONLINE] 0 OnlineAktionen ausstehend.", _pc.Log);
    }

    [Fact]
    public void OnlineCheckMeldetEinenInteraktivenModusMitZwei()
    {
        _server.Schreibe("[{\"id\":3,\"modus\":\"programm-installation\"}]", "onlineaktionen", _pc.MachineGuid + ".json");

        // programm-installation ends with 2 when run this way; that 2 becomes both the action's
        // rueckgabecode and the exit code of online-check.
        Assert.Equal(2, _pc.Starte("--modus=online-check", "--silent"));

        Assert.Contains("\"rueckgabecode\":2", File.ReadAllText(_server.Pfad("onlineaktionen", _pc.MachineGuid + ".erledigt.json")));
        Assert.Contains("[ENDE] OnlineCheck – OnlineAktionen-Rueckgabecode=2.", _pc.Log);
    }
}
