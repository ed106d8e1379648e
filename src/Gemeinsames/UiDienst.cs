/*
 * Builds the installer's modal Windows Forms dialogs in code and returns what the user entered,
 * with null meaning cancel. Each method creates its form, places its controls at fixed pixel
 * positions, maps Enter and Escape to the accept and cancel buttons, and reads the controls after
 * ShowDialog returns. The using declaration disposes the form when the method ends. The two
 * dialogs that ask for a Kunden-ID validate it in their Weiter click handlers and set
 * DialogResult.OK only after it passes, so their final int.Parse calls only see accepted text. The
 * other dialogs close directly through the buttons' DialogResult and check the input only after
 * the dialog has closed.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ZalneTor.Gemeinsames
{
    public static class UiDienst
    {
        /// <summary>
        /// Result of the profile dialog: KundenId is null for the full profile and a number above 0
        /// for the restricted one.
        /// </summary>
        public sealed record PcProfilAuswahl(string Profil, int? KundenId);

        public static PcProfilAuswahl ZeigePcProfilAuswahl()
        {
            using var form = new Form
            {
                Text = "ZalneTor - PC einrichten",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                Width = 520,
                Height = 285
            };

            var label = new Label
            {
                Left = 15,
                Top = 14,
                Width = 475,
                Height = 45,
                Text = "Welche Art PC wird eingerichtet?\r\nDie Auswahl kann spaeter per Kommandozeile geaendert werden."
            };

            var vollstaendig = new RadioButton
            {
                Left = 18,
                Top = 68,
                Width = 465,
                Text = "PC mit PfiffiX (vollstaendiges NORREFEN-Update)",
                Checked = true
            };

            var reduziert = new RadioButton
            {
                Left = 18,
                Top = 100,
                Width = 465,
                Text = "PC ohne PfiffiX (nur freigegebene NORREFEN-Ordner)"
            };

            var idLabel = new Label
            {
                Left = 38,
                Top = 143,
                Width = 140,
                Height = 24,
                Text = "CSR-Kunden-ID:"
            };

            // Starts out disabled because the full profile is preselected; Aktualisiere enables it
            // together with its two labels.
            var idFeld = new TextBox
            {
                Left = 183,
                Top = 139,
                Width = 130,
                Enabled = false
            };

            var idHinweis = new Label
            {
                Left = 38,
                Top = 174,
                Width = 450,
                Height = 21,
                Text = "Pflichtfeld bei PCs ohne PfiffiX.",
                Enabled = false
            };

            // Ties the enabled state of the ID field and both of its labels to the restricted
            // option. Both radio buttons call it, so it runs on each switch in either direction.
            void Aktualisiere()
            {
                idFeld.Enabled = reduziert.Checked;
                idLabel.Enabled = reduziert.Checked;
                idHinweis.Enabled = reduziert.Checked;
            }
            vollstaendig.CheckedChanged += (_, _) => Aktualisiere();
            reduziert.CheckedChanged += (_, _) => Aktualisiere();

            // Weiter has no DialogResult of its own, so neither a click nor Enter closes the form
            // until the click handler accepts the input; Abbrechen closes the form with Cancel.
            var weiter = new Button { Text = "Weiter", Left = 294, Top = 207, Width = 90 };
            var abbrechen = new Button { Text = "Abbrechen", Left = 390, Top = 207, Width = 100, DialogResult = DialogResult.Cancel };
            weiter.Click += (_, _) =>
            {
                // Only the restricted profile needs an ID: empty, non-numeric, overflowing, zero
                // or negative text shows a warning and leaves the dialog open with the field
                // focused. For the full profile, whatever is in the field is ignored.
                if (reduziert.Checked
                    && (!int.TryParse(idFeld.Text.Trim(), out int idWert) || idWert <= 0))
                {
                    MessageBox.Show(
                        "Bitte eine gueltige CSR-Kunden-ID groesser als 0 eingeben.",
                        "ZalneTor",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    idFeld.Focus();
                    return;
                }
                form.DialogResult = DialogResult.OK;
                form.Close();
            };

            form.Controls.AddRange(new Control[] { label, vollstaendig, reduziert, idLabel, idFeld, idHinweis, weiter, abbrechen });
            form.AcceptButton = weiter;
            form.CancelButton = abbrechen;

            // Abbrechen, Escape and closing the window all give null, which callers can tell apart
            // from either profile.
            if (form.ShowDialog() != DialogResult.OK)
                return null;

            // int.Parse cannot fail here because the click handler already accepted this text; for
            // example ' 42 ' is trimmed to 42.
            return vollstaendig.Checked
                ? new PcProfilAuswahl("PfiffiX", null)
                : new PcProfilAuswahl("Eingeschraenkt", int.Parse(idFeld.Text.Trim()));
        }

        /// <summary>
        /// Zeigt die bisherige CSR-Kunden-ID zur Bestätigung an.
        /// Diese kann vor der Übernahme manuell korrigiert werden.
        /// </summary>
        public static int? FrageKundenIdZurRegistrierungAb(string bisherigeKundenId)
        {
            using var form = new Form
            {
                Text = "ZalneTor - CSR-Kunden-ID bestaetigen",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Width = 475,
                Height = 215,
                MinimizeBox = false,
                MaximizeBox = false
            };

            var label = new Label
            {
                Left = 14,
                Top = 15,
                Width = 430,
                Height = 52,
                Text =
                    "Dieser PC ist noch nicht registriert.\r\n" +
                    "Bitte die CSR-Kunden-ID pruefen oder korrigieren:"
            };

            // Both a stored "0" and null are shown as an empty field, since 0 would be rejected as
            // an ID anyway.
            var feld = new TextBox
            {
                Left = 14,
                Top = 75,
                Width = 425,
                Text = bisherigeKundenId == "0" ? "" : bisherigeKundenId ?? ""
            };

            var weiter = new Button { Left = 244, Top = 120, Width = 90, Text = "Weiter" };
            var abbrechen = new Button { Left = 342, Top = 120, Width = 97, Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            // Uses the same check as the profile dialog, so the form closes with OK only for a
            // whole number above 0.
            weiter.Click += (_, _) =>
            {
                if (!int.TryParse(feld.Text.Trim(), out int kunde) || kunde <= 0)
                {
                    MessageBox.Show(
                        "Bitte eine gueltige CSR-Kunden-ID groesser als 0 eingeben.",
                        "ZalneTor",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    feld.Focus();
                    return;
                }
                form.DialogResult = DialogResult.OK;
                form.Close();
            };

            form.Controls.AddRange(new Control[] { label, feld, weiter, abbrechen });
            form.AcceptButton = weiter;
            form.CancelButton = abbrechen;
            // Focusing the field and selecting its text once the form is visible lets the user
            // overwrite a prefilled ID by just typing.
            form.Shown += (_, _) =>
            {
                feld.Focus();
                feld.SelectAll();
            };

            if (form.ShowDialog() != DialogResult.OK)
                return null;

            // The returned ID may differ from the prefilled value if the user corrected it.
            return int.Parse(feld.Text.Trim());
        }

        /// <summary>
        /// Falls kein API-Token vorhanden ist, bietet diese Anzeige eine minimale
        /// Eingabe des CSR-Installationscodes an.
        /// </summary>
        public static string FrageInstallationscodeAb()
        {
            using var form = new Form
            {
                Text = "ZalneTor - PC registrieren",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Width = 465,
                Height = 190,
                MinimizeBox = false,
                MaximizeBox = false
            };
            var label = new Label
            {
                Left = 14,
                Top = 15,
                Width = 425,
                Height = 48,
                Text = "Fuer diesen PC liegt noch kein API-Token vor.\r\nBitte den CSR-Installationscode eingeben:"
            };
            // Masks the typed code like a password.
            var feld = new TextBox
            {
                Left = 14,
                Top = 73,
                Width = 425,
                UseSystemPasswordChar = true
            };
            // This button closes the dialog with OK directly; the code is not checked inside the
            // dialog.
            var registrieren = new Button { Left = 245, Top = 110, Width = 90, Text = "Registrieren", DialogResult = DialogResult.OK };
            var abbrechen = new Button { Left = 343, Top = 110, Width = 95, Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            form.Controls.AddRange(new Control[] { label, feld, registrieren, abbrechen });
            form.AcceptButton = registrieren;
            form.CancelButton = abbrechen;
            // An empty or whitespace-only code is treated like cancel and gives null; otherwise
            // the code is returned trimmed.
            bool ok = form.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(feld.Text);
            return ok ? feld.Text.Trim() : null;
        }

        // =========================================================
        // Release-Auswahl
        // =========================================================
        public static string ZeigeReleaseAuswahl(string[] releases)
        {
            using var form = new Form
            {
                Text = "NORREFEN-Version wählen",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                Width = 460,
                Height = 360
            };

            var lbl = new Label { Text = "Bitte Version auswählen (neueste oben):", AutoSize = true, Left = 12, Top = 12 };
            var box = new ListBox { Left = 12, Top = 36, Width = 420, Height = 230 };
            // The list shows the entries in array order; the label expects the newest entry to
            // come first.
            box.Items.AddRange(releases.Cast<object>().ToArray());
            // Preselects the first entry so that pressing Enter installs it without a click.
            if (box.Items.Count > 0) box.SelectedIndex = 0;

            var ok = new Button { Text = "Installieren", Left = 232, Width = 95, Top = 280, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Abbrechen", Left = 337, Width = 95, Top = 280, DialogResult = DialogResult.Cancel };

            form.Controls.Add(lbl);
            form.Controls.Add(box);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // If nothing is selected when OK is pressed, the first array entry is returned; Cancel
            // gives null.
            return form.ShowDialog() == DialogResult.OK
                ? (box.SelectedItem?.ToString() ?? releases[0])
                : null;
        }

        // =========================================================
        // Manuelle Versionseingabe
        // =========================================================
        public static string ZeigeManuelleVersionseingabe()
        {
            using var form = new Form
            {
                Text = "NORREFEN-Version eingeben",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                Width = 460,
                Height = 160
            };

            var lbl = new Label { Text = "Keine Release-Liste verfügbar.\r\nVersion manuell eingeben (z. B. NORREFEN-2025.8):", AutoSize = true, Left = 12, Top = 12 };
            var txt = new TextBox { Left = 12, Top = 60, Width = 420 };
            var ok = new Button { Text = "OK", Left = 257, Width = 85, Top = 95, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Abbrechen", Left = 347, Width = 85, Top = 95, DialogResult = DialogResult.Cancel };

            form.Controls.Add(lbl);
            form.Controls.Add(txt);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // Cancel and a blank entry both give null, so callers have one case for no version;
            // any other text is returned trimmed, and its format is not checked.
            return form.ShowDialog() == DialogResult.OK
                ? (string.IsNullOrWhiteSpace(txt.Text) ? null : txt.Text.Trim())
                : null;
        }
    }
}
