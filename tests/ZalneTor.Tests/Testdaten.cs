using System.IO.Compression;

namespace ZalneTor.Tests;

/// <summary>
/// Releases in the server's data folder: 2025.8 is the newest, 2025.7 has b.txt instead of c.txt.
/// </summary>
internal static class Testdaten
{
    public const string Neueste = "NORREFEN-2025.8";
    public const string Aeltere = "NORREFEN-2025.7";

    public static void LegeReleasesAn(ServerUmgebung server)
    {
        LegeReleaseAn(server, Aeltere, ("Programm/a.txt", "a7"), ("Programm/b.txt", "b7"), ("Daten/x.txt", "x7"));
        LegeReleaseAn(server, Neueste, ("Programm/a.txt", "a8"), ("Programm/c.txt", "c8"), ("Daten/x.txt", "x8"));
    }

    public static void LegeReleaseAn(ServerUmgebung server, string id, params (string name, string inhalt)[] dateien)
    {
        string paket = server.Pfad("releases", id, "paket.zip");
        if (File.Exists(paket)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(paket)!);
        using var zip = ZipFile.Open(paket, ZipArchiveMode.Create);
        foreach (var (name, inhalt) in dateien)
            using (var schreiber = new StreamWriter(zip.CreateEntry(name).Open()))
                schreiber.Write(inhalt);
    }

    /// <summary>
    /// Offers this build of ZalneTor under the given version on the server.
    /// </summary>
    public static void LegeUpdaterAn(ServerUmgebung server, string version, string exe)
    {
        Directory.CreateDirectory(server.Pfad("updater"));
        File.Copy(exe, server.Pfad("updater", "ZalneTor.exe"), true);
        File.WriteAllText(server.Pfad("updater", "version.txt"), version);
    }
}
