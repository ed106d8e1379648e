/*
 * Works out from the command line what this updater run should do and carries it out, ending with
 * an exit code. In order, it handles the self-replace mode, relaunches itself elevated, and on a
 * full run copies itself to a fixed path and restarts from there. It then loads configuration from
 * environment variables and builds one logger that every later step shares. Profile, Kunden-ID and
 * API registration are settled before any mode handler runs, so a failed registration stops a full
 * run before the release update. The updater's own decisions end with 0 for success, 1 for
 * cancellation or failure and 2 for invalid arguments or an invalid mode. The helpers at the end
 * read the process command line directly rather than the args array.
 */
using ZalneTor.Dienste;
using ZalneTor.Gemeinsames;
using ZalneTor.Modelle;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalneTor;

/// <summary>
/// Holds only static members; the two flags and the install path are shared by the elevation
/// relaunch in MainImpl and the relaunch in InstalliereAmStandardPfadUndStarteNeu.
/// </summary>
internal class Program
{
    /// <summary>
    /// Added once to the arguments of the elevated relaunch; its presence stops MainImpl from
    /// relaunching again, so the elevated copy does the work.
    /// </summary>
    private const string ElevatedFlag = "--elevated";

    /// <summary>
    /// Marks the copy started from the install path so that it does not try to install itself
    /// again; the relaunch removes any existing occurrence and adds it exactly once.
    /// </summary>
    private const string InstalliertWeiterFlag = "--installiert-weiter";
    /// <summary>
    /// Fixed target of the first installation; it is compared with the running executable by full
    /// path, ignoring case.
    /// </summary>
    private const string InstallationsPfad = @"C:\DRANEBEX\NORREFEN DRANEBEX\Updater\ZalneTor.exe";

    /// <summary>
    /// Synchroner Einstieg. Der gesamte Ablauf wird in MainImpl
    /// ausgeführt, wo await erlaubt ist.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Without this, the first dialog installs a WinForms SynchronizationContext on this thread,
        // and every later await would wait for this thread, which blocks in GetResult: a deadlock.
        // Without a display (Mono) WinForms cannot start, and then no dialog can install it either.
        try { WindowsFormsSynchronizationContext.AutoInstall = false; }
        catch (TypeInitializationException) { }
        // GetResult blocks until MainImpl finishes and rethrows the original exception rather than
        // an AggregateException; the returned int becomes the process exit code.
        return MainImpl(args).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Only the mode handlers sit inside the final try block, so exceptions from configuration,
    /// profile writes or the helper calls before it are not caught here and leave through Main.
    /// </summary>
    private static async Task<int> MainImpl(string[] args)
    {
        // Modus --selfreplace prüfen, bevor irgendwelche
        // andere Verarbeitung läuft.
        if (args.Length >= 1 &&
            string.Equals(args[0], "--selfreplace", StringComparison.OrdinalIgnoreCase))
        {
            // Only args[0] is checked, so --selfreplace in any other position does not trigger
            // this mode; it runs before elevation, configuration and logging, and its result is
            // the exit code.
            return SelbstUpdateHelfer.SelbstErsetzenMain(args);
        }

        // These three modes, like an already elevated start, skip the elevation relaunch below.
        // The match is exact apart from case, so --modus=online-check-task is not matched and is
        // elevated, and a value with spaces around it still asks for elevation even though
        // ErmittleBetriebsart trims it.
        bool istOnlineCheck =
            args.Any(a => string.Equals(a, "--modus=online-check", StringComparison.OrdinalIgnoreCase));
        bool istElevated =
            args.Any(a => string.Equals(a, ElevatedFlag, StringComparison.OrdinalIgnoreCase));

        bool istUploadNachtrag =
            args.Any(a => string.Equals(a, "--modus=appstatus-upload", StringComparison.OrdinalIgnoreCase));
        bool istNurLaufwerke =
            args.Any(a => string.Equals(a, "--modus=nur-laufwerke", StringComparison.OrdinalIgnoreCase));

        if (!istElevated && !istOnlineCheck && !istUploadNachtrag && !istNurLaufwerke)
        {
            try
            {
                var selfPfad = SelbstUpdateHelfer.SelbstPfad();
                // Arguments containing a space are wrapped in quotes so that the joined string
                // splits back into the same list, e.g. --ordner=A B is passed as "--ordner=A B".
                var argsListeNeu = args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a).ToList();
                argsListeNeu.Add(ElevatedFlag);

                // The runas verb only takes effect through the shell, which is why UseShellExecute
                // must be true; Windows then shows the elevation prompt.
                var psi = new ProcessStartInfo(selfPfad)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = string.Join(" ", argsListeNeu)
                };
                // This process does not wait for the elevated copy and ends with 0 as soon as the
                // start succeeds, so the elevated run's exit code is not passed back to the
                // caller.
                Process.Start(psi);
                return 0;
            }
            catch (Win32Exception)
            {
                return 1; // Admin abgelehnt
            }
        }


        // This is computed before configuration and logging exist because the installation
        // relaunch has to happen first; the same value is computed again further down.
        Betriebsart startModus = ErmittleBetriebsart(args);
        // Only a full run without --installiert-weiter installs. The pattern is { } installStatus
        // takes this branch only when the helper returns a code; null means the process already
        // runs from the install path and continues.
        if (startModus == Betriebsart.Alles &&
            !args.Any(a => string.Equals(a, InstalliertWeiterFlag, StringComparison.OrdinalIgnoreCase)) &&
            InstalliereAmStandardPfadUndStarteNeu(args) is { } installStatus)
        {
            // 0 means the installed copy was started and takes over; 1 means the installation was
            // refused or failed.
            return installStatus;
        }

        // Konfiguration laden (statt hartcodierter Felder)
        var cfg = LadeConfig();

        // Silent-Modus
        bool silent = cfg.Silent || HatCliFlag("--silent") ||
                      Environment.GetEnvironmentVariable("NORREFEN_SILENT") == "1";

        // Logging
        Directory.CreateDirectory(cfg.LogDir);
        // Each start gets its own log file named after the start time to the second; two starts
        // within the same second append to the same file.
        string logDatei = Path.Combine(cfg.LogDir, $"updater-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        // The lock keeps each message's console and file write together when the delegate is
        // called from more than one thread.
        var sync = new object();
        var logger = new DelegatProtokollierer(m =>
        {
            lock (sync)
            {
                // --silent only hides console output; the log file is still written.
                if (!silent)
                    System.Console.WriteLine(m);
                try
                {
                    // Write errors are swallowed so that a locked or unwritable log file cannot
                    // stop the update.
                    File.AppendAllText(logDatei, $"[{DateTime.Now:HH:mm:ss}] {m}\r\n", Encoding.UTF8);
                }
                catch { }
            }
        });

        logger.Log($"[START] ZalneTor {BuildInfo.InformationalVersion}");
        logger.Log($"[RUNTIME] {BuildInfo.Runtime}, Arch={BuildInfo.Architektur}");
        logger.Log($"[OS] {BuildInfo.Os}");
        logger.Log($"[EXE] {SelbstUpdateHelfer.SelbstPfad()}");
        // The password itself is not logged, only whether one is set.
        logger.Log($"[CFG] BaseUrl={cfg.BaseUrl} User='{cfg.User}' PassSet={(string.IsNullOrEmpty(cfg.Pass) ? "nein" : "ja")} LogDir={cfg.LogDir}");

        // Modus-Ermittlung.
        Betriebsart modus = ErmittleBetriebsart(args);

        // Installationscode: Dialog nur ohne --silent im Modus Alles,
        // wenn kein Code per Kommandozeile mitgegeben wurde.
        HttpHelfer.InstallationscodeAusCli = LeseCliWert("--install-code=");
        // The code from --install-code= and the dialog permission are static fields on HttpHelfer,
        // set here before the first HTTP call below. A silent run, a mode other than Alles or a
        // code given on the command line turns the dialog off.
        HttpHelfer.InstallationscodeDialogErlaubt =
               !silent
            && modus == Betriebsart.Alles
            && string.IsNullOrWhiteSpace(HttpHelfer.InstallationscodeAusCli);

        logger.Log($"[MODUS] Betriebsart={modus}");

        // An unknown --modus= value stops the run before any profile write, registration or
        // service call, so a mistyped mode in a scheduled start does nothing.
        if (modus == Betriebsart.Ungueltig)
        {
            string unbekannt = args.FirstOrDefault(a =>
                a.StartsWith("--modus=", StringComparison.OrdinalIgnoreCase)) ?? "--modus=?";
            logger.Log($"[FEHLER] Unbekannter Aufrufmodus: {unbekannt}");
            if (!silent)
            {
                try
                {
                    System.Windows.Forms.MessageBox.Show(
                        $"Der angegebene Updater-Modus ist unbekannt:\r\n\r\n{unbekannt}\r\n\r\n" +
                        "Der Updater wurde aus Sicherheitsgruenden nicht ausgefuehrt.",
                        "NORREFEN Updater - Unbekannter Modus",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
                catch { }
            }
            // Exit code 2 is used here just as for the other argument errors below.
            return 2;
        }

        string? kundenIdArg = LeseCliWert("--kunden-id=");
        int? kundenIdAuswahl = null;
        if (kundenIdArg != null)
        {
            // NumberStyles.None accepts digits only, so after Trim "42" passes. "+42", "4 2", "0",
            // a bare --kunden-id= or anything above int.MaxValue ends the run with 2.
            if (!int.TryParse(kundenIdArg.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int kundenIdWert) || kundenIdWert <= 0)
            {
                logger.Log("[KUNDEN-ID][FEHLER] --kunden-id= erwartet eine positive ganze Zahl.");
                return 2;
            }

            kundenIdAuswahl = kundenIdWert;
        }

        // Writes only what was passed: a profile, a folder list, a Kunden-ID or any mix of them,
        // with at least one required. If only --ordner= is given, the stored profile is read and
        // the new folders are written with it.
        if (modus == Betriebsart.ProfilSetzen)
        {
            string? profilArg = LeseCliWert("--profil=");
            string? profil = ParseProfil(profilArg);
            string? ordnerArg = LeseCliWert("--ordner=");
            if (profilArg != null && profil == null) { logger.Log("[PROFIL][FEHLER] --profil=pfiffix oder --profil=eingeschraenkt erforderlich."); return 2; }
            if (ordnerArg != null && !SindOrdnerGueltig(ordnerArg)) { logger.Log("[PROFIL][FEHLER] Ordnerliste ungueltig."); return 2; }
            if (profil == null && ordnerArg == null && kundenIdAuswahl == null) { logger.Log("[PROFIL][FEHLER] Weder Profil, Ordner noch Kunden-ID angegeben."); return 2; }
            string profilZiel = profil ?? RegistrierungsHelfer.LesePcProfil(cfg);
            // Without --ordner=, Eingeschraenkt is written with an empty folder string and PfiffiX
            // with null. A call that passes only a Kunden-ID does not write the profile at all.
            if (ordnerArg != null || profil != null) RegistrierungsHelfer.SchreibePcProfil(cfg, profilZiel, ordnerArg ?? (profil == "Eingeschraenkt" ? "" : null));
            if (kundenIdAuswahl is int kidArg) RegistrierungsHelfer.SchreibeKundenId(cfg, kidArg);
            // The log line reads all three values back through RegistrierungsHelfer, so it shows
            // what is stored rather than what was passed.
            logger.Log($"[PROFIL] Profil={RegistrierungsHelfer.LesePcProfil(cfg)}; Kunden-ID={RegistrierungsHelfer.LeseKundenId(cfg)}; Ordner={string.Join(";", RegistrierungsHelfer.LeseErlaubteOrdner(cfg))}");
            return 0;
        }

        // Erstinstallation frage Profil. Normale Upload-/Updatevorgaenge fragen nicht.
        if (modus == Betriebsart.Alles)
        {
            // This is the same validation as in ProfilSetzen; an invalid value stops the full run
            // before anything is written.
            string? profilArg = LeseCliWert("--profil=");
            string? profilAuswahl = ParseProfil(profilArg);
            string? ordnerArg = LeseCliWert("--ordner=");
            if (profilArg != null && profilAuswahl == null) { logger.Log("[PROFIL][FEHLER] Ungueltiges --profil=."); return 2; }
            if (ordnerArg != null && !SindOrdnerGueltig(ordnerArg)) { logger.Log("[PROFIL][FEHLER] Ungueltiges --ordner=."); return 2; }
            // The selection dialog appears only on an interactive run with no stored profile and
            // no --profil=; cancelling it ends with 1. A Kunden-ID from --kunden-id= wins over the
            // one chosen in the dialog, because ??= keeps it.
            if (!RegistrierungsHelfer.IstProfilGespeichert(cfg) && profilAuswahl == null && !silent)
            {
                var profilErstwahl = UiDienst.ZeigePcProfilAuswahl();
                if (profilErstwahl == null) return 1;
                profilAuswahl = profilErstwahl.Profil;
                kundenIdAuswahl ??= profilErstwahl.KundenId;
            }
            string profilEnde = profilAuswahl ?? RegistrierungsHelfer.LesePcProfil(cfg);
            // A restricted PC needs a Kunden-ID from the command line, from the dialog or from
            // storage. For example, a stored "0" or no stored value at all ends the run with 2.
            if (profilEnde == "Eingeschraenkt" && kundenIdAuswahl == null)
            {
                // Bereits gespeicherte Kunden-ID bleibt gueltig (Zweitlauf/Task).
                if (!int.TryParse(RegistrierungsHelfer.LeseKundenId(cfg), out int gespeicherteKundenId) || gespeicherteKundenId <= 0)
                {
                    logger.Log("[PROFIL][FEHLER] Fuer eingeschraenkte PCs ist eine DRANEBEX-Kunden-ID notwendig (--kunden-id=...).");
                    return 2;
                }
            }

            // The profile is written only when something new was chosen, so a rerun without
            // --profil= or --ordner= leaves the stored folders untouched.
            if (profilAuswahl != null || ordnerArg != null)
                RegistrierungsHelfer.SchreibePcProfil(cfg, profilEnde, ordnerArg ?? (profilAuswahl == "Eingeschraenkt" ? "" : null));
            if (kundenIdAuswahl is int kidFinal) RegistrierungsHelfer.SchreibeKundenId(cfg, kidFinal);
            logger.Log($"[PROFIL] Profil={RegistrierungsHelfer.LesePcProfil(cfg)}; Kunden-ID={RegistrierungsHelfer.LeseKundenId(cfg)}");
        }

        // These two calls run for every mode that gets this far, after the profile step and before
        // registration.
        RegistrierungsHelfer.StelleMachineGuidSicher(cfg, logger.Log);
        RegistrierungsHelfer.StelleFirmenIdDranebexSicher(cfg, logger.Log);

        // Erstregistrierung benötigt eine gültige Kunden-ID vor dem API-Claim.
        if (modus == Betriebsart.Alles && !silent && kundenIdAuswahl == null)
        {
            bool hatApiToken = !string.IsNullOrWhiteSpace(RegistrierungsHelfer.LeseApiToken(cfg));
            if (!hatApiToken)
            {
                int? erfasst = UiDienst.FrageKundenIdZurRegistrierungAb(RegistrierungsHelfer.LeseKundenId(cfg));
                if (erfasst == null)
                {
                    logger.Log("[REGISTRIERUNG][ABBRUCH] Kunden-ID-Eingabe abgebrochen; keine Installation.");
                    return 1;
                }

                RegistrierungsHelfer.SchreibeKundenId(cfg, erfasst.Value);
                logger.Log($"[REGISTRIERUNG] Kunden-ID fuer Erstregistrierung bestaetigt: {erfasst.Value}");
            }
        }

        // Vor der privilegierten Installation muss der PC beim API erfolgreich
        // registriert werden. Scheitert der Claim, wird keine Installation gestartet.
        bool neueRegistrierung =
            modus == Betriebsart.Alles &&
            string.IsNullOrWhiteSpace(RegistrierungsHelfer.LeseApiToken(cfg));
        // neueRegistrierung is read before StelleApiTokenSicherAsync can store a token, so it
        // still tells whether this run is the first registration; later it turns on the release
        // selection. An empty token or any exception here stops the full run with 1.
        if (modus == Betriebsart.Alles)
        {
            try
            {
                using var registrierungsHttp = HttpHelfer.ErzeugeHttpClientMitAuth(cfg);
                string apiToken = await HttpHelfer.StelleApiTokenSicherAsync(registrierungsHttp, cfg, logger.Log);
                if (string.IsNullOrWhiteSpace(apiToken))
                {
                    logger.Log("[INSTALLATION][ABBRUCH] Kein API-Token vorhanden; Vollinstallation nicht gestartet.");
                    return 1;
                }
            }
            catch (Exception installierungsFehler)
            {
                // Only the exception type name is logged, not its message.
                logger.Log($"[INSTALLATION][ABBRUCH] Registrierung fehlgeschlagen: {installierungsFehler.GetType().Name}");
                if (!silent)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Die Registrierung konnte nicht abgeschlossen werden. Bitte Internetverbindung und DRANEBEX-Updateserver pruefen.\r\n\r\nDie Installation wurde nicht gestartet.",
                        "ZalneTor - Registrierung fehlgeschlagen",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
                return 1;
            }
        }

        // From here on, any exception from a mode handler lands in the catch below. It is shown
        // when the run is interactive, appended to a file under the common application data folder
        // and turned into exit code 1.
        try
        {
            // Interaktive Programmauswahl.
            if (modus == Betriebsart.ProgrammInstallation)
            {
                // The program selection is a dialog, so a silent start is rejected with 2.
                if (silent)
                {
                    logger.Log("[PROGRAMME][FEHLER] Interaktiver Modus kann nicht --silent ausgefuehrt werden.");
                    return 2;
                }

                using var form = new ProgrammInstallation.ProgrammInstallationsFormular(cfg, logger);
                System.Windows.Forms.Application.EnableVisualStyles();
                // ShowDialog blocks until the form is closed; its result is ignored and this mode
                // always ends with 0.
                form.ShowDialog();
                return 0;
            }

            // Runs without elevation. The order is: network drive task (failures only logged),
            // online actions, app status upload, telemetry upload, then the updater self-update.
            // Exceptions from the uploads are not caught here and end the run with 1 through the
            // outer catch.
            if (modus == Betriebsart.OnlineCheck)
            {
                try
                {
                    var netzlaufwerkTask = new NetzlaufwerkTaskHelfer(cfg, logger);
                    await netzlaufwerkTask.AusführenAsync(installieren: true, loeschenNachEinmalLauf: true);
                }
                catch (Exception mapFehler)
                {
                    logger.Log($"[TASK][WARN] Netzlaufwerk-Aufgabe beim OnlineCheck nicht geprueft: {mapFehler.GetType().Name}");
                }

                // This code is held back until the uploads and the self-update have run, and it
                // takes priority in the final exit code.
                int rueckgabe = await new OnlineAktionsPruefer(cfg, logger).AusfuehrenAsync();

                await new AppStatusUploader(cfg, logger).AusfuehrenAsync();
                await new TelemetrieUploader(cfg, logger).AusführenAsync();
                logger.Log("[ONLINE][SELFUPDATE] Pruefe auf eine neue ZalneTor-Version.");
                try
                {
                    int selfUpdateRueckgabe = await new NorrefenAktualisierer(cfg, logger).AusführenNurUpdaterAsync(silent, logDatei);
                    if (selfUpdateRueckgabe != 0)
                    {
                        logger.Log($"[ONLINE][SELFUPDATE][FEHLER] Rueckgabecode={selfUpdateRueckgabe}.");
                        logger.Log("[ENDE] OnlineCheck – Selbstupdate-Pruefung fehlgeschlagen.");
                        // A failing online action outranks the self-update: rueckgabe 4 with
                        // self-update code 3 gives 4, while rueckgabe 0 with 3 gives 3.
                        return rueckgabe != 0 ? rueckgabe : selfUpdateRueckgabe;
                    }

                    logger.Log("[ONLINE][SELFUPDATE] Pruefung abgeschlossen.");
                }
                catch (Exception selfUpdateFehler)
                {
                    logger.Log($"[ONLINE][SELFUPDATE][FEHLER] {selfUpdateFehler.GetType().Name}: {selfUpdateFehler.Message}");
                    logger.Log("[ENDE] OnlineCheck – Selbstupdate-Pruefung fehlgeschlagen.");
                    // An exception counts as 1 unless the online actions already returned a
                    // non-zero code, which is returned instead.
                    return rueckgabe != 0 ? rueckgabe : 1;
                }

                logger.Log(rueckgabe == 0
                    ? "[ENDE] OnlineCheck – OK."
                    : $"[ENDE] OnlineCheck – OnlineAktionen-Rueckgabecode={rueckgabe}.");
                return rueckgabe;

            }

            if (modus == Betriebsart.AppStatusUpload)
            {
                // Runs without elevation and returns 0 whenever the upload finishes without
                // throwing.
                await new AppStatusUploader(cfg, logger).AusfuehrenAsync();
                return 0;
            }

            // modus=online-check-task.
            if (modus == Betriebsart.OnlineCheckTask)
            {
                await new OnlineCheckTaskHelfer(cfg, logger).AusfuehrenAsync();
                logger.Log("[ENDE] OnlineCheckTask - OK.");
                return 0;
            }

            // Jeder Vollstart stellt zuerst die Updater-Aufgabe wieder her.
            if (modus == Betriebsart.Alles)
            {
                // A failure here is not caught locally and aborts the full run through the outer
                // catch with 1, unlike the network drive step below, whose failures are only
                // logged.
                var onlineCheckTask = new OnlineCheckTaskHelfer(cfg, logger);
                await onlineCheckTask.AusfuehrenAsync();
            }

            // Bei jedem Vollstart die Netzlaufwerk-Aufgabe pruefen und bei Bedarf neu anlegen.
            if (modus == Betriebsart.Alles)
            {
                try
                {
                    var netzlaufwerkHeal = new NetzlaufwerkTaskHelfer(cfg, logger);
                    await netzlaufwerkHeal.AusführenAsync(installieren: true, loeschenNachEinmalLauf: false);
                }
                catch (Exception healFehler)
                {
                    logger.Log($"[TASK][WARN] Automatische Netzlaufwerk-Aufgabe konnte nicht geprueft werden: {healFehler.GetType().Name}");
                }
            }

            // Explizit: Netzlaufwerk-Task aktualisieren/erneut anlegen, ohne NORREFEN-Release.
            if (modus == Betriebsart.NetzlaufwerkeTask)
            {
                var task = new NetzlaufwerkTaskHelfer(cfg, logger);
                // This is the same helper as in the full run, but called with installieren false.
                await task.AusführenAsync(installieren: false, loeschenNachEinmalLauf: false);
                logger.Log("[ENDE] NetzlaufwerkeTask - OK.");
                return 0;
            }

            // NurUpdater
            if (modus == Betriebsart.NurUpdater)
            {
                // The updater's own return code is passed through unchanged as the exit code.
                int rueckgabe = await new NorrefenAktualisierer(cfg, logger).AusführenNurUpdaterAsync(silent, logDatei);
                logger.Log("[ENDE] NurUpdater – OK.");
                return rueckgabe;
            }

            // Upload läuft in Alles / NurUpload.
            switch (modus)
            {
                case Betriebsart.Alles:
                case Betriebsart.NurUpload:
                {
                    // In a full run the telemetry upload comes before the release update, while
                    // NurUpload stops right after it.
                    await new TelemetrieUploader(cfg, logger).AusführenAsync();
                    if (modus == Betriebsart.NurUpload)
                    {
                        logger.Log("[ENDE] NurUpload – OK.");
                        return 0;
                    }
                    break;
                }
            }

            if (modus == Betriebsart.NurLaufwerke)
            {
                // Runs without elevation, because this mode is excluded from the relaunch at the
                // top.
                await new NetzlaufwerkMapper(cfg, logger).AusführenAsync();
                logger.Log("[ENDE] NurLaufwerke – OK.");
                return 0;
            }

            switch (modus)
            {
                case Betriebsart.Alles:
                case Betriebsart.NurUpdate:
                {
                    // A restricted PC without released folders skips the release entirely. In a
                    // full run the online check task is still started immediately, and then the
                    // run ends with 0.
                    bool releaseEingeschraenkt = RegistrierungsHelfer.LesePcProfil(cfg) == "Eingeschraenkt";
                    string[] freigeschalteteOrdner = RegistrierungsHelfer.LeseErlaubteOrdner(cfg);
                    if (releaseEingeschraenkt && freigeschalteteOrdner.Length == 0)
                    {
                        logger.Log("[RELEASES] Eingeschraenkter PC ohne freigegebene Ordner: NORREFEN-Release und Versionsdialog uebersprungen.");
                        if (modus == Betriebsart.Alles)
                        {
                            var onlineCheckTask = new OnlineCheckTaskHelfer(cfg, logger);
                            await onlineCheckTask.TaskJetztStartenAsync();
                        }
                        return 0;
                    }

                    // Release selection happens only on an interactive run that either asks for it
                    // with --release-auswahl or is the first registration of a full run. For
                    // example, a later interactive full run with a stored token gets no selection.
                    bool releaseAuswahl =
                        !silent &&
                        (HatCliFlag("--release-auswahl") ||
                         (modus == Betriebsart.Alles && neueRegistrierung));

                    int r = await new NorrefenAktualisierer(cfg, logger).AusführenAsync(silent, logDatei, releaseAuswahl);

                    // The online check task is started right away only after a successful full
                    // run.
                    if (modus == Betriebsart.Alles && r == 0)
                    {
                        var onlineCheckTask = new OnlineCheckTaskHelfer(cfg, logger);
                        await onlineCheckTask.TaskJetztStartenAsync();
                    }

                    // --programme-nach-installation opens the program selection after a successful
                    // interactive full run; closing it does not change r.
                    if (modus == Betriebsart.Alles &&
                        r == 0 &&
                        !silent &&
                        HatCliFlag("--programme-nach-installation"))
                    {
                        using var form = new ProgrammInstallation.ProgrammInstallationsFormular(cfg, logger);
                        System.Windows.Forms.Application.EnableVisualStyles();
                        form.ShowDialog();
                    }

                    return r;
                }
                // No current Betriebsart reaches this branch, since every mode other than Alles
                // and NurUpdate returns earlier.
                default:
                    logger.Log("[HINWEIS] Kein passender Modus – OK.");
                    return 0;
            }
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                try { System.Windows.Forms.MessageBox.Show(ex.Message, "NORREFEN Updater – Fehler", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
                catch { }
            }
            try
            {
                // The full exception text, including the stack trace, is appended to a shared file
                // on each failure; errors while writing it are ignored.
                string errorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "norrefen-updater-last-error.log");
                File.AppendAllText(errorPath, ex.ToString() + Environment.NewLine);
            }
            catch { }
            return 1;
        }
    }

    // Prueft, ob ein Flag auf der Kommandozeile angegeben wurde.
    public static bool HatCliFlag(string flag) =>
        Environment.GetCommandLineArgs().Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ermittelt die Betriebsart aus --modus=...
    /// </summary>
    private static Betriebsart ErmittleBetriebsart(string[] args)
    {
        // The first --modus= argument wins. Only a missing argument means Alles: a bare --modus=
        // maps to Ungueltig, and --modus= Nur-Update with spaces around it becomes nur-update.
        string? modusWert = args
            .FirstOrDefault(a => a.StartsWith("--modus=", StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(modusWert))
            return Betriebsart.Alles;

        string rohModus = modusWert.Substring("--modus=".Length).Trim().ToLowerInvariant();

        return rohModus switch
        {
            "alles" => Betriebsart.Alles,
            "nur-upload" => Betriebsart.NurUpload,
            "appstatus-upload" => Betriebsart.AppStatusUpload,
            "nur-update" => Betriebsart.NurUpdate,
            "nur-laufwerke" => Betriebsart.NurLaufwerke,
            "netzlaufwerke-task" => Betriebsart.NetzlaufwerkeTask,
            "nur-updater" => Betriebsart.NurUpdater,
            "programm-installation" => Betriebsart.ProgrammInstallation,
            "programminstallation" => Betriebsart.ProgrammInstallation,
            "online-check" => Betriebsart.OnlineCheck,
            "online-check-task" => Betriebsart.OnlineCheckTask,
            "profil-setzen" => Betriebsart.ProfilSetzen,
            _ => Betriebsart.Ungueltig
        };
    }

    /// <summary>
    /// Ungueltig marks an unrecognised --modus= value, and MainImpl stops on it with 2.
    /// </summary>
    private enum Betriebsart
    {
        Alles,
        NurUpload,
        AppStatusUpload,
        NurUpdate,
        NurLaufwerke,
        NetzlaufwerkeTask,
        NurUpdater,
        ProgrammInstallation,
        OnlineCheck,
        OnlineCheckTask,
        ProfilSetzen,
        Ungueltig
    }

    /// <summary>
    /// Returns null when the process already runs from InstallationsPfad, 0 after starting the
    /// installed copy, and 1 when a different file is already there or any step throws.
    /// </summary>
    private static int? InstalliereAmStandardPfadUndStarteNeu(string[] argumente)
    {
        string aktuell = Path.GetFullPath(SelbstUpdateHelfer.SelbstPfad());
        string ziel = Path.GetFullPath(InstallationsPfad);
        if (string.Equals(aktuell, ziel, StringComparison.OrdinalIgnoreCase)) return null;
        // A silent run shows no message box; it only ends with 1.
        bool silent = HatCliFlag("--silent") || Environment.GetEnvironmentVariable("NORREFEN_SILENT") == "1";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            // An existing file is accepted only if its SHA-256 hash equals this executable's; a
            // different file is left in place and the run ends with 1. Otherwise the file is
            // copied without overwrite, so a file that appears in between makes File.Copy throw
            // and the run end with 1.
            if (File.Exists(ziel))
            {
                using var a = File.OpenRead(ziel); using var b = File.OpenRead(aktuell);
                if (!SHA256.HashData(a).SequenceEqual(SHA256.HashData(b)))
                {
                    if (!silent) System.Windows.Forms.MessageBox.Show("Am Installationsort existiert bereits ein anderer ZalneTor.\r\nDieser wird aus Sicherheitsgruenden nicht direkt ueberschrieben.\r\nBitte die vorhandene Installation ueber den normalen Self-Update-Weg aktualisieren.", "ZalneTor - Installation", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return 1;
                }
            }
            else File.Copy(aktuell, ziel, false);
            // With UseShellExecute false there is no new elevation prompt; the child inherits this
            // process's token, and the passed arguments carry over every flag this process
            // received, including --elevated.
            var psi = new ProcessStartInfo(ziel) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(ziel)! };
            // ArgumentList quotes each entry itself, so no manual quoting is needed here as it is
            // for the elevation relaunch.
            foreach (var a in argumente) if (!string.Equals(a, InstalliertWeiterFlag, StringComparison.OrdinalIgnoreCase)) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(InstalliertWeiterFlag);
            // A null from Process.Start becomes an exception so that the catch reports it and
            // returns 1; disposing the Process object does not stop the started copy.
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("Installierter ZalneTor konnte nicht gestartet werden.");
            return 0;
        }
        catch (Exception ex)
        {
            if (!silent) System.Windows.Forms.MessageBox.Show($"Erstinstallation fehlgeschlagen:\r\n{ex.Message}", "ZalneTor - Installation", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Reads the process command line, not the args given to MainImpl. The first argument that
    /// starts with the key wins, and the rest comes back untrimmed: --profil= Pfiffix gives "
    /// Pfiffix", a bare --kunden-id= gives an empty string, and a missing key gives null.
    /// </summary>
    public static string? LeseCliWert(string keyEq) =>
        Environment.GetCommandLineArgs()
            .FirstOrDefault(a => a.StartsWith(keyEq, StringComparison.OrdinalIgnoreCase))?
            .Substring(keyEq.Length);

    /// <summary>
    /// Maps the value, ignoring case and surrounding spaces, to the two spellings the rest of the
    /// code compares against. Null or any other value gives null, so callers tell an invalid value
    /// from a missing one by also checking the raw argument.
    /// </summary>
    private static string? ParseProfil(string? wert) => wert?.Trim().ToLowerInvariant() switch { "pfiffix" => "PfiffiX", "eingeschraenkt" => "Eingeschraenkt", _ => null };

    /// <summary>
    /// Each ';'-separated entry must be a single folder name. "Daten; Archiv;;" passes, while
    /// "Daten/Alt", ".." or a name containing a character invalid in file names fails, and an empty
    /// list passes. The explicit slash checks hold whatever the platform lists as invalid.
    /// </summary>
    private static bool SindOrdnerGueltig(string roh)
    {
        foreach (string o in roh.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
            if (o == "." || o == ".." || o.Contains('/') || o.Contains('\\') || o.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        return true;
    }

    /// <summary>
    /// Starts from the Config defaults and lets each set environment variable replace one value; an
    /// unset variable keeps the default.
    /// </summary>
    private static Modelle.Config LadeConfig()
    {
        // Defaults, dann ENV überschreibt
        var c = new Modelle.Config();

        // ENV-Überschreibungen (zusätzlich zum CLI-Flag in Main())
        c.BaseUrl = Environment.GetEnvironmentVariable("NORREFEN_BASEURL") ?? c.BaseUrl;
        c.User = Environment.GetEnvironmentVariable("NORREFEN_UPDATER_USER") ?? c.User;
        c.Pass = Environment.GetEnvironmentVariable("NORREFEN_UPDATER_PASS") ?? c.Pass;
        c.ForceRelease = Environment.GetEnvironmentVariable("NORREFEN_FORCE_RELEASE") ?? c.ForceRelease;

        // NORREFEN_SILENT can only switch silent mode on; any value other than "1" leaves the
        // default.
        if ((Environment.GetEnvironmentVariable("NORREFEN_SILENT") ?? "") == "1") c.Silent = true;

        // The threshold must parse with the invariant culture and lie between 0 and 1. "0.25" is
        // taken, while "1.5", "-1", "NaN" or "0,25" keep the default.
        if (double.TryParse(Environment.GetEnvironmentVariable("NORREFEN_CLEANUP_THRESHOLD"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double th) && th >= 0d && th <= 1d)
        {
            c.CleanupAbortThreshold = th;
        }
        // Like silent mode, the force flag can only be switched on here.
        if ((Environment.GetEnvironmentVariable("NORREFEN_CLEANUP_FORCE") ?? "") == "1") c.CleanupForce = true;

        return c;
    }
}
