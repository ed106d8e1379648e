/*
 * Replaces the program's own executable with a new file by handing the work to a separate process.
 * StarteSelbstUpdate copies the running executable into the temp folder, starts that copy with
 * --selfreplace, the target path, the new path and an optional --log path, and then ends the
 * current process. In the helper process, SelbstErsetzenMain reads those arguments, backs up the
 * target and retries copying the new file over it until the copy holds or the attempts run out,
 * reporting the outcome as an exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZalneTor.Gemeinsames
{
    public static class SelbstUpdateHelfer
    {
        /// <summary>
        /// Prefers Environment.ProcessPath and falls back to the main module's file name when that
        /// is null.
        /// </summary>
        public static string SelbstPfad()
        {
            return Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule.FileName;
        }

        /// <summary>
        /// Resolves both paths to full paths, drops trailing backslashes and compares them ignoring
        /// case, so 'C:\App\' and 'c:\app' count as equal; relative inputs resolve against the
        /// current directory.
        /// </summary>
        public static bool PfadeGleich(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        public static void StarteSelbstUpdate(string neueExe, string zielExe, Action<string> log, string logDateiPfad = null)
        {
            string quellePfad = SelbstPfad();
            // The helper runs from a copy rather than from the target, so the target can be
            // overwritten while the helper runs; the GUID suffix keeps helper copies from
            // colliding.
            string helperPfad = Path.Combine(Path.GetTempPath(), "norrefen-selfreplace-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(quellePfad, helperPfad, true);
            // The paths are quoted so that spaces survive, and the helper strips the quotes again;
            // the order flag, target, new file matches the positions SelbstErsetzenMain reads.
            string argumente = $"--selfreplace \"{zielExe}\" \"{neueExe}\"";
            if (!string.IsNullOrWhiteSpace(logDateiPfad))
                argumente += " --log \"" + logDateiPfad + "\"";

            ProcessStartInfo psi = new ProcessStartInfo(helperPfad, argumente)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            log("[SELFUPDATE] Starte Helper: " + helperPfad);
            Process.Start(psi);
            // Exiting right after the start releases this process's hold on its executable, which
            // the helper's copy needs; no code after this call runs.
            Environment.Exit(0);
        }

        /// <summary>
        /// Interner Helfer-Modus. Aufruf: --selfreplace &lt;zielExe&gt; &lt;neueExe&gt; [--log &lt;pfad&gt;]
        ///
        /// Robustheit/Diagnose:
        /// - 30 Versuche im Abstand von 200ms.
        /// - Kopie vorher sichern (Ziel.exe.bak).
        /// - Prüft Ergebnis: Ziel existiert, Größe > 0.
        /// - Optionales Log mit Zeitstempel (nach --log).
        /// - Gibt ExitCode:
        ///     0 = OK
        ///     2 = ungültige Args
        ///     3 = neue EXE fehlt
        ///     5 = Ersetzen ist gescheitert (nach allen Versuchen)
        ///     9 = unhandled
        /// </summary>
        public static int SelbstErsetzenMain(string[] args)
        {
            // Read before the try block, so even an unhandled failure can still be logged to the
            // file.
            string logPath = LeseArgWert(args, "--log"); // kann null sein
            void Log(string m) => SchreibeLog(logPath, m);

            try
            {
                // args[0] is the --selfreplace flag, so three entries are the minimum; a --log
                // pair comes after them and is found by LeseArgWert.
                if (args.Length < 3)
                {
                    Log("[SELFUPDATE][FEHLER] Args fehlen. Erwartet: --selfreplace <zielExe> <neueExe> [--log <pfad>]");
                    return 2;
                }

                var zielExe = args[1].Trim('"');
                var neueExe = args[2].Trim('"');

                Log($"[SELFUPDATE] START ziel='{zielExe}' neu='{neueExe}'");

                if (string.IsNullOrWhiteSpace(zielExe) || string.IsNullOrWhiteSpace(neueExe))
                {
                    Log("[SELFUPDATE][FEHLER] Ziel oder Neu ist leer.");
                    return 2;
                }

                if (!System.IO.File.Exists(neueExe))
                {
                    Log("[SELFUPDATE][FEHLER] Neue EXE existiert nicht: " + neueExe);
                    return 3;
                }

                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(zielExe)!);

                // Backup vorher (best effort)
                var bakPath = zielExe + ".bak";

                Exception lastEx = null;
                bool bakAngelegt = false;

                const int maxTries = 30; // ~6s bei 200ms
                const int delayMs = 200;

                // Each failed attempt is followed by a 200 ms pause, so 30 attempts wait about 6 s
                // for the exiting process to release the target.
                for (int attempt = 1; attempt <= maxTries; attempt++)
                {
                    try
                    {
                        // The backup is taken until one copy succeeds, so a later attempt never
                        // replaces it with a target that a failed replace copy partly wrote.
                        if (!bakAngelegt && System.IO.File.Exists(zielExe))
                        {
                            // Backup anlegen (überschreibt vorhandenes .bak)
                            try { System.IO.File.Copy(zielExe, bakPath, true); bakAngelegt = true; } catch { /* ignore */ }
                        }

                        // Ersetzung
                        System.IO.File.Copy(neueExe, zielExe, true);

                        // Ergebnis prüfen
                        try { System.IO.File.SetLastWriteTimeUtc(zielExe, DateTime.UtcNow); } catch { /* ignore */ }

                        // A zero-length result is thrown as an IOException, so it counts as a
                        // failed attempt and is retried like a locked file.
                        long len = new System.IO.FileInfo(zielExe).Length;
                        if (len <= 0) throw new System.IO.IOException("Ziel-EXE hat 0 Bytes nach Copy.");

                        Log($"[SELFUPDATE] OK ersetzt. Bytes={len}. Versuch={attempt}/{maxTries}");

                        // final: temporäre neue EXE wegräumen (best effort)
                        try { System.IO.File.Delete(neueExe); } catch { /* ignore */ }

                        return 0;
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        // Only attempts 1, 5, 10, 15, 20, 25 and 30 are logged, so thirty failures
                        // leave seven lines; lastEx still keeps the newest error for the final
                        // message.
                        if (attempt == 1 || attempt == maxTries || (attempt % 5) == 0)
                            Log($"[SELFUPDATE] Retry {attempt}/{maxTries}: {ex.GetType().Name}: {ex.Message}");
                    }

                    Thread.Sleep(delayMs);
                }

                Log($"[SELFUPDATE][FEHLER] Nach {maxTries} Versuchen nicht ersetzt. Letzter Fehler: {lastEx?.Message}");
                return 5;
            }
            catch (Exception ex)
            {
                Log($"[SELFUPDATE][FEHLER] Unhandled: {ex}");
                return 9;
            }
        }

        /// <summary>
        /// Accepts '--log=path' as well as '--log path', matches the key ignoring case and strips
        /// quotes; the first match wins, and a missing key or a key without a following value gives
        /// null.
        /// </summary>
        private static string LeseArgWert(string[] args, string key)
        {
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i] ?? "";
                if (a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring((key + "=").Length).Trim('"');

                if (string.Equals(a, key, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                        return (args[i + 1] ?? "").Trim('"');
                }
            }
            return null;
        }

        private static void SchreibeLog(string logPath, string message)
        {
            // Only the file line gets this timestamp; the console gets the bare message.
            var ts = DateTime.Now.ToString("HH:mm:ss");

            // 1) immer Console (falls mal headless ausgeführt wird)
            try { Console.WriteLine(message); } catch { /* ignore */ }

            // 2) optional in Datei
            if (string.IsNullOrWhiteSpace(logPath))
                return;

            // File logging failures are swallowed, so logging never changes the helper's exit
            // code.
            try
            {
                var dir = System.IO.Path.GetDirectoryName(logPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    System.IO.Directory.CreateDirectory(dir);

                System.IO.File.AppendAllText(logPath, $"[{ts}] {message}{Environment.NewLine}");
            }
            catch { /* ignore */ }
        }
    }
}
