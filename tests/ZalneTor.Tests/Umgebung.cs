using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalneTor.Tests;

/// <summary>
/// One server stand-in for all tests, with its own port and data folder; stubs/start.sh starts it
/// on the first run and this fixture stops it at the end.
/// </summary>
public sealed class ServerUmgebung : IDisposable
{
    public const string Port = "18443";
    public string Repo { get; }
    public string Daten { get; } = Path.Combine(Path.GetTempPath(), "zalnetor-server-" + Guid.NewGuid().ToString("N"));

    public ServerUmgebung()
    {
        string ordner = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(ordner, "stubs", "start.sh"))) ordner = Path.GetDirectoryName(ordner.TrimEnd('/'))!;
        Repo = ordner;
    }

    public string Pfad(params string[] teile) => Path.Combine(new[] { Daten }.Concat(teile).ToArray());

    public void Schreibe(string inhalt, params string[] teile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Pfad(teile))!);
        File.WriteAllText(Pfad(teile), inhalt);
    }

    public void Dispose()
    {
        string pid = Pfad("server.pid");
        if (File.Exists(pid)) try { Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill(); } catch (ArgumentException) { }
        try { Directory.Delete(Daten, true); } catch (IOException) { }
    }
}

[CollectionDefinition("ZalneTor")]
public sealed class ZalneTorSammlung : ICollectionFixture<ServerUmgebung> { }

/// <summary>
/// One PC per test: its own HOME (Mono's HKCU and the Windows stand-ins' state), its own working
/// directory (the C: drive), its own copy of the exe and its own MachineGuid.
/// </summary>
public sealed class Pc : IDisposable
{
    public const string RegPfad = @"Software\DRANEBEX-SOFTWARE\PfiffiX";
    private readonly ServerUmgebung _server;
    public string Ordner { get; } = Path.Combine(Path.GetTempPath(), "zalnetor-pc-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Ordner, "home");
    public string Lauf => Path.Combine(Ordner, "lauf");
    public string Exe => Path.Combine(Lauf, "ZalneTor.exe");
    public string MachineGuid { get; } = Guid.NewGuid().ToString();
    public string Token { get; private set; } = "";
    public string Fehlerausgabe { get; private set; } = "";

    public Pc(ServerUmgebung server)
    {
        _server = server;
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Lauf);
        File.Copy(typeof(Modelle.Config).Assembly.Location, Exe);
        SetzeWert(RegPfad, "MachineGuid", MachineGuid);
    }

    /// <summary>
    /// Runs the start command and waits for it and for every copy of ZalneTor it started.
    /// </summary>
    public int Starte(params string[] argumente) => Starte(new Dictionary<string, string>(), argumente);

    public int Starte(Dictionary<string, string> umgebung, params string[] argumente)
    {
        var psi = new ProcessStartInfo("bash", "\"" + Path.Combine(_server.Repo, "stubs", "start.sh") + "\" "
            + string.Join(" ", argumente.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            WorkingDirectory = Lauf,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["DRANEBEX_SERVER_PORT"] = ServerUmgebung.Port;
        psi.EnvironmentVariables["DRANEBEX_SERVER_DATEN"] = _server.Daten;
        psi.EnvironmentVariables["ZALNETOR_EXE"] = Exe;
        // HKLM of this PC too, so release IDs written there stay with it.
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Ordner, "hklm");
        foreach (var paar in umgebung) psi.EnvironmentVariables[paar.Key] = paar.Value;
        using var prozess = Process.Start(psi)!;
        prozess.StandardOutput.ReadToEnd();
        Fehlerausgabe = prozess.StandardError.ReadToEnd();
        Assert.True(prozess.WaitForExit(180_000), "ZalneTor endet nicht");
        var frist = DateTime.Now.AddMinutes(3);
        while (LaufendeKopien() && DateTime.Now < frist) Thread.Sleep(200);
        return prozess.ExitCode;
    }

    private bool LaufendeKopien()
    {
        using var pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f " + Ordner) { UseShellExecute = false, RedirectStandardOutput = true })!;
        pgrep.StandardOutput.ReadToEnd();
        pgrep.WaitForExit();
        return pgrep.ExitCode == 0;
    }

    /// <summary>
    /// All log files of the runs, oldest first.
    /// </summary>
    public string Log => Directory.Exists(Path.Combine(Lauf, "Logs"))
        ? string.Concat(Directory.GetFiles(Path.Combine(Lauf, "Logs")).OrderBy(d => d).Select(File.ReadAllText))
        : "";

    /// <summary>
    /// Writes a value into Mono's registry files of this PC (HKCU).
    /// </summary>
    public void SetzeWert(string schluessel, string name, object wert)
    {
        string ordner = Path.Combine(new[] { Home, ".mono", "registry", "CurrentUser" }.Concat(schluessel.ToLowerInvariant().Split('\\')).ToArray());
        Directory.CreateDirectory(ordner);
        string datei = Path.Combine(ordner, "values.xml");
        var werte = File.Exists(datei) ? XElement.Load(datei) : new XElement("values");
        werte.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
        werte.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", wert is int ? "int" : "string"), wert));
        werte.Save(datei);
    }

    public string? LeseWert(string schluessel, string name)
    {
        string datei = Path.Combine(new[] { Home, ".mono", "registry", "CurrentUser" }.Concat(schluessel.ToLowerInvariant().Split('\\')).Append("values.xml").ToArray());
        return File.Exists(datei)
            ? (string?)XElement.Load(datei).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)
            : null;
    }

    /// <summary>
    /// Registers the PC as the server would after a full run: a token issued for its MachineGuid
    /// and customer ID, stored on both sides.
    /// </summary>
    public void Registriere(int kundenId = 12)
    {
        Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        _server.Schreibe($"{{\"machineGuid\":\"{MachineGuid}\",\"customerId\":\"{kundenId}\"}}", "tokens", Token + ".json");
        SetzeWert(RegPfad, "ApiToken", Token);
        SetzeWert(RegPfad, "FirmenIDCSR", kundenId);
    }

    public void Dispose()
    {
        try { Directory.Delete(Ordner, true); } catch (IOException) { }
    }
}
