/*
 * Serves a drive configuration and runs nur-laufwerke. It then reads the connections the net stub
 * records in net-use.txt, the log, and a SHA-256 file holding the hash of the configuration. The
 * first test connects three drives of different kinds, stores the hash, and checks that a second
 * run changes nothing. The second test starts with one letter already mapped. It expects every
 * drive to be skipped for its own reason, the run still to end with 0, and no hash to be written.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ZalneTor.Tests;

/// <summary>
/// Mode nur-laufwerke through the net.exe, mpr.dll and kernel32 stand-ins.
/// </summary>
[Collection("ZalneTor")]
public sealed class NetzlaufwerkTests : IDisposable
{
    private readonly ServerUmgebung _server;
    private readonly Pc _pc;

    public NetzlaufwerkTests(ServerUmgebung server)
    {
        _server = server;
        _pc = new Pc(server);
        _pc.Registriere(12);
    }

    public void Dispose() => _pc.Dispose();

    /// <summary>
    /// One line per mapped drive: letter, tab, path, tab, user name.
    /// </summary>
    private string NetUse => Path.Combine(_pc.Home, ".windows-stubs", "net-use.txt");
    /// <summary>
    /// Holds the hex SHA-256 of the configuration JSON after a run in which every drive is in
    /// place.
    /// </summary>
    private string ErfolgsHash => Path.Combine(_pc.Lauf, "updatejson", "netzlaufwerkeConfig.sha256");

    /// <summary>
    /// The drive password format: each character XOR the key character, as two hex digits.
    /// </summary>
    private static string Verschluessele(string passwort, string schluessel) =>
        string.Concat(passwort.Select((c, i) => ((int)(c ^ schluessel[i % schluessel.Length])).ToString("X2")));

    private string LegeKonfigurationAn(string laufwerke)
    {
        // Returns the exact text served, so the test can hash the same bytes as UTF-8 and compare
        // them with the stored hash.
        string json = $"{{\"machineGuid\":\"{_pc.MachineGuid}\",\"autoVerbinden\":true,\"laufwerke\":[{laufwerke}]}}";
        _server.Schreibe(json, "netzlaufwerke", _pc.MachineGuid + ".json");
        return json;
    }

    [Fact]
    public void NurLaufwerkeVerbindetAlleDreiUndLaesstSieBeimZweitenLauf()
    {
        // Three drives: a plain UNC share, a lowercase letter n with a user and an encrypted
        // password, and an https URL with port 8443 using Verbindungsart 3.
        string json = LegeKonfigurationAn(
            "{\"Laufwerksbuchstabe\":\"M:\",\"PfadUnc\":\"\\\\\\\\server.tld\\\\Daten\\\\Projekte\",\"Verbindungsart\":1,\"Aktiv\":true}," +
            $"{{\"Laufwerksbuchstabe\":\"n\",\"PfadUnc\":\"\\\\\\\\server.tld\\\\Buero\",\"Benutzername\":\"DOM\\\\anna\",\"PasswortVerschluesselt\":\"{Verschluessele("Geheim123", "NLW-KEY-PLACEHOLDER")}\",\"Verbindungsart\":1,\"Aktiv\":true}}," +
            "{\"Laufwerksbuchstabe\":\"W:\",\"PfadUnc\":\"https://dav.example.tld:8443/akten/2026\",\"Verbindungsart\":3,\"Aktiv\":true}");

        Assert.Equal(0, _pc.Starte("--modus=nur-laufwerke", "--silent"));

        // n becomes N:. The https URL is rewritten to the UNC form host@SSL@port\DavWWWRoot\path.
        // Only the user name is recorded, never the password.
        Assert.Equal(new[]
        {
            @"M:	\\server.tld\Daten\Projekte	",
            @"N:	\\server.tld\Buero	DOM\anna",
            @"W:	\\dav.example.tld@SSL@8443\DavWWWRoot\akten\2026	"
        }, File.ReadAllLines(NetUse));
        Assert.Contains("[LAUFWERKE] Passwort entschluesselt (KeyRing-Index=0).", _pc.Log);
        // N: has a password and is connected through mpr.dll, not on a net.exe command line.
        Assert.Equal(2, Regex.Matches(_pc.Log, "net.exe wird gestartet").Count);
        // Hex without dashes, compared ignoring case because the test does not fix the casing of
        // the file.
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
        Assert.Equal(hash, File.ReadAllText(ErfolgsHash), StringComparer.OrdinalIgnoreCase);

        string vorher = File.ReadAllText(NetUse);
        Assert.Equal(0, _pc.Starte("--modus=nur-laufwerke", "--silent"));
        // An identical net-use.txt after the second run shows that no drive was disconnected or
        // mapped again.
        Assert.Equal(vorher, File.ReadAllText(NetUse));
        Assert.Contains("W:: Bereits mit dem richtigen UNC-Pfad verbunden - keine Aenderung.", _pc.Log);
    }

    [Fact]
    public void BelegteBuchstabenBleibenUndDerErfolgsHashWirdNichtGespeichert()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(NetUse)!);
        // X: is already mapped to another server before the run.
        File.WriteAllText(NetUse, "X:\t\\\\anderer\\server\t\n");
        // C: is taken locally, X: is taken by the other share, and Y:'s encrypted password "00"
        // cannot be decrypted; all three are skipped and the run still returns 0.
        LegeKonfigurationAn(
            "{\"Laufwerksbuchstabe\":\"C:\",\"PfadUnc\":\"\\\\\\\\server.tld\\\\C\",\"Verbindungsart\":1,\"Aktiv\":true}," +
            "{\"Laufwerksbuchstabe\":\"X:\",\"PfadUnc\":\"\\\\\\\\server.tld\\\\X\",\"Verbindungsart\":1,\"Aktiv\":true}," +
            "{\"Laufwerksbuchstabe\":\"Y:\",\"PfadUnc\":\"\\\\\\\\server.tld\\\\Y\",\"PasswortVerschluesselt\":\"00\",\"Benutzername\":\"u\",\"Verbindungsart\":1,\"Aktiv\":true}");

        Assert.Equal(0, _pc.Starte("--modus=nur-laufwerke", "--silent"));

        // The existing X: mapping is untouched and nothing was added.
        Assert.Equal("X:\t\\\\anderer\\server\t\n", File.ReadAllText(NetUse));
        Assert.Contains("C:: Buchstabe durch lokales oder anderes Laufwerk belegt", _pc.Log);
        Assert.Contains("X:: Anderes Netzlaufwerk vorhanden - nicht ueberschrieben.", _pc.Log);
        Assert.Contains("Y:: Passwort nicht entschluesselbar", _pc.Log);
        // Not every drive was connected, so no hash file is written.
        Assert.False(File.Exists(ErfolgsHash));
    }
}
