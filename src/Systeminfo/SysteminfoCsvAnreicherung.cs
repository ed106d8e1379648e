/*
 * Merges freshly collected technical fields and caller-supplied identifiers into an existing
 * semicolon-separated CSV file in place. The file is read into a list of rows, and missing field
 * columns are appended to the header. In every data row, each column named like a field key is
 * overwritten, while other columns keep their values. The result is written to a temporary file
 * that is then moved over the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.VisualBasic.FileIO;

namespace ZalneTor.Systeminfo
{
    public static class SysteminfoCsvAnreicherung
    {
        /// <summary>
        /// A missing file is skipped silently, while a file with no header, or with only a header,
        /// throws InvalidDataException before anything is written. protokoll receives one summary
        /// line after a successful write.
        /// </summary>
        public static void Aktualisiere(
            String csvPfad,
            String machineGuid,
            String kundenId,
            String rustDeskId,
            String updaterVersion,
            String releaseId,
            String pcProfil,
            Action<String> protokoll)
        {
            if (!File.Exists(csvPfad)) return;
            var daten = LeseCsv(csvPfad);
            if (daten.Count == 0)
                throw new InvalidDataException("Systeminfo-CSV enthaelt keine Kopfzeile.");
            if (daten.Count < 2)
                throw new InvalidDataException("Systeminfo-CSV enthaelt keine Datenzeile.");

            var kopf = daten[0];
            // The XML stored in ServiceInfosXml comes from a separate collection run, so the
            // values assigned on the following lines do not appear inside it.
            var felder = SysteminfoCollector.ErmittleTechnischeCsvFelder();
            // These values bypass Setze, so a null or empty argument still overwrites any existing
            // cell, and Quote writes null as an empty field.
            felder["NORREFENPcProfil"] = pcProfil;
            felder["MachineGuid"] = machineGuid;
            felder["FirmenIDCSR"] = kundenId;
            felder["RustDeskID"] = rustDeskId;
            felder["ZalneTorVersion"] = updaterVersion;
            felder["VersionNORREFEN"] = releaseId;
            felder["ServiceInfosXml"] = SysteminfoCollector.ErzeugeSysteminfoXmlString(false);

            foreach (var name in felder.Keys)
            {
                // The match ignores case, so an existing column such as "computername" is reused
                // rather than duplicated. New columns are appended at the end in the dictionary's
                // enumeration order.
                if (!kopf.Any(spalte => spalte.Equals(name, StringComparison.OrdinalIgnoreCase))) kopf.Add(name);
            }

            // gesetzt counts every cell written; for example, 2 data rows and 20 matching columns
            // give 40.
            int gesetzt = 0;
            for (int i = 1; i < daten.Count; i++)
            {
                // Short rows are padded to the header width so that every new column has a cell;
                // longer rows are left as they are.
                var zeile = daten[i];
                while (zeile.Count < kopf.Count) zeile.Add("");
                for (int spalte = 0; spalte < kopf.Count; spalte++)
                {
                    if (felder.TryGetValue(kopf[spalte], out var wert))
                    { zeile[spalte] = wert; gesetzt++; }
                }
            }

            SchreibeCsvAtomar(csvPfad, daten);
            protokoll($"[SYSTEMINFO] Updater hat technische Felder fuer {daten.Count - 1} Datenzeile(n) gesetzt; Feldwerte={gesetzt}; PfiffiX-Fachfelder beibehalten.");
        }

        private static List<List<String>> LeseCsv(String datei)
        {
            var zeilen = new List<List<String>>();
            // The true argument lets the parser detect a byte order mark. Fields may be quoted,
            // and surrounding whitespace is kept.
            using var parser = new TextFieldParser(datei, Encoding.UTF8, true)
            {
                TextFieldType = FieldType.Delimited,
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = false
            };
            parser.SetDelimiters(";");
            while (!parser.EndOfData)
            {
                var felder = parser.ReadFields();
                // Rows that yield no fields are dropped, so daten holds only rows with values.
                if( felder == null || felder.Length == 0)
                    continue;
                zeilen.Add(felder.ToList());
            }
            return zeilen;
        }

        private static void SchreibeCsvAtomar(String datei, IReadOnlyList<List<String>> daten)
        {
            var temp = datei + ".tmp";
            try
            {
                // Writes with a UTF-8 byte order mark and quotes every field, then moves the file
                // over the original in one step. The finally block removes a leftover .tmp file if
                // writing or moving failed.
                using (var writer = new StreamWriter(temp, false, new UTF8Encoding(true)))
                {
                    foreach (var zeile in daten)
                        writer.WriteLine(string.Join(";", zeile.Select(Quote)));
                }
                File.Move(temp, datei, true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        private static String Quote(String wert)
        {
            // Embedded quotes are doubled and null becomes an empty field; for example, a"b is
            // written as "a""b".
            return "\"" + (wert ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
