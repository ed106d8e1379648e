/*
 * Gathers basic machine data from WMI, network interfaces, the registry and the drive list into a
 * case-insensitive name-to-text dictionary, then either returns that dictionary or maps it into a
 * Systeminformationen XML tree. Every probe runs inside Versuche, so a failing query only leaves
 * its own keys unset and does not abort the rest. Setze keeps only non-blank, trimmed values, and
 * Wert turns missing keys into empty text. The XML builder calls the dictionary builder first,
 * then adds the boot time and the fixed drives through its own queries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Linq;

using Microsoft.Win32;

namespace ZalneTor.Systeminfo
{
    /// <summary>
    /// Erfasst unkritische Basisdaten und liefert sie als XML.
    /// Weitere Felder ergänzt SysteminfoErweiterungen.ErgaenzeTechnischeFelder().
    /// </summary>
    public static class SysteminfoCollector
    {
        /// <summary>
        /// With eingerueckt false, formatting is disabled and the whole tree comes out on one line,
        /// which suits storing it in a single CSV field.
        /// </summary>
        public static String ErzeugeSysteminfoXmlString(Boolean eingerueckt = true)
        {
            return ErzeugeSysteminfoXml().ToString(eingerueckt ? SaveOptions.None : SaveOptions.DisableFormatting);
        }

        public static XElement ErzeugeSysteminfoXml()
        {
            // All mapped values below come from this one collection run; the timestamp and the
            // boot and drive queries further down are taken separately.
            var felder = ErmittleTechnischeCsvFelder();
            var root = new XElement("Systeminformationen",
                new XElement("Quelle", "ZalneTor"),
                new XElement("ErfasstUTC", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));

            // Each child element is created even when its key is missing, because Wert yields an
            // empty string; readers therefore see empty elements, not absent ones.
            root.Add(new XElement("Betriebssystem",
                new XElement("Name", Wert(felder,"WindowsVersion")),
                new XElement("Version", Wert(felder,"WindowsBuild")),
                new XElement("Architektur", Wert(felder,"WindowsArchitektur"))));

            root.Add(new XElement("Hardware",
                new XElement("Prozessor", Wert(felder,"PCProcessor")),
                new XElement("ProzessorTaktMHz", Wert(felder,"PCProcessorTakt")),
                new XElement("Arbeitsspeicher", Wert(felder,"PCArbeitsspeicher"))));

            root.Add(new XElement("Netzwerk",
                new XElement("Computername", Wert(felder,"Computername")),
                new XElement("IPv4", Wert(felder,"PCIPAdresse")),
                new XElement("Gateway", Wert(felder,"PCGateway")),
                new XElement("DomaeneOderArbeitsgruppe", Wert(felder,"Arbeitsgruppe"))));

            root.Add(new XElement("Office",
                new XElement("VersionUndArchitektur", Wert(felder,"OfficeVersion")),
                new XElement("Build", Wert(felder,"OfficeBuild"))));

            root.Add(new XElement("RemoteDesktop",
                new XElement("Port", Wert(felder,"RDPPort"))));

            // -- Erweiterte Inventarisierung ----------------
            // „Letzter Start“
            Versuche(() =>
            {
                // WMI returns the boot time as a DMTF datetime string. Only the first result
                // object is read, and LetzterStartUTC is added only when that string is non-empty,
                // so the element can be missing entirely.
                using var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem");
                using var treffer = searcher.Get();
                foreach (var obj in treffer)
                {
                    using (obj)
                    {
                        var boot = obj["LastBootUpTime"]?.ToString();
                        if (!string.IsNullOrEmpty(boot))
                        {
                            // ToDateTime yields local time, so it is converted to UTC before being
                            // formatted in the round-trip "o" form.
                            var dt = ManagementDateTimeConverter.ToDateTime(boot);
                            root.Add(new XElement("LetzterStartUTC",
                                dt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)));
                        }
                        break;
                    }
                }
            });

            // Laufwerke (Name, GesamtGB, Freier Speicher)
            Versuche(() =>
            {
                var laufwerke = new XElement("Speicher");
                // Only fixed drives that are ready are listed. A drive that throws while being
                // read is skipped by the inner catch, so one bad drive does not drop the whole
                // Speicher node.
                foreach (var drv in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (drv.DriveType != DriveType.Fixed || !drv.IsReady) continue;
                        // Sizes are bytes divided by 2^30, with one decimal and a dot as
                        // separator; for example, 500107862016 bytes gives 465.8.
                        laufwerke.Add(new XElement("Laufwerk",
                            new XElement("Buchstabe", drv.Name),
                            new XElement("GesamtGB", (drv.TotalSize / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture)),
                            new XElement("FreiGB", (drv.AvailableFreeSpace / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture))));
                    }
                    catch { }
                }
                // Speicher is added as an empty element when no drive qualifies; it is missing
                // only if GetDrives itself fails.
                root.Add(laufwerke);
            });

            // Feldwerte als Text-Kinder des Sammelknotens ErweiterteInventarisierung
            root.Add(new XElement("ErweiterteInventarisierung",
                new XElement("LetzterWindowsNeustart", Wert(felder,"LetzterWindowsNeustart")),
                new XElement("WindowsNeustartAusstehend", Wert(felder,"WindowsNeustartAusstehend")),
                new XElement("LetzterWindowsUpdateScan", Wert(felder,"LetzterWindowsUpdateScan")),
                new XElement("SQLServerInstalliert", Wert(felder,"SQLServerInstalliert")),
                new XElement("SQLServerInformationenJson", Wert(felder,"SQLServerInformationen")),
                new XElement("NORREFENPcProfil", Wert(felder,"NORREFENPcProfil")),
                new XElement("PfiffiXInstalliert", Wert(felder,"PfiffiXInstalliert")),
                new XElement("PfiffiXCashInstalliert", Wert(felder,"PfiffiXCashInstalliert")),
                new XElement("SystemlaufwerkFreiGB", Wert(felder,"SystemlaufwerkFreiGB")),
                new XElement("SystemlaufwerkGesamtGB", Wert(felder,"SystemlaufwerkGesamtGB")),
                new XElement("VGAAdapter", Wert(felder,"VGAAdapter")),
                new XElement("Monitore", Wert(felder,"Monitore"))));
            return root;
        }

        /// <summary>
        /// Builds the flat field set that the CSV update also uses; keys are column names compared
        /// without regard to case. Computername and a fallback architecture are set up front, and
        /// the WMI architecture replaces that fallback only if it is non-blank. Each later block
        /// fills its own keys independently, and the dictionary is passed to
        /// SysteminfoErweiterungen.ErgaenzeTechnischeFelder before it is returned.
        /// </summary>
        public static Dictionary<String,String> ErmittleTechnischeCsvFelder()
        {
            var felder = new Dictionary<String,String>(StringComparer.OrdinalIgnoreCase)
            {
                ["Computername"]  = Environment.MachineName,
                ["WindowsArchitektur"] = Environment.Is64BitOperatingSystem ? "64-Bit" : "32-Bit"
            };

            Versuche(() =>
            {
                using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem");
                using var treffer = searcher.Get();
                // Only the first operating-system object is read; the break ends the loop after
                // it.
                foreach (var obj in treffer)
                {
                    using (obj)
                    {
                        Setze(felder, "WindowsVersion", obj["Caption"]?.ToString());
                        Setze(felder, "WindowsBuild", obj["Version"]?.ToString());
                        Setze(felder, "WindowsArchitektur", obj["OSArchitecture"]?.ToString());
                        break;
                    }
                }
            });

            Versuche(() =>
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, MaxClockSpeed FROM Win32_Processor");
                using var treffer = searcher.Get();
                // Processor name and clock speed come from the first Win32_Processor entry only,
                // so later entries are ignored.
                foreach (var obj in treffer)
                {
                    using (obj)
                    {
                        Setze(felder, "PCProcessor", obj["Name"]?.ToString()?.Trim());
                        Setze(felder, "PCProcessorTakt", obj["MaxClockSpeed"]?.ToString());
                        break;
                    }
                }
            });

            Versuche(() =>
            {
                using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory, PartOfDomain, Domain, Workgroup FROM Win32_ComputerSystem");
                using var treffer = searcher.Get();
                foreach (var obj in treffer)
                {
                    using (obj)
                    {
                        // Memory is bytes divided by 2^30, in German number format with a GB
                        // suffix; for example, 17179869184 becomes "16,0 GB". If the value does
                        // not parse, PCArbeitsspeicher stays unset.
                        if (ulong.TryParse(obj["TotalPhysicalMemory"]?.ToString(), out var bytes))
                            Setze(felder, "PCArbeitsspeicher", (bytes / 1073741824.0).ToString("0.0", CultureInfo.GetCultureInfo("de-DE")) + " GB");
                        // A missing PartOfDomain counts as false. A domain member reports its
                        // domain name, anything else reports its workgroup, and both go under the
                        // key Arbeitsgruppe.
                        var domainBetrieb = Convert.ToBoolean(obj["PartOfDomain"] ?? false);
                        Setze(felder, "Arbeitsgruppe", (domainBetrieb ? obj["Domain"] : obj["Workgroup"])?.ToString());
                        break;
                    }
                }
            });

            Versuche(() =>
            {
                // Among running, non-loopback adapters, those with an IPv4 gateway are sorted
                // first, since true orders above false and the sort otherwise keeps the original
                // order. The first of them with a non-loopback IPv4 unicast address wins. If that
                // adapter has no IPv4 gateway, only the address is set.
                var aktiv = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(a => new { Adapter=a, Eigenschaften=a.GetIPProperties() })
                    .OrderByDescending(a => a.Eigenschaften.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                    .FirstOrDefault(a => a.Eigenschaften.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(u.Address)));
                if (aktiv != null)
                {
                    var ip = aktiv.Eigenschaften.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(u.Address));
                    var gateway = aktiv.Eigenschaften.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                    Setze(felder, "PCIPAdresse", ip?.Address.ToString());
                    Setze(felder, "PCGateway", gateway?.Address.ToString());
                }
            });

            Versuche(() =>
            {
                using var schluessel = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
                var wert = schluessel?.GetValue("PortNumber");
                // The port value is converted to an int and back to invariant text. If the key or
                // the value is missing, RDPPort stays unset.
                if (wert != null) Setze(felder, "RDPPort", Convert.ToInt32(wert, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            });

            Versuche(() =>
            {
                // The 64-bit registry view is checked before the 32-bit one. The first view whose
                // ClickToRun key has a non-blank VersionToReport wins and ends the loop.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var u = local.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
                    if (u == null) continue;
                    var version = u.GetValue("VersionToReport")?.ToString() ?? "";
                    var plattform = u.GetValue("Platform")?.ToString() ?? "";
                    if (String.IsNullOrWhiteSpace(version)) continue;
                    // Platform x64 maps to 64-Bit, x86 maps to 32-Bit, and anything else adds no
                    // suffix. So version V on x64 gives OfficeVersion "V (64-Bit)", while
                    // OfficeBuild keeps the plain V.
                    var arch = plattform.Equals("x64", StringComparison.OrdinalIgnoreCase) ? "64-Bit" : plattform.Equals("x86", StringComparison.OrdinalIgnoreCase) ? "32-Bit" : "";
                    Setze(felder, "OfficeVersion", version + (arch.Length > 0 ? " (" + arch + ")" : ""));
                    Setze(felder, "OfficeBuild", version);
                    break;
                }
            });

            SysteminfoErweiterungen.ErgaenzeTechnischeFelder(felder);
            return felder;
        }

        /// <summary>
        /// Missing keys read as empty text, which the XML builder writes as an empty element.
        /// </summary>
        private static String Wert(IReadOnlyDictionary<String,String> felder, String name)
        {
            return felder.TryGetValue(name, out var wert) ? wert : "";
        }

        private static void Setze(IDictionary<String,String> felder, String name, String wert)
        {
            // Null or blank values are ignored rather than stored, so an earlier value for the
            // same key survives, such as the Environment-based architecture. Stored values are
            // trimmed.
            if (!String.IsNullOrWhiteSpace(wert)) felder[name] = wert.Trim();
        }

        /// <summary>
        /// Swallows every exception thrown by the action, so an unavailable WMI class or registry
        /// key costs only that block's remaining keys. Keys set before the failure stay in place.
        /// </summary>
        private static void Versuche(Action arbeit)
        {
            try { arbeit(); }
            catch { }
        }
    }
}
