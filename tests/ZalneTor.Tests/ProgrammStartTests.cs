/*
 * Starts the program without registering the PC. It checks the exit codes for an unknown mode with
 * and without --elevated. It also checks the profile-setting mode, including two refused inputs
 * that must leave the stored customer ID as it was.
 */
using Xunit;

namespace ZalneTor.Tests;

/// <summary>
/// Program.cs: elevation relaunch, refused modes and the profile mode.
/// </summary>
[Collection("ZalneTor")]
public sealed class ProgrammStartTests : IDisposable
{
    private readonly Pc _pc;

    public ProgrammStartTests(ServerUmgebung server) { _pc = new Pc(server); }

    public void Dispose() => _pc.Dispose();

    [Fact]
    public void UnbekannterModusGibtZweiUndOhneElevatedStartetErSichNeu()
    {
        Assert.Equal(2, _pc.Starte("--modus=xyz", "--silent", "--elevated"));
        Assert.Contains("[FEHLER] Unbekannter Aufrufmodus: --modus=xyz", _pc.Log);

        // Deletes the single log of the first run, so the check below can only match the second
        // run; Single throws if there are more logs.
        File.Delete(Directory.GetFiles(Path.Combine(_pc.Lauf, "Logs")).Single());
        // Without --elevated the first process exits with 0 after starting itself again; Starte
        // waits for that copy, and the copy's log holds the error.
        Assert.Equal(0, _pc.Starte("--modus=xyz", "--silent"));
        Assert.Contains("[FEHLER] Unbekannter Aufrufmodus: --modus=xyz", _pc.Log);
    }

    [Fact]
    public void ProfilSetzenSpeichertProfilOrdnerUndKundenId()
    {
        Assert.Equal(0, _pc.Starte("--modus=profil-setzen", "--profil=eingeschraenkt", "--ordner=A;B", "--kunden-id=12", "--elevated", "--silent"));
        Assert.Equal("Eingeschraenkt", _pc.LeseWert(Pc.RegPfad, "NORREFENPcProfil"));
        Assert.Equal("A;B", _pc.LeseWert(Pc.RegPfad, "NORREFENErlaubteOrdner"));
        Assert.Equal("12", _pc.LeseWert(Pc.RegPfad, "FirmenIDCSR"));

        Assert.Equal(2, _pc.Starte("--modus=profil-setzen", "--kunden-id=0", "--elevated", "--silent"));
        // A customer ID of 0 and ".." as a folder are both refused with 2.
        Assert.Equal(2, _pc.Starte("--modus=profil-setzen", "--ordner=..", "--elevated", "--silent"));
        Assert.Equal("12", _pc.LeseWert(Pc.RegPfad, "FirmenIDCSR"));
    }
}
