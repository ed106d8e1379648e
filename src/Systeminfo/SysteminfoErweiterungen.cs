/*
 * Collects technical facts about the local Windows machine into a string dictionary: last boot
 * time, system drive size, video adapters, monitor count, last Windows Update scan, pending
 * restart, SQL Server instances with their service state, and whether PfiffiX or PfiffiXCash
 * .accde files exist under a few folders. Each probe runs inside Versuche, which swallows every
 * exception, so a failing probe only leaves its own keys unset. Values go through Setze, which
 * drops blank values and trims the rest, so a missing key means unknown or empty. Sources are WMI,
 * both registry views, DriveInfo, Screen and a bounded folder scan.
 */
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace ZalneTor.Systeminfo;

public static class SysteminfoErweiterungen
{
    /// <summary>
    /// Fills felder in place. Keys written here overwrite existing entries of the same name, and
    /// all other entries stay untouched.
    /// </summary>
    public static void ErgaenzeTechnischeFelder(IDictionary<string, string> felder)
    {
        Versuche(() =>
        {
            using var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem");
            using var ergebnisse = searcher.Get();
            foreach (ManagementObject betriebssystem in ergebnisse)
            {
                using (betriebssystem)
                {
                    var wert = betriebssystem["LastBootUpTime"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(wert))
                    {
                        var zeitpunkt = ManagementDateTimeConverter.ToDateTime(wert);
                        Setze(felder, "LetzterWindowsNeustart", zeitpunkt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                    }
                    // Only the first operating-system object is read, even when it has no boot
                    // time.
                    break;
                }
            }
        });

        Versuche(() =>
        {
            // The root of the system directory, typically "C:\\", with "C:\\" as the fallback when
            // no root can be derived.
            var laufwerk = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            if (!laufwerk.IsReady)
            {
                return;
            }

            // Dividing by 2^30 gives binary gigabytes; 512,110,190,592 bytes becomes 476.94.
            var gesamtGb = laufwerk.TotalSize / 1_073_741_824d;
            var freiGb = laufwerk.AvailableFreeSpace / 1_073_741_824d;
            Setze(felder, "SystemlaufwerkGesamtGB", gesamtGb.ToString("0.00", CultureInfo.InvariantCulture));
            Setze(felder, "SystemlaufwerkFreiGB", freiGb.ToString("0.00", CultureInfo.InvariantCulture));
            // Unlike the two numeric fields, this summary uses one decimal and the current
            // culture's number format.
            Setze(felder, "SystemLaufwerk", $"{laufwerk.Name} - {gesamtGb:0.0} GB gesamt, {freiGb:0.0} GB frei");
        });

        Versuche(() =>
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            using var ergebnisse = searcher.Get();
            var adapter = new List<string>();
            foreach (ManagementObject video in ergebnisse)
            {
                using (video)
                {
                    var name = video["Name"]?.ToString()?.Trim();
                    // Duplicate names are dropped case-insensitively, keeping the first spelling.
                    // With no adapters the joined text is empty and Setze leaves VGAAdapter unset.
                    if (!string.IsNullOrWhiteSpace(name) && !adapter.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        adapter.Add(name);
                    }
                }
            }

            Setze(felder, "VGAAdapter", string.Join("; ", adapter));
        });

        Versuche(() =>
        {
            var monitore = Screen.AllScreens.Length;
            // The count is stored only in an interactive session and only when at least one screen
            // is found.
            if (Environment.UserInteractive && monitore > 0)
            {
                Setze(felder, "Monitore", monitore.ToString(CultureInfo.InvariantCulture));
            }
        });

        Versuche(() =>
        {
            var letzterScan = ErmittleWindowsUpdateScan();
            Setze(felder, "LetzterWindowsUpdateScan", letzterScan);
        });

        Versuche(() =>
        {
            var neustartAusstehend = IstWindowsNeustartAusstehend();
            Setze(felder, "WindowsNeustartAusstehend", neustartAusstehend ? "1" : "0");
        });

        Versuche(() =>
        {
            var sqlInstanzen = ErmittleSqlInstanzen();
            // With no instances this key is "0" and SQLServerInformationen is not written at all.
            Setze(felder, "SQLServerInstalliert", sqlInstanzen.Count > 0 ? "1" : "0");
            if (sqlInstanzen.Count > 0)
            {
                // Serialized as a JSON array of SqlInstanz objects, ordered by instance name.
                Setze(felder, "SQLServerInformationen", System.Text.Json.JsonSerializer.Serialize(sqlInstanzen));
            }
        });

        Versuche(() =>
        {
            var (pfiffix, kasse) = ErmittleLokalePfiffiInstallationen();
            Setze(felder, "PfiffiXInstalliert", pfiffix ? "1" : "0");
            Setze(felder, "PfiffiXCashInstalliert", kasse ? "1" : "0");
        });
    }

    /// <summary>
    /// Tries the 64-bit registry view, then the 32-bit one, and returns the first value that
    /// parses. Returns null when neither view yields one, which Setze then ignores.
    /// </summary>
    private static string? ErmittleWindowsUpdateScan()
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var schluessel = basis.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Detect");
            var wert = schluessel?.GetValue("LastSuccessTime")?.ToString();
            if (string.IsNullOrWhiteSpace(wert))
            {
                continue;
            }

            // Windows stores the value in UTC without offset; it is reported as local time without
            // offset.
            if (DateTimeOffset.TryParse(wert, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var zeitpunkt))
            {
                // When parsing fails, the loop moves on to the next view instead of returning.
                return zeitpunkt.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        return null;
    }

    /// <summary>
    /// Checks three independent restart markers in order and stops at the first hit. A missing key
    /// simply means that marker is absent.
    /// </summary>
    private static bool IstWindowsNeustartAusstehend()
    {
        using var cbsSchluessel = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        if (cbsSchluessel is not null)
        {
            return true;
        }

        using var updateSchluessel = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        if (updateSchluessel is not null)
        {
            return true;
        }

        using var sessionSchluessel = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
        // The value counts only when it is a multi-string with at least one entry.
        return sessionSchluessel?.GetValue("PendingFileRenameOperations") is string[] eintraege && eintraege.Length > 0;
    }

    /// <summary>
    /// Merges both registry views by instance name, case-insensitively. The 64-bit view comes
    /// first, so its entry wins when a name appears in both.
    /// </summary>
    private static List<SqlInstanz> ErmittleSqlInstanzen()
    {
        var instanzen = new Dictionary<string, SqlInstanz>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var namen = basis.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (namen is null)
            {
                continue;
            }

            foreach (var name in namen.GetValueNames())
            {
                if (instanzen.ContainsKey(name))
                {
                    continue;
                }

                // The value is the internal instance identifier, used as the subkey name for the
                // Setup and CurrentVersion lookups.
                var interneBezeichnung = namen.GetValue(name)?.ToString();
                if (string.IsNullOrWhiteSpace(interneBezeichnung))
                {
                    continue;
                }

                using var setup = basis.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{interneBezeichnung}\Setup");
                using var current = basis.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{interneBezeichnung}\MSSQLServer\CurrentVersion");
                // The default instance runs as service "MSSQLSERVER"; a named instance such as
                // SQLEXPRESS runs as "MSSQL$SQLEXPRESS".
                var dienst = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                    ? "MSSQLSERVER"
                    : $"MSSQL${name}";
                instanzen.Add(name, new SqlInstanz
                {
                    Instanz = name,
                    Dienst = dienst,
                    Edition = setup?.GetValue("Edition")?.ToString(),
                    Version = setup?.GetValue("Version")?.ToString() ?? current?.GetValue("CurrentVersion")?.ToString(),
                    PatchLevel = setup?.GetValue("PatchLevel")?.ToString(),
                    Dienststatus = ErmittleDienststatus(dienst)
                });
            }
        }

        return instanzen.Values.OrderBy(x => x.Instanz, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Queries WMI for the service's state, doubling single quotes so the name stays inside the WQL
    /// literal. Returns the first match, or null when nothing matches or the query throws.
    /// </summary>
    private static string? ErmittleDienststatus(string name)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT State FROM Win32_Service WHERE Name='{name.Replace("'", "''")}'");
            using var ergebnisse = searcher.Get();
            foreach (ManagementObject dienst in ergebnisse)
            {
                using (dienst)
                {
                    return dienst["State"]?.ToString();
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static (bool PfiffiX, bool PfiffiXCash) ErmittleLokalePfiffiInstallationen()
    {
        var pfiffix = false;
        var kasse = false;
        var kandidaten = new[]
        {
            @"C:\CSR",
            @"C:\PfiffiX",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CSR"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CSR")
        };

        // Distinct drops repeated folders, for example when both program-files paths resolve to
        // the same place. Blank or missing folders are skipped.
        foreach (var kandidat in kandidaten.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(kandidat) || !Directory.Exists(kandidat))
            {
                continue;
            }

            // Depth 0 with a maximum of 3 scans the folder plus three levels of subfolders.
            PruefeVerzeichnis(kandidat, 0, 3, ref pfiffix, ref kasse);
            if (pfiffix && kasse)
            {
                break;
            }
        }

        return (pfiffix, kasse);
    }

    /// <summary>
    /// Walks the tree recursively, setting the ref flags when the matching .accde file name is
    /// found. Reparse points are not entered, so junctions and links cannot cause loops. Access or
    /// IO errors abandon only the current subtree.
    /// </summary>
    private static void PruefeVerzeichnis(string verzeichnis, int tiefe, int maxTiefe, ref bool pfiffix, ref bool kasse)
    {
        try
        {
            if ((File.GetAttributes(verzeichnis) & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }

            foreach (var datei in Directory.EnumerateFiles(verzeichnis, "*.accde", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(datei);
                if (name.Equals("PfiffiX.accde", StringComparison.OrdinalIgnoreCase))
                {
                    pfiffix = true;
                }

                if (name.Equals("PfiffiXCash.accde", StringComparison.OrdinalIgnoreCase))
                {
                    kasse = true;
                }
            }

            // At depth 3 the files are still checked, but the scan goes no deeper. Once both flags
            // are set, scanning stops on every level.
            if (tiefe >= maxTiefe || (pfiffix && kasse))
            {
                return;
            }

            foreach (var unterverzeichnis in Directory.EnumerateDirectories(verzeichnis))
            {
                if (pfiffix && kasse)
                {
                    break;
                }

                PruefeVerzeichnis(unterverzeichnis, tiefe + 1, maxTiefe, ref pfiffix, ref kasse);
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Blank or null values never create or overwrite a key; all other values are stored trimmed.
    /// </summary>
    private static void Setze(IDictionary<string, string> felder, string name, string? wert)
    {
        if (!string.IsNullOrWhiteSpace(wert))
        {
            felder[name] = wert.Trim();
        }
    }

    /// <summary>
    /// Runs one probe and discards any exception it throws, so later probes still run.
    /// </summary>
    private static void Versuche(Action arbeit)
    {
        try
        {
            arbeit();
        }
        catch
        {
        }
    }

    private sealed class SqlInstanz
    {
        public string Instanz { get; set; } = "";
        public string Dienst { get; set; } = "";
        public string? Edition { get; set; }
        public string? Version { get; set; }
        public string? PatchLevel { get; set; }
        public string? Dienststatus { get; set; }
    }
}
