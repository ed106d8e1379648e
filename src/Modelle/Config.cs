namespace ZalneTor.Modelle;

/// <summary>
/// Settings of one run. Program.LadeConfig starts from these defaults and lets the NORREFEN_*
/// environment variables override them.
/// </summary>
public sealed class Config
{
    /// <summary>
    /// Address of the DRANEBEX update server. There is no built-in host, so without
    /// NORREFEN_BASEURL every server step fails or is skipped.
    /// </summary>
    public string BaseUrl { get; set; } = "";
    public string User { get; set; } = "";
    public string Pass { get; set; } = "";
    /// <summary>
    /// Release ID to install instead of the newest; "" lets the list or the dialog decide.
    /// </summary>
    public string ForceRelease { get; set; } = "";
    public bool Silent { get; set; }
    /// <summary>
    /// Share (0..1) of a folder's files that a clean-up may delete before it is skipped.
    /// </summary>
    public double CleanupAbortThreshold { get; set; } = 0.5;
    public bool CleanupForce { get; set; }
    public string LogDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "Logs");
    public string RegPath { get; set; } = @"HKCU\Software\DRANEBEX-SOFTWARE\PfiffiX";
    /// <summary>
    /// Name of the registry value that holds the installed NORREFEN release ID.
    /// </summary>
    public string RegValue { get; set; } = "NORREFENReleaseId";
    /// <summary>
    /// NORREFEN installation folder; the updater itself lives in its subfolder Updater.
    /// </summary>
    public string NorrefenOrdner { get; set; } = @"C:\DRANEBEX\NORREFEN DRANEBEX";
}
