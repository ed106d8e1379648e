/*
 * Data classes for a program catalog. The root holds a schema version, a status text, a list of
 * staff entries (numeric ID plus Kuerzel) and a list of program records. ProgrammAntwort and
 * ProgrammEintrag describe the same program data under different property names, for example
 * Dateiname versus datei and Installationsparameter versus argumente. Nothing here converts one
 * shape into the other. All strings default to empty rather than null, and sort order defaults to
 * 500.
 */
namespace ZalneTor.ProgrammInstallation;

public sealed class ProgrammKatalog
{
    public int SchemaVersion { get; set; }
    public string status { get; set; } = "";
    public List<ProgrammSachbearbeiter> Sachbearbeiter { get; set; } = new();
    public List<ProgrammAntwort> Programme { get; set; } = new();
}

public sealed class ProgrammSachbearbeiter
{
    public int ID { get; set; }
    public string Kuerzel { get; set; } = "";
}

public sealed class ProgrammAntwort
{
    public string Kennung { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public string Kategorie { get; set; } = "";
    public string Unterkategorie { get; set; } = "";
    /// <summary>
    /// Records that never set a sort value get 500.
    /// </summary>
    public int Sortierung { get; set; } = 500;
    public string Dateiname { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Installationsart { get; set; } = "";
    public string Installationsparameter { get; set; } = "";
    public bool AdministratorErforderlich { get; set; }
    public string Zielverzeichnis { get; set; } = "";
    /// <summary>
    /// Null means no creating staff member is recorded; the Kuerzel beside it then stays empty
    /// unless set separately.
    /// </summary>
    public int? ErstelltVonSachbearbeiterID { get; set; }
    public string ErstelltVonSachbearbeiterKuerzel { get; set; } = "";
}

/// <summary>
/// Lower-case counterpart of ProgrammAntwort with shortened names: typ and argumente correspond to
/// Installationsart and Installationsparameter, and ziel to Zielverzeichnis.
/// </summary>
public sealed class ProgrammEintrag
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string version { get; set; } = "";
    public string beschreibung { get; set; } = "";
    public string kategorie { get; set; } = "";
    public string unterkategorie { get; set; } = "";
    public int sortierung { get; set; } = 500;
    public string datei { get; set; } = "";
    public string sha256 { get; set; } = "";
    public string typ { get; set; } = "";
    public string argumente { get; set; } = "";
    public bool administratorErforderlich { get; set; }
    public string ziel { get; set; } = "";
    public int? erstelltVonSachbearbeiterID { get; set; }
    public string erstelltVonSachbearbeiterKuerzel { get; set; } = "";
    public string downloadUrl { get; set; } = "";
}
