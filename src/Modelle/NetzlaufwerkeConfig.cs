namespace ZalneTor.Modelle;

/// <summary>
/// Drive configuration of one PC as the server sends it (see the top of NetzlaufwerkMapper.cs).
/// </summary>
public sealed class NetzlaufwerkeConfig
{
    public string MachineGuid { get; set; } = "";
    public bool? AutoVerbinden { get; set; }
    public List<NetzlaufwerkEintrag> Laufwerke { get; set; } = new();
}

public sealed class NetzlaufwerkEintrag
{
    public string Laufwerksbuchstabe { get; set; } = "";
    public string PfadUnc { get; set; } = "";
    public string AnzeigeName { get; set; } = "";
    public string Benutzername { get; set; } = "";
    /// <summary>
    /// Hex text of the password XORed with a key of the network-drive key ring.
    /// </summary>
    public string PasswortVerschluesselt { get; set; } = "";
    /// <summary>
    /// 1 = Verbindung, 3 = WebDAV, 4 = Desktop-Verknuepfung.
    /// </summary>
    public int Verbindungsart { get; set; }
    public bool Aktiv { get; set; }
}
