/*
 * Main window of a Windows Forms tool that signs PDF files, either one file or a batch, picked by
 * drag and drop or a file dialog. When Word is reported available, Word documents are first
 * converted to PDF. Controls are filled from AppSettings and its active profile, and
 * SaveUiIntoSettings writes them back before each save, profile switch or signing run. Every input
 * lands in _batchFiles: a single entry is signed by SignSingle on a BackgroundWorker, and several
 * entries go through SignBatch, which first collects per-file positions in BatchPositionForm. Both
 * paths build their SignOptions from the current controls through BuildSignOptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PdfSignerApp
{
    /// <summary>
    /// Holds the window's state: the loaded settings, the selected store certificate and the
    /// current input list. Every handler runs on the UI thread except the DoWork bodies of the two
    /// signing workers.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Static initializer, so the Word check runs once, when the type is first used. The result
        /// drives the drop-zone prompt, the open-file filter and whether IsAcceptedFile lets .doc
        /// and .docx through.
        /// </summary>
        private static readonly bool WordAvailable = WordConverter.IsWordAvailable();

        public MainForm()
        {
            // Must run first, because every later step in the constructor reads or writes controls
            // that it creates, and those fields are null until it runs.
            InitializeComponent();

            // ── Ikona aplikace z vestavěného zdroje (fallback na výchozí Windows ikonu) ──
            try
            {
                // Resources are matched by suffix because manifest resource names normally carry
                // the default namespace and folder as a prefix. Array.Find returns null when no
                // name ends with app.ico, and then the default icon stays.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string resName = Array.Find(asm.GetManifestResourceNames(),
                    n => n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
                if (resName != null)
                {
                    using var stream = asm.GetManifestResourceStream(resName);
                    if (stream != null)
                        Icon = new System.Drawing.Icon(stream);
                }
            }
            catch { /* nepodstatné – aplikace poběží i bez ikony */ }

            // ── Verze programu - automaticky z datumu kompilace ──
            var compiled = File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The version shown is the last write time of the executing assembly file, formatted
            // year-month-day, so copying or rebuilding the file changes the displayed version.
            Text = $"Podepisovač PDF – Jan Novák, verze {compiled:yyyy-MM-dd}";

            // ── Omezit výšku okna tak, aby nepřesáhlo pracovní plochu ──
            var wa = Screen.FromControl(this).WorkingArea;
            // Screen.FromControl picks the monitor the form sits on. When the designed height of
            // 830 exceeds that monitor's working area, the form is cut to 20 pixels less than the
            // area: a 768-pixel working area gives a 748-pixel window. MinimumSize still caps how
            // small it can go.
            if (Height > wa.Height)
                Height = wa.Height - 20;

            // Drops anywhere on the form go to the same handlers as the drop-zone panel and its
            // label, which InitializeComponent wires separately.
            AllowDrop = true;
            DragEnter += DropZone_DragEnter;
            DragDrop += DropZone_DragDrop;

            LoadSettingsIntoUi();
            // Replaces the prompt set in InitializeComponent, so Word formats are offered only
            // when the converter reported itself available.
            lblDropZone.Text = WordAvailable
                ? "Přetáhněte sem PDF, DOC nebo DOCX soubory\n(i více najednou pro hromadné podepsání)\nnebo klepněte pro výběr souborů"
                : "Přetáhněte sem PDF soubory k podepsání\n(i více najednou pro hromadné podepsání)\nnebo klepněte pro výběr souborů";

            FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Intercepts closing and offers quit, minimize or cancel.
        /// </summary>
        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Only closes started by the user get the dialog. Closes caused by Windows shutdown,
            // Application.Exit or the task manager pass straight through.
            if (e.CloseReason != CloseReason.UserClosing)
                return;

            // The dialog is built in code. Each button carries a DialogResult that closes the
            // dialog with that value. AcceptButton maps Enter to Quit and CancelButton maps Esc to
            // Cancel, and closing with the title-bar X also yields Cancel.
            using var dlg = new Form
            {
                Text = "Zavřít aplikaci",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false,
                ClientSize = new System.Drawing.Size(360, 130),
                Font = this.Font
            };
            var lbl = new Label { Text = "Chcete aplikaci ukončit, nebo jen minimalizovat do hlavního panelu?", Left = 16, Top = 16, Width = 328, Height = 50, AutoSize = false };
            var btnQuit = new Button { Text = "Ukončit", Left = 16, Top = 78, Width = 100, Height = 30, DialogResult = DialogResult.Yes };
            var btnMinimize = new Button { Text = "Minimalizovat", Left = 124, Top = 78, Width = 110, Height = 30, DialogResult = DialogResult.No };
            var btnCancel = new Button { Text = "Zrušit", Left = 242, Top = 78, Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            dlg.Controls.AddRange(new Control[] { lbl, btnQuit, btnMinimize, btnCancel });
            dlg.AcceptButton = btnQuit;
            dlg.CancelButton = btnCancel;

            // Passing this form as owner lets CenterParent place the dialog over the main window.
            var result = dlg.ShowDialog(this);

            switch (result)
            {
                // Minimize cancels the close and keeps the process and all current input and
                // settings in memory, only sending the window to the taskbar.
                case DialogResult.No:
                    e.Cancel = true;
                    WindowState = FormWindowState.Minimized;
                    break;
                case DialogResult.Cancel:
                    e.Cancel = true;
                    break;
                default:
                    break; // app se skutečně zavře
            }
        }

        /// <summary>
        /// Current input set. SetInputPdf leaves exactly one item; SetInputBatch leaves zero or
        /// more, because failed Word conversions are skipped. PdfPath is the file actually signed,
        /// already converted for Word inputs, while DisplayName keeps the original file name. Count
        /// decides between single and batch signing.
        /// </summary>
        private readonly List<BatchItem> _batchFiles = new();
        /// <summary>
        /// Compared by value with txtOutputPdf.Text, so an output path the user typed or browsed is
        /// never replaced by a new proposal.
        /// </summary>
        private string? _proposedOutputPdf; // výstup navržený k předchozímu vstupu – při změně vstupu se navrhne znovu

        // Stav – profily podpisu a uložené nastavení
        private AppSettings _settings = new();
        /// <summary>
        /// Raised only while RefreshProfileCombo rebuilds the combo. The SelectedIndexChanged
        /// events caused by Clear and by reselection must not save the UI into a profile and reload
        /// it.
        /// </summary>
        private bool _suppressProfileEvents;
        /// <summary>
        /// Certificate from the CurrentUser personal store, either preselected from the saved
        /// thumbprint or chosen in the picker. Only its Thumbprint is persisted and handed to
        /// signing.
        /// </summary>
        private X509Certificate2? _selectedStoreCert;

        /// <summary>
        /// Replaces _settings with the loaded object and pushes it into the controls; it is also
        /// the last step of a reset. Certificate-source values are applied here, and signature
        /// appearance values in LoadProfileIntoUi.
        /// </summary>
        private void LoadSettingsIntoUi()
        {
            _settings = AppSettings.Load();

            // An empty or unrecognised CertSource string falls back to the Windows store option.
            switch (_settings.CertSource)
            {
                case "Pfx": radioPfx.Checked = true; break;
                case "Pkcs11Token": radioToken.Checked = true; break;
                default: radioStore.Checked = true; break;
            }

            txtPfxPath.Text = _settings.PfxPath;
            txtTokenLib.Text = _settings.Pkcs11LibraryPath;
            txtTokenLabel.Text = _settings.TokenCertLabel;

            // An empty thumbprint skips the store lookup entirely. A thumbprint that no longer
            // exists in the store leaves _selectedStoreCert as it was.
            if (!string.IsNullOrEmpty(_settings.StoreThumbprint))
                TryPreselectStoreCertificate(_settings.StoreThumbprint);

            // Setting Checked on a radio that is already checked raises no CheckedChanged, so
            // panel visibility is synced here explicitly whichever radio the settings chose.
            RadioCertSource_CheckedChanged(this, EventArgs.Empty);

            RefreshProfileCombo();
            LoadProfileIntoUi();
        }

        /// <summary>
        /// Copies the signature appearance values from _settings into the controls. It runs after a
        /// profile switch, creation or deletion, and at the end of LoadSettingsIntoUi.
        /// </summary>
        private void LoadProfileIntoUi()
        {
            txtReason.Text = _settings.Reason;
            txtLocation.Text = _settings.Location;
            txtContact.Text = _settings.Contact;
            chkVisible.Checked = _settings.VisibleSignature;
            chkAskPositionOnLoad.Checked = _settings.AskPositionOnLoad;

            // Assigning a NumericUpDown Value outside Minimum..Maximum throws
            // ArgumentOutOfRangeException, so stored values are clamped first. A stored page 0
            // becomes 1, a width of 5 becomes 10, and a negative X becomes 0.
            numPage.Value = Math.Max(numPage.Minimum, Math.Min(numPage.Maximum, _settings.SignPageNumber));
            numX.Value = ClampDecimal(numX, (decimal)_settings.SignX);
            numY.Value = ClampDecimal(numY, (decimal)_settings.SignY);
            numWidth.Value = ClampDecimal(numWidth, (decimal)_settings.SignWidth);
            numHeight.Value = ClampDecimal(numHeight, (decimal)_settings.SignHeight);
            txtSignatureImage.Text = _settings.SignatureImagePath;
            // Maps the stored layout name to the combo index, following the order the items were
            // added in InitializeComponent, and unknown names select index 0. The stored string
            // comes from ImageLayout.ToString() in SaveUiIntoSettings, so these literals must
            // equal the enum member names.
            cmbImageLayout.SelectedIndex = _settings.ImageLayout switch
            {
                "Vlevo" => 0,
                "Vpravo" => 1,
                "Nahore" => 2,
                "Dole" => 3,
                "JenObrazek" => 4,
                _ => 0
            };

            // Grid rows are addressed by fixed index: 0 heading, 1 name, 2 organization, 3
            // location, 4 date and time, 5 algorithm. Rows 3 to 5 get only their checkbox, because
            // their text cells are read-only placeholders that are never read back.
            SetDgvRow(0, _settings.ShowHeading, _settings.HeadingText);
            SetDgvRow(1, _settings.ShowName, _settings.CustomName);
            SetDgvRow(2, _settings.ShowOrganization, _settings.OrganizationText);
            SetDgvCheck(3, _settings.ShowLocation2);
            SetDgvCheck(4, _settings.ShowDateTime);
            SetDgvCheck(5, _settings.ShowAlgorithm);

            chkTimestamp.Checked = _settings.AddTimestamp;
            // A blank stored TSA URL is replaced by the same default address InitializeComponent
            // puts in the box.
            txtTsaUrl.Text = string.IsNullOrWhiteSpace(_settings.TsaUrl) ? "http://timestamp.digicert.com" : _settings.TsaUrl;
        }

        /// <summary>
        /// Used wherever a value comes from outside the control, such as settings or the placement
        /// dialog, so an out-of-range value is pinned to the nearest limit instead of throwing.
        /// </summary>
        private static decimal ClampDecimal(NumericUpDown control, decimal value)
        {
            return Math.Max(control.Minimum, Math.Min(control.Maximum, value));
        }

        /// <summary>
        /// A checkbox cell can hold a bool, a string or an int depending on how it was set. Strings
        /// count as checked when they are "true" (any case) or "1", ints when non-zero, and null or
        /// any other type counts as unchecked.
        /// </summary>
        private bool GetDgvCheck(int row)
        {
            object? v = dgvAppearanceText.Rows[row].Cells["colCheck"].Value;
            return v switch
            {
                bool b => b,
                string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1",
                int i => i != 0,
                _ => false
            };
        }

        /// <summary>
        /// Null and non-string values read as empty, and the result is trimmed, so whitespace-only
        /// custom text counts as empty, meaning automatic.
        /// </summary>
        private string GetDgvText(int row) =>
            (dgvAppearanceText.Rows[row].Cells["colText"].Value as string ?? "").Trim();

        private void SetDgvRow(int row, bool check, string text)
        {
            dgvAppearanceText.Rows[row].Cells["colCheck"].Value = check;
            dgvAppearanceText.Rows[row].Cells["colText"].Value = text;
        }

        private void SetDgvCheck(int row, bool check) =>
            dgvAppearanceText.Rows[row].Cells["colCheck"].Value = check;

        /// <summary>
        /// Looks up the saved certificate in CurrentUser\My. Any exception, such as a store that
        /// cannot be opened, leaves the current selection untouched.
        /// </summary>
        private void TryPreselectStoreCertificate(string thumbprint)
        {
            try
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates are still found, and
                // UpdateSelectedCertLabel then shows their expiry state. With several matches the
                // first one is taken.
                var matching = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (matching.Count > 0)
                {
                    _selectedStoreCert = matching[0];
                    UpdateSelectedCertLabel();
                }
            }
            catch
            {
                // Tichá selhání – certifikát se pak prostě nebude předvybírat.
            }
        }

        /// <summary>
        /// Shows the subject name, the issuer name and the expiry, and colours the label by how
        /// close expiry is.
        /// </summary>
        private void UpdateSelectedCertLabel()
        {
            if (_selectedStoreCert == null)
            {
                lblSelectedCert.Text = "(žádný vybrán)";
                lblSelectedCert.ForeColor = SystemColors.ControlText;
                return;
            }

            // Compares calendar dates only. A certificate whose NotAfter falls today gives 0 days
            // and is still shown as valid with a warning. Yesterday gives -1 and is shown as
            // expired. 30 days left still warns, while 31 shows the normal text.
            var daysLeft = (_selectedStoreCert.NotAfter.Date - DateTime.Today).Days;
            var name = _selectedStoreCert.GetNameInfo(X509NameType.SimpleName, false);
            var issuer = _selectedStoreCert.GetNameInfo(X509NameType.SimpleName, true);

            string expiryText;
            if (daysLeft < 0)
            {
                expiryText = $"⛔ PROŠLÝ – platnost skončila {_selectedStoreCert.NotAfter:dd.MM.yyyy}";
                lblSelectedCert.ForeColor = System.Drawing.Color.FromArgb(200, 0, 0);
            }
            else if (daysLeft <= 30)
            {
                expiryText = $"⚠ Platný do {_selectedStoreCert.NotAfter:dd.MM.yyyy} – zbývá jen {daysLeft} dní!";
                lblSelectedCert.ForeColor = System.Drawing.Color.FromArgb(200, 120, 0);
            }
            else
            {
                expiryText = $"Platný do {_selectedStoreCert.NotAfter:dd.MM.yyyy} ({daysLeft} dní)";
                lblSelectedCert.ForeColor = SystemColors.ControlText;
            }

            lblSelectedCert.Text = $"{name}\nVydavatel: {issuer}\n{expiryText}";
        }

        // ── Profily podpisu ───────────────────────────────────────────────

        private void RefreshProfileCombo()
        {
            // Items are cleared and re-added, which fires SelectedIndexChanged. The flag makes
            // CmbProfile_SelectedIndexChanged ignore those events until the end of this method.
            _suppressProfileEvents = true;
            cmbProfile.Items.Clear();
            foreach (var p in _settings.Profiles)
                cmbProfile.Items.Add(p.Name);
            // When ActiveProfileName matches no item, SelectedIndex stays -1 and the first profile
            // is shown instead. Only the combo changes; _settings.ActiveProfileName keeps its
            // value.
            cmbProfile.SelectedItem = _settings.ActiveProfileName;
            if (cmbProfile.SelectedIndex < 0 && cmbProfile.Items.Count > 0)
                cmbProfile.SelectedIndex = 0;
            // Delete is disabled when only one profile remains, and BtnDeleteProfile_Click repeats
            // the same check.
            btnDeleteProfile.Enabled = _settings.Profiles.Count > 1;
            _suppressProfileEvents = false;
        }

        private void CmbProfile_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_suppressProfileEvents) return;
            // A null selection, as right after Items.Clear, is rejected by the type pattern.
            if (cmbProfile.SelectedItem is not string name) return;

            // Pokud má uživatel rozpracované změny, uložíme je do aktuálního profilu přepnutím na ně.
            SaveUiIntoSettings();
            // SaveUiIntoSettings has already run against the old ActiveProfileName, so the edits
            // in the controls went into the profile being left. Only after that does the active
            // name change and the new profile's values get loaded. Swapping these steps would copy
            // the old values into the new profile.
            _settings.ActiveProfileName = name;
            _settings.Save();
            LoadProfileIntoUi();
        }

        private void BtnNewProfile_Click(object? sender, EventArgs e)
        {
            string? name = PromptProfileName("Nový profil", "Zadejte název nového profilu:", "");
            // PromptProfileName returns null on cancel and trimmed text on OK, so both cancel and
            // a blank name end here.
            if (string.IsNullOrWhiteSpace(name)) return;
            if (_settings.ProfileExists(name))
            {
                MessageBox.Show("Profil s tímto názvem už existuje.", "Nový profil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Saves the current controls into the outgoing profile before AddProfile. Afterwards
            // the combo and controls are rebuilt from whatever _settings then reports as active.
            SaveUiIntoSettings();
            _settings.AddProfile(name);
            _settings.Save();
            RefreshProfileCombo();
            LoadProfileIntoUi();
        }

        /// <summary>
        /// Renames the active profile; a blank or unchanged name does nothing.
        /// </summary>
        private void BtnRenameProfile_Click(object? sender, EventArgs e)
        {
            string current = _settings.ActiveProfileName;
            string? name = PromptProfileName("Přejmenovat profil", "Nový název profilu:", current);
            if (string.IsNullOrWhiteSpace(name) || name == current) return;
            if (_settings.ProfileExists(name))
            {
                MessageBox.Show("Profil s tímto názvem už existuje.", "Přejmenovat profil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both the profile's own Name and ActiveProfileName change, so RefreshProfileCombo can
            // still select the profile by its new name. Control values are unchanged, so they are
            // not reloaded.
            _settings.Active.Name = name;
            _settings.ActiveProfileName = name;
            _settings.Save();
            RefreshProfileCombo();
        }

        /// <summary>
        /// The count guard repeats the disabled-button rule, because the handler can be reached
        /// while the button state is stale.
        /// </summary>
        private void BtnDeleteProfile_Click(object? sender, EventArgs e)
        {
            if (_settings.Profiles.Count <= 1)
            {
                MessageBox.Show("Poslední profil nelze smazat.", "Smazat profil", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"Opravdu smazat profil \"{_settings.ActiveProfileName}\"?", "Smazat profil",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            _settings.DeleteActiveProfile();
            _settings.Save();
            RefreshProfileCombo();
            LoadProfileIntoUi();
        }

        /// <summary>
        /// Modal text prompt. It returns the trimmed text on OK, including unchanged or empty text,
        /// and null on Cancel, Esc or the title-bar X.
        /// </summary>
        private string? PromptProfileName(string title, string prompt, string defaultValue)
        {
            using var dlg = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false,
                ClientSize = new System.Drawing.Size(360, 120),
                Font = this.Font
            };
            var lbl = new Label { Text = prompt, Left = 16, Top = 16, Width = 328, Height = 20, AutoSize = false };
            var txt = new TextBox { Left = 16, Top = 42, Width = 328, Text = defaultValue };
            var ok = new Button { Text = "OK", Left = 176, Top = 78, Width = 80, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Zrušit", Left = 264, Top = 78, Width = 80, DialogResult = DialogResult.Cancel };
            dlg.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
        }

        private void BtnSaveSettings_Click(object? sender, EventArgs e)
        {
            SaveUiIntoSettings();
            _settings.Save();
            MessageBox.Show("Nastavení bylo uloženo.", "Nastavení", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reset persists immediately, so the previous values cannot be recovered after confirming.
        /// </summary>
        private void BtnResetSettings_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show("Opravdu chcete obnovit výchozí nastavení? Aktuální hodnoty budou ztraceny.",
                    "Obnovit výchozí", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // A fresh AppSettings gets one default SignatureProfile added, so at least one profile
            // exists for the combo and for the delete rule.
            _settings = new AppSettings();
            _settings.Profiles.Add(new SignatureProfile());
            _settings.Save();
            // Cleared before reloading because TryPreselectStoreCertificate runs only when a
            // thumbprint is stored. Without a thumbprint, an old selection would otherwise survive
            // the reset.
            _selectedStoreCert = null;
            LoadSettingsIntoUi();
        }

        /// <summary>
        /// Inverse of LoadSettingsIntoUi plus LoadProfileIntoUi. The PFX password and the token PIN
        /// are not copied into settings, so they exist only in their text boxes.
        /// </summary>
        private void SaveUiIntoSettings()
        {
            // These strings must match the switch in LoadSettingsIntoUi. "WindowsStore" reaches
            // the store radio through that switch's default branch.
            _settings.CertSource = radioPfx.Checked ? "Pfx" :
                                   radioToken.Checked ? "Pkcs11Token" : "WindowsStore";
            _settings.PfxPath = txtPfxPath.Text.Trim();
            _settings.StoreThumbprint = _selectedStoreCert?.Thumbprint ?? string.Empty;
            _settings.Pkcs11LibraryPath = txtTokenLib.Text.Trim();
            _settings.TokenCertLabel = txtTokenLabel.Text.Trim();

            _settings.Reason = txtReason.Text.Trim();
            _settings.Location = txtLocation.Text.Trim();
            _settings.Contact = txtContact.Text.Trim();
            _settings.VisibleSignature = chkVisible.Checked;
            _settings.AskPositionOnLoad = chkAskPositionOnLoad.Checked;
            _settings.SignPageNumber = (int)numPage.Value;
            _settings.SignX = (float)numX.Value;
            _settings.SignY = (float)numY.Value;
            _settings.SignWidth = (float)numWidth.Value;
            _settings.SignHeight = (float)numHeight.Value;
            _settings.SignatureImagePath = txtSignatureImage.Text.Trim();
            _settings.ImageLayout = GetSelectedImageLayout().ToString();
            _settings.ShowHeading = GetDgvCheck(0);
            _settings.HeadingText = GetDgvText(0);
            _settings.ShowName = GetDgvCheck(1);
            _settings.CustomName = GetDgvText(1);
            _settings.ShowOrganization = GetDgvCheck(2);
            _settings.OrganizationText = GetDgvText(2);
            _settings.ShowLocation2 = GetDgvCheck(3);
            _settings.ShowDateTime = GetDgvCheck(4);
            _settings.ShowAlgorithm = GetDgvCheck(5);
            _settings.AddTimestamp = chkTimestamp.Checked;
            _settings.TsaUrl = txtTsaUrl.Text.Trim();
        }

        /// <summary>
        /// Inverse of the name-to-index switch in LoadProfileIntoUi. Index -1 or any index not
        /// listed maps to Vlevo.
        /// </summary>
        private ImageLayout GetSelectedImageLayout() => cmbImageLayout.SelectedIndex switch
        {
            1 => ImageLayout.Vpravo,
            2 => ImageLayout.Nahore,
            3 => ImageLayout.Dole,
            4 => ImageLayout.JenObrazek,
            _ => ImageLayout.Vlevo
        };

        /// <summary>
        /// Starts in the folder of the current input, falling back to LastInputDir when there is no
        /// input or it has no directory part.
        /// </summary>
        private void BtnBrowseInput_Click(object? sender, EventArgs e)
        {
            string filter = WordAvailable
                ? "Podporované soubory (*.pdf;*.docx;*.doc)|*.pdf;*.docx;*.doc|PDF soubory (*.pdf)|*.pdf|Word dokumenty (*.docx;*.doc)|*.docx;*.doc"
                : "PDF soubory (*.pdf)|*.pdf";

            using var dlg = new OpenFileDialog
            {
                Filter = filter,
                Title = "Vyberte soubor(y) k podpisu",
                InitialDirectory = !string.IsNullOrEmpty(txtInputPdf.Text)
                    ? Path.GetDirectoryName(txtInputPdf.Text) ?? _settings.LastInputDir
                    : _settings.LastInputDir,
                Multiselect = true
            };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Paths are filtered again for existence and extension, because a typed file name
                // can bypass the filter. One valid file selects single mode, several select batch
                // mode, and none leaves the current input untouched.
                var valid = dlg.FileNames.Where(f => File.Exists(f) && IsAcceptedFile(f)).ToArray();
                if (valid.Length == 1)
                    SetInputPdf(valid[0]);
                else if (valid.Length > 1)
                    SetInputBatch(valid);
            }
        }

        // ── Drag & Drop ───────────────────────────────────────────────────

        private void DropZone_DragEnter(object? sender, DragEventArgs e)
        {
            // The copy effect and the highlight are granted when at least one dropped path has an
            // accepted extension. A mix with unsupported files is therefore accepted here and
            // filtered in DragDrop.
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            {
                var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Any(IsAcceptedFile))
                {
                    e.Effect = DragDropEffects.Copy;
                    dropZone.BackColor = System.Drawing.Color.FromArgb(210, 228, 255);
                    return;
                }
            }
            e.Effect = DragDropEffects.None;
        }

        private void DropZone_DragDrop(object? sender, DragEventArgs e)
        {
            dropZone.BackColor = System.Drawing.Color.FromArgb(245, 249, 255);
            var files = (string[]?)e.Data?.GetData(DataFormats.FileDrop);
            if (files == null) return;
            // File.Exists drops folders and files that vanished between the drag and the drop, and
            // IsAcceptedFile drops unsupported extensions.
            var valid = files.Where(f => File.Exists(f) && IsAcceptedFile(f)).ToArray();
            if (valid.Length == 0) return;
            if (valid.Length == 1) SetInputPdf(valid[0]);
            else SetInputBatch(valid);
        }

        /// <summary>
        /// ToLowerInvariant makes the check case-insensitive, so "Smlouva.PDF" is accepted. Word
        /// extensions pass only when Word was found at startup.
        /// </summary>
        private static bool IsAcceptedFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".pdf" ||
                   (WordAvailable && (ext == ".docx" || ext == ".doc"));
        }

        /// <summary>
        /// Makes path the single input. Word files are converted synchronously on the UI thread,
        /// and path is replaced by the PDF the converter returns.
        /// </summary>
        private void SetInputPdf(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".docx" || ext == ".doc")
            {
                lblDropZone.Text = "⏳ Převádím Word dokument na PDF…";
                lblDropZoneFile.Text = Path.GetFileName(path);
                dropZone.BackColor = System.Drawing.Color.FromArgb(255, 248, 220);
                // Lets the "converting" label and colour paint before the blocking conversion call
                // freezes the message loop.
                Application.DoEvents();
                try
                {
                    path = WordConverter.ConvertToPdf(path);
                }
                catch (Exception ex)
                {
                    // On failure the method returns before touching txtInputPdf, _batchFiles or
                    // the output box.
                    dropZone.BackColor = System.Drawing.Color.FromArgb(255, 220, 220);
                    lblDropZone.Text = "❌ Převod se nezdařil (klepněte pro výběr jiného souboru):";
                    MessageBox.Show($"Nepodařilo se převést Word dokument na PDF:\n\n{ex.Message}", "Chyba konverze", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // This hidden box carries the current input path for ValidateInputs,
            // BtnPickPosition_Click and BuildSignOptions.
            txtInputPdf.Text = path;
            _settings.LastInputDir = Path.GetDirectoryName(path) ?? string.Empty;

            // Replaces any earlier batch with one item, so BtnSign_Click takes the SignSingle
            // path.
            _batchFiles.Clear();
            _batchFiles.Add(new BatchItem { PdfPath = path, DisplayName = Path.GetFileName(path) });

            lblDropZone.Text = "📄 Vybrán soubor (klepněte pro změnu):";
            lblDropZoneFile.Text = Path.GetFileName(path);
            dropZone.BackColor = System.Drawing.Color.FromArgb(232, 245, 232);

            // The output box is overwritten only when it is empty or still holds the previous
            // proposal. For input D:\docs\smlouva.pdf the proposal is
            // D:\docs\smlouva_podepsano.pdf. For a Word input, the converted PDF's folder and name
            // are used.
            if (string.IsNullOrEmpty(txtOutputPdf.Text) || txtOutputPdf.Text == _proposedOutputPdf)
            {
                string dir = Path.GetDirectoryName(path)!;
                string name = Path.GetFileNameWithoutExtension(path);
                txtOutputPdf.Text = _proposedOutputPdf = Path.Combine(dir, name + "_podepsano.pdf");
            }

            if (chkAskPositionOnLoad.Checked)
                BtnPickPosition_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds a batch from several paths, converting Word files one at a time on the UI thread.
        /// </summary>
        private void SetInputBatch(string[] paths)
        {
            _batchFiles.Clear();
            // Counts the Word files only to word the progress message; the conversion itself
            // happens in the loop below.
            int wordCount = paths.Count(p =>
            {
                string e = Path.GetExtension(p).ToLowerInvariant();
                return e == ".doc" || e == ".docx";
            });
            if (wordCount > 0)
            {
                lblDropZone.Text = $"⏳ Převádím {wordCount} Word dokument(ů) na PDF…";
                dropZone.BackColor = System.Drawing.Color.FromArgb(255, 248, 220);
                Application.DoEvents();
            }
            var convertErrors = new List<string>();
            foreach (var p in paths)
            {
                string ext = Path.GetExtension(p).ToLowerInvariant();
                string pdfPath = p;
                if (ext == ".doc" || ext == ".docx")
                {
                    // A failed conversion is recorded and that file is skipped. _batchFiles can
                    // therefore end up shorter than paths, or empty.
                    try { pdfPath = WordConverter.ConvertToPdf(p); }
                    catch (Exception ex) { convertErrors.Add($"{Path.GetFileName(p)}: {ex.Message}"); continue; }
                }
                _batchFiles.Add(new BatchItem { PdfPath = pdfPath, DisplayName = Path.GetFileName(p) });
            }
            // LastInputDir follows the first item's PdfPath, which for a converted Word file is
            // wherever the converter wrote the PDF.
            if (_batchFiles.Count > 0)
                _settings.LastInputDir = Path.GetDirectoryName(_batchFiles[0].PdfPath) ?? string.Empty;

            // The first item's path goes into the hidden input box so the placement dialog has a
            // file to preview. It is empty when every conversion failed.
            txtInputPdf.Text = _batchFiles.Count > 0 ? _batchFiles[0].PdfPath : "";
            txtOutputPdf.Text = "";
            lblDropZone.Text = $"📚 Hromadné podepsání: {_batchFiles.Count} souborů (klepněte pro změnu)";
            // Shows at most three names and then a count: five files show "a.pdf, b.pdf, c.pdf …
            // (+2)".
            lblDropZoneFile.Text = string.Join(", ",
                _batchFiles.Take(3).Select(b => b.DisplayName)) +
                (_batchFiles.Count > 3 ? $" … (+{_batchFiles.Count - 3})" : "");
            dropZone.BackColor = System.Drawing.Color.FromArgb(232, 240, 250);

            if (convertErrors.Count > 0)
            {
                MessageBox.Show($"Některé soubory se nepodařilo převést:\n\n{string.Join("\n", convertErrors)}",
                    "Chyby převodu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // The batch case opens the plain placement dialog on the first file; per-file
            // positions are collected later in SignBatch.
            if (chkAskPositionOnLoad.Checked && _batchFiles.Count > 0)
                BtnPickPosition_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Prefills the save dialog with the current output path so the user can edit it.
        /// </summary>
        private void BtnBrowseOutput_Click(object? sender, EventArgs e)
        {
            using var dlg = new SaveFileDialog
            {
                Filter = "PDF soubory (*.pdf)|*.pdf",
                Title = "Uložit podepsané PDF jako",
                FileName = txtOutputPdf.Text
            };
            if (dlg.ShowDialog() == DialogResult.OK)
                txtOutputPdf.Text = dlg.FileName;
        }

        /// <summary>
        /// Shows the panel of the checked radio and hides the other two, which sit at the same
        /// position in the group box.
        /// </summary>
        private void RadioCertSource_CheckedChanged(object? sender, EventArgs e)
        {
            panelPfx.Visible = radioPfx.Checked;
            panelStore.Visible = radioStore.Checked;
            panelToken.Visible = radioToken.Checked;
        }

        private void BtnBrowsePfx_Click(object? sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "PFX / P12 (*.pfx;*.p12)|*.pfx;*.p12",
                Title = "Vyberte soubor PFX"
            };
            if (dlg.ShowDialog() == DialogResult.OK)
                txtPfxPath.Text = dlg.FileName;
        }

        /// <summary>
        /// The picker is preselected with the current thumbprint, or null when nothing is selected.
        /// The selection changes only on OK with a certificate chosen.
        /// </summary>
        private void BtnPickStoreCert_Click(object? sender, EventArgs e)
        {
            using var picker = new CertificatePickerForm();
            picker.PreselectByThumbprint(_selectedStoreCert?.Thumbprint);
            if (picker.ShowDialog(this) == DialogResult.OK && picker.SelectedCertificate != null)
            {
                _selectedStoreCert = picker.SelectedCertificate;
                UpdateSelectedCertLabel();
            }
        }

        private void BtnBrowseImage_Click(object? sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "Obrázky (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Title = "Vyberte obrázek podpisu / razítka"
            };
            if (dlg.ShowDialog() == DialogResult.OK)
                txtSignatureImage.Text = dlg.FileName;
        }

        private void BtnClearImage_Click(object? sender, EventArgs e)
        {
            txtSignatureImage.Text = string.Empty;
        }

        /// <summary>
        /// Edits the shared position values using a preview of the current input.
        /// </summary>
        private void BtnPickPosition_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtInputPdf.Text) || !File.Exists(txtInputPdf.Text))
            {
                MessageBox.Show("Nejprve vyberte vstupní PDF soubor.",
                    "Chybí vstupní PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Pushes a cell still in edit mode into its Value, so BuildPreviewText sees the last
            // typed text or checkbox state.
            dgvAppearanceText.EndEdit();
            dgvAppearanceText.CommitEdit(DataGridViewDataErrorContexts.Commit);

            using var dlg = new SignaturePlacementForm(
                txtInputPdf.Text,
                pageNumber: (int)numPage.Value,
                x: (float)numX.Value, y: (float)numY.Value,
                width: (float)numWidth.Value, height: (float)numHeight.Value,
                imagePath: txtSignatureImage.Text.Trim(),
                previewText: BuildPreviewText(),
                layout: GetSelectedImageLayout());

            // Returned values are clamped, because the dialog's results may fall outside the
            // NumericUpDown ranges, for example a width below 10.
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                numPage.Value = ClampDecimal(numPage, dlg.ResultPageNumber);
                numX.Value = ClampDecimal(numX, (decimal)dlg.ResultX);
                numY.Value = ClampDecimal(numY, (decimal)dlg.ResultY);
                numWidth.Value = ClampDecimal(numWidth, (decimal)dlg.ResultWidth);
                numHeight.Value = ClampDecimal(numHeight, (decimal)dlg.ResultHeight);
            }
        }

        /// <summary>
        /// Builds the preview text by joining enabled rows with newlines in row order. Heading and
        /// organization are left out when blank, while a blank name shows a placeholder. With
        /// heading "Podepsáno", an empty name and the other rows off, the result is
        /// "Podepsáno\n(jméno z certifikátu)".
        /// </summary>
        private string BuildPreviewText()
        {
            var parts = new List<string>();
            if (GetDgvCheck(0)) { var h = GetDgvText(0); if (!string.IsNullOrWhiteSpace(h)) parts.Add(h); }
            if (GetDgvCheck(1)) { var n = GetDgvText(1); parts.Add(!string.IsNullOrWhiteSpace(n) ? n : "(jméno z certifikátu)"); }
            if (GetDgvCheck(2)) { var o = GetDgvText(2); if (!string.IsNullOrWhiteSpace(o)) parts.Add(o); }
            // The location row ignores its own grid cell and uses the Location metadata field.
            if (GetDgvCheck(3)) { var l = txtLocation.Text.Trim(); if (!string.IsNullOrWhiteSpace(l)) parts.Add(l); }
            // The preview stamps the current time, while the real signature uses the time of
            // signing.
            if (GetDgvCheck(4)) parts.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            if (GetDgvCheck(5)) parts.Add("RSA/SHA-256");
            return string.Join("\n", parts);
        }

        private void BtnSign_Click(object? sender, EventArgs e)
        {
            // The expiry warning covers only the store source with a chosen certificate. PFX and
            // token certificates are not checked here, and the user can still proceed after
            // confirming.
            if (radioStore.Checked && _selectedStoreCert != null)
            {
                var daysLeft = (_selectedStoreCert.NotAfter.Date - DateTime.Today).Days;
                if (daysLeft < 0)
                {
                    var proceed = MessageBox.Show(
                        $"Vybraný certifikát je PROŠLÝ (platnost skončila {_selectedStoreCert.NotAfter:dd.MM.yyyy}).\n\n" +
                        "Podpis takovým certifikátem nemusí být uznán jako platný.\n" +
                        "Opravdu chcete pokračovat?",
                        "Prošlý certifikát", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (proceed != DialogResult.Yes)
                        return;
                }
            }

            // Two or more items go to the batch path. One item, or none, goes to SignSingle, whose
            // ValidateInputs rejects a missing input.
            if (_batchFiles.Count > 1)
                SignBatch();
            else
                SignSingle();
        }

        /// <summary>
        /// Callback that BatchPositionForm calls for one file. It starts from the main form's
        /// current position values, not from that file's earlier custom ones.
        /// </summary>
        private (bool ok, int page, float x, float y, float w, float h) PickPositionForBatchFile(string pdfPath)
        {
            dgvAppearanceText.EndEdit();
            dgvAppearanceText.CommitEdit(DataGridViewDataErrorContexts.Commit);

            using var dlg = new SignaturePlacementForm(
                pdfPath,
                pageNumber: (int)numPage.Value,
                x: (float)numX.Value, y: (float)numY.Value,
                width: (float)numWidth.Value, height: (float)numHeight.Value,
                imagePath: txtSignatureImage.Text.Trim(),
                previewText: BuildPreviewText(),
                layout: GetSelectedImageLayout());

            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                return (true, dlg.ResultPageNumber, dlg.ResultX, dlg.ResultY,
                        dlg.ResultWidth, dlg.ResultHeight);
            }
            // ok=false with zeroed values means the user cancelled; the caller decides what to
            // keep.
            return (false, 0, 0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Validates the input and output paths, then builds options; null from BuildSignOptions
        /// means a message was already shown.
        /// </summary>
        private void SignSingle()
        {
            if (!ValidateInputs()) return;

            var opts = BuildSignOptions();
            if (opts == null)
                return;

            // Settings are persisted before signing, so they survive even when signing fails.
            SaveUiIntoSettings();
            _settings.Save();

            btnSign.Enabled = false;
            progressBar.Style = ProgressBarStyle.Marquee;
            lblStatus.Text = "Podepisuji…";

            // The signing runs off the UI thread, while the button stays disabled and the bar runs
            // in marquee style. An exception thrown by PdfSigner.Sign arrives as args.Error in
            // RunWorkerCompleted, which runs back on the UI thread because the worker was started
            // there.
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += (_, args) =>
            {
                PdfSigner.Sign((SignOptions)args.Argument!);
            };
            // The completion handler restores the button and the progress style in both the
            // success and the error case.
            worker.RunWorkerCompleted += (_, args) =>
            {
                progressBar.Style = ProgressBarStyle.Blocks;
                btnSign.Enabled = true;
                if (args.Error != null)
                {
                    lblStatus.Text = "Chyba.";
                    MessageBox.Show("Podepisování selhalo:\n\n" + args.Error.Message,
                        "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    lblStatus.Text = "Podepsáno úspěšně.";
                    var openResult = MessageBox.Show(
                        $"PDF bylo úspěšně podepsáno:\n\n{opts.OutputPdf}\n\nChcete soubor nyní otevřít?",
                        "Hotovo", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (openResult == DialogResult.Yes)
                    {
                        try
                        {
                            // UseShellExecute opens the signed PDF in the application associated
                            // with .pdf. Any failure only shows a warning.
                            Process.Start(new ProcessStartInfo(opts.OutputPdf) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Soubor se nepodařilo otevřít automaticky:\n" + ex.Message,
                                "Nelze otevřít", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            };
            worker.RunWorkerAsync(opts);
        }

        /// <summary>
        /// Signs every item in _batchFiles, each to its own "_podepsano" file next to its PdfPath.
        /// </summary>
        private void SignBatch()
        {
            // Checked before the position dialog, so the user isn't asked for positions only to be
            // stopped afterwards.
            if (radioStore.Checked && _selectedStoreCert == null)
            {
                MessageBox.Show("Vyberte certifikát z Windows Store.",
                    "Chybí certifikát", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SaveUiIntoSettings();
            _settings.Save();

            // ── Volitelné umístění podpisu pro každý soubor zvlášť ──
            var entries = _batchFiles.Select(b => new BatchPositionForm.FileEntry
            {
                PdfPath = b.PdfPath,
                DisplayName = b.DisplayName,
                HasCustomPosition = b.HasCustomPosition,
                Page = b.Page, X = b.X, Y = b.Y, W = b.W, H = b.H
            }).ToList();

            // BatchPositionForm edits the FileEntry objects in entries, and they are read back by
            // index below, so entries must keep _batchFiles' order and count. Cancel returns after
            // settings were saved but before anything is signed.
            using (var posForm = new BatchPositionForm(entries, PickPositionForBatchFile))
            {
                if (posForm.ShowDialog(this) != DialogResult.OK)
                    return; // uživatel zrušil před samotným podepisováním
            }

            // Custom positions are copied onto the batch items so they remain if the same batch is
            // signed again.
            for (int i = 0; i < _batchFiles.Count; i++)
            {
                _batchFiles[i].HasCustomPosition = entries[i].HasCustomPosition;
                _batchFiles[i].Page = entries[i].Page;
                _batchFiles[i].X = entries[i].X;
                _batchFiles[i].Y = entries[i].Y;
                _batchFiles[i].W = entries[i].W;
                _batchFiles[i].H = entries[i].H;
            }

            // Builds one SignOptions per file from the same controls. txtOutputPdf is ignored in
            // batch mode.
            var jobs = new List<SignOptions>();
            foreach (var file in _batchFiles)
            {
                var opts = BuildSignOptions();
                // BuildSignOptions shows its message and returns null when the certificate source
                // is incomplete, and then the whole batch stops before any file is signed.
                if (opts == null) return;
                opts.InputPdf = file.PdfPath;
                string dir = Path.GetDirectoryName(file.PdfPath)!;
                string name = Path.GetFileNameWithoutExtension(file.PdfPath);
                // For D:\docs\a.pdf the output is D:\docs\a_podepsano.pdf, and a file of that name
                // is passed to PdfSigner as the target.
                opts.OutputPdf = Path.Combine(dir, name + "_podepsano.pdf");
                // Files without a custom position keep the main form's page, X, Y, width and
                // height.
                if (file.HasCustomPosition)
                {
                    opts.SignPageNumber = file.Page;
                    opts.SignX = file.X; opts.SignY = file.Y;
                    opts.SignWidth = file.W; opts.SignHeight = file.H;
                }
                jobs.Add(opts);
            }

            // In block style the bar counts files, so Maximum is the job count and not 100.
            btnSign.Enabled = false;
            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.Minimum = 0;
            progressBar.Maximum = jobs.Count;
            progressBar.Value = 0;
            lblStatus.Text = $"Podepisuji 0 / {jobs.Count}…";

            // Both lists are filled only inside DoWork and read only in RunWorkerCompleted, which
            // runs after DoWork has finished.
            var results = new List<string>();
            var failures = new List<string>();

            var worker = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true };
            // Each job has its own try/catch, so one failing file is recorded and the rest are
            // still signed.
            worker.DoWork += (_, args) =>
            {
                int i = 0;
                foreach (var opts in jobs)
                {
                    try
                    {
                        PdfSigner.Sign(opts);
                        results.Add(Path.GetFileName(opts.OutputPdf));
                    }
                    catch (Exception ex)
                    {
                        failures.Add($"{Path.GetFileName(opts.InputPdf)}: {ex.Message}");
                    }
                    i++;
                    // Reports the number of completed files in the percent slot: the third of
                    // seven reports 3.
                    worker.ReportProgress(i);
                }
            };
            worker.ProgressChanged += (_, args) =>
            {
                // Treats ProgressPercentage as a count: 3 of 7 sets the bar to 3 and the label to
                // "3 / 7". Math.Min keeps the value within Maximum.
                progressBar.Value = Math.Min(args.ProgressPercentage, progressBar.Maximum);
                lblStatus.Text = $"Podepisuji {args.ProgressPercentage} / {jobs.Count}…";
            };
            // Summarises successes and failures and offers to open a folder.
            worker.RunWorkerCompleted += (_, _) =>
            {
                btnSign.Enabled = true;
                lblStatus.Text = $"Hotovo: {results.Count} podepsáno, {failures.Count} chyb.";

                var msg = new System.Text.StringBuilder();
                msg.AppendLine($"Podepsáno úspěšně: {results.Count} z {jobs.Count}");
                if (failures.Count > 0)
                {
                    msg.AppendLine();
                    msg.AppendLine("Nepodařilo se:");
                    foreach (var f in failures) msg.AppendLine("• " + f);
                }
                msg.AppendLine();
                msg.AppendLine("Otevřít výstupní složku?");

                var result = MessageBox.Show(msg.ToString(), "Hromadné podepsání dokončeno",
                    MessageBoxButtons.YesNo, failures.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                if (result == DialogResult.Yes && _batchFiles.Count > 0)
                {
                    try
                    {
                        // Opens only the first item's folder; outputs of items from other folders
                        // are written next to their own inputs.
                        string? dir = Path.GetDirectoryName(_batchFiles[0].PdfPath);
                        Process.Start(new ProcessStartInfo(dir!) { UseShellExecute = true });
                    }
                    catch { }
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Checks that the hidden input path exists and that the output path isn't blank. Whether
        /// the output folder exists is not checked here.
        /// </summary>
        private bool ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(txtInputPdf.Text) || !File.Exists(txtInputPdf.Text))
            {
                MessageBox.Show("Vyberte existující vstupní PDF.", "Chybí vstup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(txtOutputPdf.Text))
            {
                MessageBox.Show("Zadejte cestu k výstupnímu PDF.", "Chybí výstup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies every control into a new SignOptions. For the chosen certificate source it
        /// returns null after a warning when required data is missing.
        /// </summary>
        private SignOptions? BuildSignOptions()
        {
            var opts = new SignOptions
            {
                InputPdf = txtInputPdf.Text.Trim(),
                OutputPdf = txtOutputPdf.Text.Trim(),
                Reason = txtReason.Text.Trim(),
                Location = txtLocation.Text.Trim(),
                Contact = txtContact.Text.Trim(),
                VisibleSignature = chkVisible.Checked,
                SignPageNumber = (int)numPage.Value,
                SignX = (float)numX.Value,
                SignY = (float)numY.Value,
                SignWidth = (float)numWidth.Value,
                SignHeight = (float)numHeight.Value,
                SignatureImagePath = txtSignatureImage.Text.Trim(),
                ImageLayout = GetSelectedImageLayout(),
                ShowHeading = GetDgvCheck(0),
                HeadingText = GetDgvText(0),
                ShowName = GetDgvCheck(1),
                CustomName = GetDgvText(1),
                ShowOrganization = GetDgvCheck(2),
                OrganizationText = GetDgvText(2),
                ShowLocation2 = GetDgvCheck(3),
                ShowDateTime = GetDgvCheck(4),
                ShowAlgorithm = GetDgvCheck(5),
                AddTimestamp = chkTimestamp.Checked,
                TsaUrl = txtTsaUrl.Text.Trim()
            };

            if (radioPfx.Checked)
            {
                opts.Source = CertSource.Pfx;
                opts.PfxPath = txtPfxPath.Text.Trim();
                // The password is taken untrimmed, unlike the other text fields, and the PIN below
                // likewise.
                opts.PfxPassword = txtPfxPassword.Text;
                if (string.IsNullOrEmpty(opts.PfxPath) || !File.Exists(opts.PfxPath))
                {
                    MessageBox.Show("Vyberte platný PFX soubor.", "Chybí certifikát", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }
            else if (radioStore.Checked)
            {
                opts.Source = CertSource.WindowsStore;
                // Only the thumbprint is passed; the certificate object stays in this form.
                opts.StoreThumbprint = _selectedStoreCert?.Thumbprint;
                if (string.IsNullOrEmpty(opts.StoreThumbprint))
                {
                    MessageBox.Show("Vyberte certifikát z Windows Store.", "Chybí certifikát", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }
            else if (radioToken.Checked)
            {
                opts.Source = CertSource.Pkcs11Token;
                opts.Pkcs11LibraryPath = txtTokenLib.Text.Trim();
                opts.TokenPin = txtTokenPin.Text;
                opts.TokenCertLabel = txtTokenLabel.Text.Trim();
                // The token path requires only an existing library file. An empty PIN or label is
                // passed through as is.
                if (string.IsNullOrEmpty(opts.Pkcs11LibraryPath) || !File.Exists(opts.Pkcs11LibraryPath))
                {
                    MessageBox.Show("Zadejte cestu k PKCS#11 DLL ovladači tokenu.", "Chybí knihovna", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }

            return opts;
        }

        // ════════════════════════════════════════════════════════════════
        // UI KONSTRUKCE
        // ════════════════════════════════════════════════════════════════
        private System.ComponentModel.IContainer? components;
        private Label lblOutputPdf;
        /// <summary>
        /// Hidden; it holds the current input PDF path shared by the input setters, the placement
        /// dialog, validation and BuildSignOptions.
        /// </summary>
        private TextBox txtInputPdf;
        private TextBox txtOutputPdf;
        private Button btnBrowseOutput;
        private CheckBox chkAskPositionOnLoad;
        private Panel dropZone;
        private Label lblDropZone;
        private Label lblDropZoneFile;
        private GroupBox grpCertSource;
        private RadioButton radioPfx;
        private RadioButton radioStore;
        private RadioButton radioToken;
        private Panel panelPfx;
        private Label lblPfxPath;
        private Label lblPfxPassword;
        private TextBox txtPfxPath;
        private TextBox txtPfxPassword;
        private Button btnBrowsePfx;
        private Panel panelStore;
        private Button btnPickStoreCert;
        private Label lblSelectedCert;
        private Panel panelToken;
        private Label lblTokenLib;
        private Label lblTokenPin;
        private Label lblTokenLabel;
        private TextBox txtTokenLib;
        private TextBox txtTokenPin;
        private TextBox txtTokenLabel;
        private Button btnBrowseTokenLib;
        private GroupBox grpMeta;
        private Label lblReason;
        private Label lblLocation;
        private Label lblContact;
        private TextBox txtReason;
        private TextBox txtLocation;
        private TextBox txtContact;
        private GroupBox grpAppearanceText;
        /// <summary>
        /// Six fixed rows created in InitializeComponent. Column colCheck holds the include flags,
        /// and colText the custom texts of rows 0 to 2. Rows 3 to 5 have read-only placeholder
        /// texts.
        /// </summary>
        private DataGridView dgvAppearanceText;
        private GroupBox grpVisible;
        private CheckBox chkVisible;
        private Label lblPage;
        private Label lblX;
        private Label lblY;
        private Label lblWidth;
        private Label lblHeight;
        private Label lblSigImage;
        private Label lblImageLayout;
        /// <summary>
        /// Minimum 1 and Maximum 9999 bound every page value assigned through ClampDecimal.
        /// </summary>
        private NumericUpDown numPage;
        private NumericUpDown numX;
        private NumericUpDown numY;
        private NumericUpDown numWidth;
        private NumericUpDown numHeight;
        private Button btnPickPosition;
        private TextBox txtSignatureImage;
        private Button btnBrowseImage;
        private Button btnClearImage;
        private ComboBox cmbImageLayout;
        private GroupBox grpTimestamp;
        private CheckBox chkTimestamp;
        private Label lblTsaUrl;
        private TextBox txtTsaUrl;
        private Button btnSaveSettings;
        private Button btnResetSettings;
        private ComboBox cmbProfile;
        private Button btnNewProfile;
        private Button btnRenameProfile;
        private Button btnDeleteProfile;
        private Label lblProfile;
        private Button btnSign;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Panel mainPanel;

        /// <summary>
        /// Disposes the components container when disposing. Controls created in
        /// InitializeComponent are disposed by the base Form as children.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places every control at absolute pixel coordinates. The left column is at x 12 with
        /// width 480, the right column at x 508 with width 500, and fw is 996. Both columns start
        /// at y 80 and advance by each group's height plus 6, ending at 548 on the left and 574 on
        /// the right. The timestamp group, sign button, progress bar and status label stack from
        /// 574 down to 738, which gives an AutoScrollMinSize of 1020 by 750.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Podepisovač PDF – Jan Novák";
            Size = new System.Drawing.Size(1040, 830);
            MinimumSize = new System.Drawing.Size(900, 500);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 9f);

            mainPanel = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
            Controls.Add(mainPanel);

            int lx = 12, lw = 480, rx = lx + lw + 16, rw = 500;
            int fw = lw + 16 + rw;                         // ← šířka celkového formuláře
            int y;

            y = lx;

            // ── Verze programu se zobrazuje v titulku okna (viz konstruktor) ──

            // ── Profil podpisu (více konfigurací vedle sebe) ──
            lblProfile = new Label { Text = "Profil:", Left = lx, Top = y + 4, Width = 45, AutoSize = false };
            cmbProfile = new ComboBox { Left = lx + 48, Top = y, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbProfile.SelectedIndexChanged += CmbProfile_SelectedIndexChanged;
            btnNewProfile = new Button { Text = "Nový", Left = lx + 274, Top = y - 1, Width = 70, Height = 28 };
            btnRenameProfile = new Button { Text = "Přejmenovat", Left = lx + 348, Top = y - 1, Width = 100, Height = 28 };
            btnDeleteProfile = new Button { Text = "Smazat", Left = lx + 452, Top = y - 1, Width = 80, Height = 28 };
            btnNewProfile.Click += BtnNewProfile_Click;
            btnRenameProfile.Click += BtnRenameProfile_Click;
            btnDeleteProfile.Click += BtnDeleteProfile_Click;
            y += 34;

            btnSaveSettings = new Button { Text = "💾 Uložit nastavení", Left = lx, Top = y, Width = 180, Height = 28 };
            btnResetSettings = new Button { Text = "↺ Obnovit výchozí", Left = lx + 190, Top = y, Width = 180, Height = 28 };
            btnSaveSettings.Click += BtnSaveSettings_Click;
            btnResetSettings.Click += BtnResetSettings_Click;
            y += 34;

            // ─────────────────────────────────────────────────────────────
            // LEVÝ SLOUPEC
            // ─────────────────────────────────────────────────────────────
            int yL = y;
            int yR = y;

            // ── Vstup / výstup ──
            var grpIo = new GroupBox { Text = "Soubory", Left = lx, Top = yL, Width = lw, Height = 200 };
            yL += grpIo.Height + 6;

            dropZone = new Panel
            {
                Left = 8, Top = 18, Width = lw - 16, Height = 90,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = System.Drawing.Color.FromArgb(245, 249, 255),
                AllowDrop = true,
                Cursor = Cursors.Hand
            };
            lblDropZone = new Label
            {
                Text = "Přetáhněte sem PDF soubory k podepsání\n(i více najednou pro hromadné podepsání)\nnebo klepněte pro výběr souborů",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                ForeColor = System.Drawing.Color.FromArgb(100, 120, 160),
                Font = new System.Drawing.Font("Segoe UI", 9.5f),
                AllowDrop = true,
                Cursor = Cursors.Hand
            };
            lblDropZoneFile = new Label
            {
                Text = "",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = DockStyle.Bottom,
                Height = 20,
                ForeColor = System.Drawing.Color.FromArgb(30, 30, 30),
                Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold),
                AutoEllipsis = true
            };
            dropZone.Controls.Add(lblDropZone);
            dropZone.Controls.Add(lblDropZoneFile);
            dropZone.Click += (_, _) => BtnBrowseInput_Click(null, null);
            lblDropZone.Click += (_, _) => BtnBrowseInput_Click(null, null);
            dropZone.DragEnter += DropZone_DragEnter;
            dropZone.DragDrop += DropZone_DragDrop;
            lblDropZone.DragEnter += DropZone_DragEnter;
            lblDropZone.DragDrop += DropZone_DragDrop;

            // Skrytý textbox s cestou ke vstupnímu PDF
            txtInputPdf = new TextBox { Visible = false };

            lblOutputPdf = new Label { Text = "Výstupní PDF:", Left = 8, Top = 118, Width = 90, AutoSize = false };
            txtOutputPdf = new TextBox { Left = 100, Top = 116, Width = lw - 16 - 100 - 34 };
            btnBrowseOutput = new Button { Text = "…", Left = lw - 16 - 30, Top = 115, Width = 30 };
            btnBrowseOutput.Click += BtnBrowseOutput_Click;

            chkAskPositionOnLoad = new CheckBox
            {
                Text = "Po výběru vstupního PDF se hned zeptat na umístění podpisu",
                Left = 8, Top = 150, Width = lw - 16, Height = 34
            };

            grpIo.Controls.AddRange(new Control[] { dropZone, txtInputPdf, lblOutputPdf, txtOutputPdf, btnBrowseOutput, chkAskPositionOnLoad });

            // ── Certifikát ──
            grpCertSource = new GroupBox { Text = "Certifikát", Left = lx, Top = yL, Width = lw, Height = 150 };
            yL += grpCertSource.Height + 6;

            radioStore = new RadioButton { Text = "Windows Store", Left = 8, Top = 18, Width = 130, Checked = true };
            radioPfx = new RadioButton { Text = "PFX soubor", Left = 146, Top = 18, Width = 100 };
            radioToken = new RadioButton { Text = "USB token", Left = 254, Top = 18, Width = 100 };
            radioPfx.CheckedChanged += RadioCertSource_CheckedChanged;
            radioStore.CheckedChanged += RadioCertSource_CheckedChanged;
            radioToken.CheckedChanged += RadioCertSource_CheckedChanged;

            int certPanelW = lw - 8;

            panelPfx = new Panel { Left = 4, Top = 40, Width = certPanelW, Height = 90, Visible = false };
            lblPfxPath = new Label { Text = "PFX soubor:", Left = 4, Top = 6, Width = 80, AutoSize = false };
            txtPfxPath = new TextBox { Left = 86, Top = 4, Width = certPanelW - 86 - 38, ReadOnly = true };
            btnBrowsePfx = new Button { Text = "…", Left = certPanelW - 34, Top = 3, Width = 30 };
            btnBrowsePfx.Click += BtnBrowsePfx_Click;
            lblPfxPassword = new Label { Text = "Heslo:", Left = 4, Top = 38, Width = 80, AutoSize = false };
            txtPfxPassword = new TextBox { Left = 86, Top = 36, Width = 200, UseSystemPasswordChar = true };
            panelPfx.Controls.AddRange(new Control[] { lblPfxPath, txtPfxPath, btnBrowsePfx, lblPfxPassword, txtPfxPassword });

            panelStore = new Panel { Left = 4, Top = 40, Width = certPanelW, Height = 90, Visible = true };
            btnPickStoreCert = new Button { Text = "Vybrat certifikát…", Left = 4, Top = 4, Width = 150 };
            btnPickStoreCert.Click += BtnPickStoreCert_Click;
            lblSelectedCert = new Label { Text = "(žádný vybrán)", Left = 4, Top = 34, Width = certPanelW - 8, Height = 54, AutoSize = false };
            panelStore.Controls.AddRange(new Control[] { btnPickStoreCert, lblSelectedCert });

            panelToken = new Panel { Left = 4, Top = 40, Width = certPanelW, Height = 90, Visible = false };
            lblTokenLib = new Label { Text = "PKCS#11 DLL:", Left = 4, Top = 6, Width = 95, AutoSize = false };
            txtTokenLib = new TextBox { Left = 100, Top = 4, Width = certPanelW - 100 - 38, ReadOnly = true };
            btnBrowseTokenLib = new Button { Text = "…", Left = certPanelW - 34, Top = 3, Width = 30 };
            btnBrowseTokenLib.Click += (_, _) =>
            {
                using var dlg = new OpenFileDialog { Filter = "DLL knihovny (*.dll)|*.dll" };
                if (dlg.ShowDialog() == DialogResult.OK) txtTokenLib.Text = dlg.FileName;
            };
            lblTokenPin = new Label { Text = "PIN:", Left = 4, Top = 38, Width = 40, AutoSize = false };
            txtTokenPin = new TextBox { Left = 46, Top = 36, Width = 110, UseSystemPasswordChar = true };
            lblTokenLabel = new Label { Text = "Label cert.:", Left = 166, Top = 38, Width = 70, AutoSize = false };
            txtTokenLabel = new TextBox { Left = 238, Top = 36, Width = certPanelW - 238 - 4 };
            panelToken.Controls.AddRange(new Control[] { lblTokenLib, txtTokenLib, btnBrowseTokenLib, lblTokenPin, txtTokenPin, lblTokenLabel, txtTokenLabel });

            grpCertSource.Controls.AddRange(new Control[] { radioStore, radioPfx, radioToken, panelStore, panelPfx, panelToken });

            // ── Metadata podpisu ──
            grpMeta = new GroupBox { Text = "Metadata podpisu (uložená v PDF)", Left = lx, Top = yL, Width = lw, Height = 100 };
            yL += grpMeta.Height + 6;

            lblReason = new Label { Text = "Důvod:", Left = 8, Top = 22, Width = 55, AutoSize = false };
            txtReason = new TextBox { Left = 66, Top = 20, Width = 150 };
            lblLocation = new Label { Text = "Místo:", Left = 226, Top = 22, Width = 45, AutoSize = false };
            txtLocation = new TextBox { Left = 274, Top = 20, Width = lw - 16 - 274 };
            lblContact = new Label { Text = "Kontakt:", Left = 8, Top = 56, Width = 55, AutoSize = false };
            txtContact = new TextBox { Left = 66, Top = 54, Width = lw - 16 - 66 };

            grpMeta.Controls.AddRange(new Control[] { lblReason, txtReason, lblLocation, txtLocation, lblContact, txtContact });

            // ─────────────────────────────────────────────────────────────
            // PRAVÝ SLOUPEC
            // ─────────────────────────────────────────────────────────────

            // ── Text ve vizuálním podpisu (tabulka) ──
            grpAppearanceText = new GroupBox { Text = "Text zobrazený v podpisu", Left = rx, Top = yR, Width = rw, Height = 250 };
            yR += grpAppearanceText.Height + 6;

            var lblHint = new Label
            {
                Text = "Vlastní text: ponechejte prázdné = bere se automaticky z certifikátu/systému",
                Left = 8, Top = 32, Width = rw - 16, AutoSize = false,
                ForeColor = System.Drawing.Color.FromArgb(80, 80, 80),
                Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Italic)
            };

            dgvAppearanceText = new DataGridView
            {
                Left = 8, Top = 56, Width = rw - 16, Height = 182,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.Fixed3D,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                Font = new System.Drawing.Font("Segoe UI", 9f)
            };

            var colCheck = new DataGridViewCheckBoxColumn
            {
                HeaderText = "Vložit",
                Width = 50,
                Name = "colCheck",
                TrueValue = true,
                FalseValue = false,
                IndeterminateValue = false
            };
            var colName = new DataGridViewTextBoxColumn
            {
                HeaderText = "Druh",
                Width = 150,
                Name = "colName",
                ReadOnly = true
            };
            var colText = new DataGridViewTextBoxColumn
            {
                HeaderText = "Vlastní text (prázdné = automaticky)",
                Width = rw - 16 - 50 - 150 - 4,
                Name = "colText"
            };

            dgvAppearanceText.Columns.AddRange(new DataGridViewColumn[] { colCheck, colName, colText });

            dgvAppearanceText.Rows.Add(new object[] { true, "Nadpis", "Elektronicky podepsáno" });
            dgvAppearanceText.Rows.Add(new object[] { true, "Vlastní jméno (CN)", "" });
            dgvAppearanceText.Rows.Add(new object[] { true, "Organizace (O)", "Střední škola Příkladov" });
            dgvAppearanceText.Rows.Add(new object[] { true, "Místo", "(automaticky z pole Místo vlevo)" });
            dgvAppearanceText.Rows.Add(new object[] { true, "Čas", "(automaticky – čas podpisu)" });
            dgvAppearanceText.Rows.Add(new object[] { true, "Algoritmus podpisu", "(automaticky – RSA/SHA-256)" });

            // Zamknout buňky Místo, Čas a Algoritmus (jsou automatické)
            foreach (int autoRow in new[] { 3, 4, 5 })
            {
                var cell = dgvAppearanceText.Rows[autoRow].Cells["colText"];
                cell.ReadOnly = true;
                cell.Style.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
                cell.Style.ForeColor = System.Drawing.Color.FromArgb(130, 130, 130);
                cell.Style.Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Italic);
            }
            // Vlastnost název – šedý pozadí
            foreach (DataGridViewRow dgRow in dgvAppearanceText.Rows)
            {
                dgRow.Cells["colName"].Style.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
                dgRow.Cells["colName"].Style.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            }

            grpAppearanceText.Controls.AddRange(new Control[] { lblHint, dgvAppearanceText });

            // ── Viditelný podpis ──
            grpVisible = new GroupBox { Text = "Umístění a obrázek podpisu", Left = rx, Top = yR, Width = rw, Height = 232 };
            yR += grpVisible.Height + 6;

            chkVisible = new CheckBox
            {
                Text = "Přidat viditelný podpis",
                Left = 8, Top = 20, Checked = true
            };

            lblPage = new Label { Text = "Stránka:", Left = 8, Top = 50, AutoSize = false, Width = 55 };
            numPage = new NumericUpDown { Left = 64, Top = 48, Width = 55, Minimum = 1, Maximum = 9999, Value = 1 };

            lblX = new Label { Text = "X:", Left = 128, Top = 50, AutoSize = false, Width = 16 };
            numX = new NumericUpDown { Left = 146, Top = 48, Width = 60, Minimum = 0, Maximum = 9999, Value = 36 };

            lblY = new Label { Text = "Y:", Left = 212, Top = 50, AutoSize = false, Width = 16 };
            numY = new NumericUpDown { Left = 230, Top = 48, Width = 60, Minimum = 0, Maximum = 9999, Value = 36 };

            lblWidth = new Label { Text = "Šířka:", Left = 8, Top = 80, AutoSize = false, Width = 55 };
            numWidth = new NumericUpDown { Left = 64, Top = 78, Width = 60, Minimum = 10, Maximum = 9999, Value = 200 };

            lblHeight = new Label { Text = "Výška:", Left = 140, Top = 80, AutoSize = false, Width = 55 };
            numHeight = new NumericUpDown { Left = 196, Top = 78, Width = 60, Minimum = 10, Maximum = 9999, Value = 130 };

            btnPickPosition = new Button { Text = "📍 Vybrat umístění na náhledu PDF…", Left = 8, Top = 112, Width = rw - 16, Height = 28 };
            btnPickPosition.Click += BtnPickPosition_Click;

            lblSigImage = new Label { Text = "Obrázek:", Left = 8, Top = 150, AutoSize = false, Width = 60 };
            txtSignatureImage = new TextBox { Left = 70, Top = 148, Width = rw - 16 - 70 - 68, ReadOnly = true };
            btnBrowseImage = new Button { Text = "…", Left = rw - 16 - 64, Top = 147, Width = 30 };
            btnBrowseImage.Click += BtnBrowseImage_Click;
            btnClearImage = new Button { Text = "✕", Left = rw - 16 - 30, Top = 147, Width = 30 };
            btnClearImage.Click += BtnClearImage_Click;

            lblImageLayout = new Label { Text = "Umístění obrázku vůči textu:", Left = 8, Top = 184, AutoSize = false, Width = 180 };
            cmbImageLayout = new ComboBox { Left = 8, Top = 204, Width = rw - 16, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbImageLayout.Items.AddRange(new object[] { "Vlevo od textu", "Vpravo od textu", "Nad textem", "Pod textem", "Jen obrázek (bez textu)" });
            cmbImageLayout.SelectedIndex = 0;

            grpVisible.Controls.AddRange(new Control[]
            {
                chkVisible,
                lblPage, numPage, lblX, numX, lblY, numY, lblWidth, numWidth, lblHeight, numHeight,
                btnPickPosition,
                lblSigImage, txtSignatureImage, btnBrowseImage, btnClearImage,
                lblImageLayout, cmbImageLayout
            });

            // ── Časové razítko ──
            int yBottom = Math.Max(yL, yR);
            grpTimestamp = new GroupBox { Text = "Časové razítko (TSA)", Left = lx, Top = yBottom, Width = fw, Height = 60 };
            yBottom += grpTimestamp.Height + 10;

            chkTimestamp = new CheckBox { Text = "Přidat TSA razítko", Left = 8, Top = 22 };
            lblTsaUrl = new Label { Text = "TSA URL:", Left = 160, Top = 24, AutoSize = false, Width = 65 };
            txtTsaUrl = new TextBox { Left = 228, Top = 22, Width = fw - 16 - 228, Text = "http://timestamp.digicert.com" };
            grpTimestamp.Controls.AddRange(new Control[] { chkTimestamp, lblTsaUrl, txtTsaUrl });

            // ── Tlačítko Podepsat ──
            y = yBottom;
            btnSign = new Button
            {
                Text = "Podepsat PDF",
                Left = lx, Top = y,
                Width = fw, Height = 36,
                BackColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold)
            };
            btnSign.Click += BtnSign_Click;
            y += 42;

            progressBar = new ProgressBar { Left = lx, Top = y, Width = fw, Height = 16 };
            y += 22;
            lblStatus = new Label { Text = "", Left = lx, Top = y, Width = fw, AutoSize = false };
            y += 30;

            mainPanel.Controls.AddRange(new Control[]
            {
                lblProfile, cmbProfile, btnNewProfile, btnRenameProfile, btnDeleteProfile,
                btnSaveSettings, btnResetSettings,
                grpIo, grpCertSource, grpMeta,
                grpAppearanceText, grpVisible, grpTimestamp,
                btnSign, progressBar, lblStatus
            });

            mainPanel.AutoScrollMinSize = new System.Drawing.Size(fw + lx * 2, y + lx);
        }

        /// <summary>
        /// One batch input. Page, X, Y, W and H are meaningful only when HasCustomPosition is true.
        /// They are copied back from BatchPositionForm entries in SignBatch.
        /// </summary>
        private sealed class BatchItem
        {
            /// <summary>
            /// Set by BatchPositionForm. When false, the file is signed at the main form's shared
            /// position.
            /// </summary>
            public bool HasCustomPosition;
            public int Page;
            public float X;
            public float Y;
            public float W;
            public float H;
            public string PdfPath = "";
            public string DisplayName = "";
        }
    }
}
