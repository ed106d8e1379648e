/*
 * Reads and writes the per-user settings kept under cfg.RegPath, minus its first four characters:
 * PC profile, allowed folders, release ID, API token, machine GUID and customer ID. Every method
 * cuts RegPath directly, so it must be at least four characters long. A null or shorter path
 * throws before the registry is touched. StelleMachineGuidSicher and StelleFirmenIdDranebexSicher
 * seed the values HttpHelfer later reads. SchreibeKundenId must store a positive ID before the
 * server assignment check can run.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using ZalneTor.Modelle;

namespace ZalneTor.Gemeinsames
{
    public static class RegistrierungsHelfer
    {
        public static string LesePcProfil(Config cfg)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Registry.CurrentUser.OpenSubKey(subpath, false);
            // Only a stored value equal to "Eingeschraenkt", ignoring case, selects that profile.
            // A missing key, missing value or any other text yields the other profile.
            return string.Equals(key?.GetValue("NORREFENPcProfil")?.ToString(),
                                 "Eingeschraenkt",
                                 StringComparison.OrdinalIgnoreCase)
                ? "Eingeschraenkt"
                : "PfiffiX";
        }

        public static bool IstProfilGespeichert(Config cfg)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Registry.CurrentUser.OpenSubKey(subpath, false);
            // Checks only that the value exists. An empty string or a non-string value also counts
            // as saved.
            return key?.GetValue("NORREFENPcProfil") != null;
        }

        public static void SchreibePcProfil(Config cfg, string profil, string erlaubteOrdner = null)
        {
            // The profile must match one of the two names exactly, case included, and is validated
            // before anything is written.
            if (profil != "PfiffiX" && profil != "Eingeschraenkt")
                throw new ArgumentException("Ungueltiges PC-Profil.");

            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Registry.CurrentUser.CreateSubKey(subpath);
            key.SetValue("NORREFENPcProfil", profil, Microsoft.Win32.RegistryValueKind.String);
            // A null folder list leaves any stored list untouched. An empty string overwrites it.
            if (erlaubteOrdner != null)
                key.SetValue("NORREFENErlaubteOrdner", erlaubteOrdner, Microsoft.Win32.RegistryValueKind.String);
        }

        public static string[] LeseErlaubteOrdner(Config cfg)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Registry.CurrentUser.OpenSubKey(subpath, false);
            var raw = key?.GetValue("NORREFENErlaubteOrdner")?.ToString() ?? "";
            // Each entry must be a single folder name, not a path. For example, "a; ..;b/c; a ;C"
            // yields a and C: ".." and "b/c" are dropped, and the second "a" is a duplicate.
            // Duplicates are compared ignoring case.
            return raw
                .Split(';').Select(x => x.Trim()).Where(x => x.Length > 0)
                .Where(x => x != "." && x != ".." && x.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0)
                .Where(x => !x.Contains('/') && !x.Contains('\\'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static string LeseReleaseId(Config cfg)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            // CurrentUser takes precedence over LocalMachine. Errors and blank values fall through
            // to the next hive, and the result is an empty string when neither has a value. The
            // result is sent as releaseId during registration.
            try
            {
                using var rk = Registry.CurrentUser.OpenSubKey(subpath);
                var v = rk?.GetValue(cfg.RegValue)?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }
            try
            {
                using var rk = Registry.LocalMachine.OpenSubKey(subpath);
                var v = rk?.GetValue(cfg.RegValue)?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }
            return "";
        }

        public static void SchreibeReleaseId(Config cfg, string releaseId)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            // Each hive is written independently. A failure in one, such as missing write access
            // to LocalMachine, is swallowed and does not stop the other.
            try
            {
                using var rk = Registry.CurrentUser.CreateSubKey(subpath);
                rk.SetValue(cfg.RegValue, releaseId, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
            try
            {
                using var rk = Registry.LocalMachine.CreateSubKey(subpath);
                rk.SetValue(cfg.RegValue, releaseId, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
        }

        public static string LeseApiToken(Config cfg)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Registry.CurrentUser.OpenSubKey(subpath);
            // Uses the same value name as HttpHelfer, so for a RegPath longer than four characters
            // a token stored here is found by StelleApiTokenSicherAsync.
            return key?.GetValue("ApiToken")?.ToString();
        }

        public static void SchreibeApiToken(Config cfg, string token)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Registry.CurrentUser.CreateSubKey(subpath);
            key.SetValue("ApiToken", token);
        }

        public static string LeseMachineGuidFuerProgrammInstallation(Config cfg)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subpath, false);
            // Reads only the CurrentUser copy written by StelleMachineGuidSicher. The result is
            // trimmed, and a missing value gives an empty string.
            return key?.GetValue("MachineGuid")?.ToString()?.Trim() ?? "";
        }

        public static string LeseKundenId(Config cfg)
        {
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            // Read where SchreibeKundenId and StelleFirmenIdDranebexSicher write it, whatever the hive.
            using var key = Registry.CurrentUser.OpenSubKey(subpath);
            // Returns null when the value is absent. A stored DWORD comes back as its decimal
            // text.
            return key?.GetValue("FirmenIDCSR")?.ToString();
        }

        public static void SchreibeKundenId(Config cfg, int kundenId)
        {
            // Zero and negative IDs are rejected. The assignment check in HttpHelfer also requires
            // an ID above 0.
            if (kundenId <= 0)
                throw new ArgumentOutOfRangeException(nameof(kundenId), "DRANEBEX-Kunden-ID muss groesser als 0 sein.");

            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');
            using var key = Registry.CurrentUser.CreateSubKey(subpath);
            key.SetValue("FirmenIDCSR", kundenId, Microsoft.Win32.RegistryValueKind.DWord);
        }

        public static void StelleMachineGuidSicher(Config cfg, Action<string> log)
        {
            // The key is always created under CurrentUser, whatever the hive in RegPath.
            var subpath = cfg.RegPath.Substring(4).TrimStart('\\');

            using var tgtCu = Registry.CurrentUser.CreateSubKey(subpath, true);
            var cur = tgtCu.GetValue("MachineGuid") as string;
            // A stored value that is empty or only whitespace counts as missing and is replaced.
            if (!string.IsNullOrEmpty(cur?.Trim()))
            {
                log("MachineGuid bereits vorhanden (HKCU).");
                return;
            }

            string machineGuid = null;
            try
            {
                // The 64-bit view is tried first so a 32-bit process gets the native value. The
                // 32-bit view is the fallback.
                using var k64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                              .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = (k64?.GetValue("MachineGuid") as string)?.Trim();
            }
            catch { }

            if (string.IsNullOrEmpty(machineGuid))
            {
                try
                {
                    using var k32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                                                  .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    machineGuid = (k32?.GetValue("MachineGuid") as string)?.Trim();
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(machineGuid))
            {
                tgtCu.SetValue("MachineGuid", machineGuid, Microsoft.Win32.RegistryValueKind.String);
                log("MachineGuid aus HKLM übernommen → HKCU gesetzt.");
            }
            else
            {
                // When neither view yields a GUID, two markers record the failure. The second
                // holds local time as a 14-digit yyyyMMddHHmmss stamp. No MachineGuid value is
                // written in that case.
                tgtCu.SetValue("MachineGuidNichtAuslesbar", "1", Microsoft.Win32.RegistryValueKind.String);
                tgtCu.SetValue("MachineGuidFehlerZeit", DateTime.Now.ToString("yyyyMMddHHmmss"), Microsoft.Win32.RegistryValueKind.String);
                log("HKLM\\SOFTWARE\\Microsoft\\Cryptography\\MachineGuid nicht lesbar – Marker gesetzt.");
            }
        }

        public static void StelleFirmenIdDranebexSicher(Config cfg, Action<string> log)
        {
            var basePath = cfg.RegPath.Substring(4).TrimStart('\\');

            using var tgt = Registry.CurrentUser.CreateSubKey(basePath, true);
            // Creates the value as DWORD 0 only when it is absent. An existing value of any type
            // is left alone. Because 0 fails HttpHelfer's positive-ID test, the server assignment
            // check stays skipped until SchreibeKundenId stores a real ID.
            if (tgt.GetValue("FirmenIDCSR") == null)
            {
                tgt.SetValue("FirmenIDCSR", 0, Microsoft.Win32.RegistryValueKind.DWord);
                log("FirmenIDCSR (REG_DWORD=0) angelegt.");
            }
            else log("FirmenIDCSR bereits vorhanden – unverändert.");
        }
    }
}
