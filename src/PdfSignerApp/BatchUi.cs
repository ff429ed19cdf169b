/*
 * Two modal WinForms dialogs used before signing. BatchPositionForm lists the caller's FileEntry
 * objects and writes any per-file position picked through the supplied delegate straight into
 * those objects, so the caller reads the results after the dialog returns OK.
 * CertificatePickerForm fills itself from the current user's personal certificate store and keeps
 * the certificates in a list whose indices match the list view rows. It shows the details of the
 * selected certificate and exposes the chosen one through SelectedCertificate.
 * PreselectByThumbprint can be called after construction, because loading already happens in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace PdfSignerApp;

/// <summary>Okno mezikroku hromadného podepsání: soupis souborů, společná pozice,
/// jednotlivě nastavitelná X/Y/rozměr pro vybraný dokument.</summary>
public class BatchPositionForm : Form
{
    /// <summary>
    /// One file in the batch. When HasCustomPosition is false, Page, X, Y, W and H are not shown
    /// and the file uses the common position from the main window.
    /// </summary>
    public class FileEntry
    {
        public string PdfPath = "";
        public string DisplayName = "";
        public bool HasCustomPosition;
        public int Page;
        public float X, Y, W, H;
    }

    /// <summary>
    /// This is the caller's own list, not a copy, so edits made in this form are seen by whoever
    /// built the list.
    /// </summary>
    private readonly List<FileEntry> _files;
    /// <summary>
    /// Receives a PDF path and returns a page and rectangle. When ok is false the entry is left
    /// untouched.
    /// </summary>
    private readonly Func<string, (bool ok, int page, float x, float y, float w, float h)> _pickPosition;
    private readonly ListView listView;

    public BatchPositionForm(List<FileEntry> files,
        Func<string, (bool ok, int page, float x, float y, float w, float h)> pickPosition)
    {
        _files = files;
        _pickPosition = pickPosition;

        Text = "Hromadné podepsání – pozice podpisu";
        Size = new Size(640, 460);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("Segoe UI", 9f);

        var lbl = new Label
        {
            Text = "Všechny soubory se podepíšou na společné pozici nastavené v hlavním okně.\n" +
                   "Pokud chcete u některého souboru jinou pozici, vyberte ho a klikněte na „Upravit pozici“.",
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(8, 6, 8, 0)
        };

        listView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            MultiSelect = false
        };
        listView.Columns.Add("Soubor", 340);
        listView.Columns.Add("Pozice podpisu", 250);
        // Double-clicking a row does the same thing as the edit button.
        listView.DoubleClick += (_, _) => EditSelected();

        var btns = new Panel { Dock = DockStyle.Bottom, Height = 48 };
        var btnEdit = new Button { Text = "Upravit pozici…", Left = 8, Top = 8, Width = 150, Height = 30 };
        var btnReset = new Button { Text = "Zpět na společnou", Left = 166, Top = 8, Width = 150, Height = 30 };
        // With ShowDialog, these DialogResult values close the dialog without a click handler.
        var btnOk = new Button { Text = "Podepsat vše", Left = 400, Top = 8, Width = 130, Height = 30, DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Zrušit", Left = 538, Top = 8, Width = 80, Height = 30, DialogResult = DialogResult.Cancel };

        btnEdit.Click += (_, _) => EditSelected();
        btnReset.Click += (_, _) => ResetSelected();

        btns.Controls.AddRange(new Control[] { btnEdit, btnReset, btnOk, btnCancel });
        // Docking is laid out from the last added control backwards. The label docks top and the
        // panel docks bottom before the Fill list view takes the space left over.
        Controls.Add(listView);
        Controls.Add(btns);
        Controls.Add(lbl);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        RefreshList();
    }

    /// <summary>
    /// Rebuilds every row from _files and stores each entry in Tag. The previous selection is found
    /// again by reference. If keepSelected is null or not found, the first row is selected, or
    /// nothing is selected when the list is empty.
    /// </summary>
    private void RefreshList(FileEntry? keepSelected = null)
    {
        listView.Items.Clear();
        foreach (var f in _files)
        {
            var item = new ListViewItem(f.DisplayName);
            // The 0 format rounds to whole numbers, so page 2 at 36.6, 36 with size 200×130 shows
            // as "str. 2, 37×36, 200×130".
            item.SubItems.Add(f.HasCustomPosition
                ? $"vlastní – str. {f.Page}, {f.X:0}×{f.Y:0}, {f.W:0}×{f.H:0}"
                : "společná (z hlavního okna)");
            item.Tag = f;
            listView.Items.Add(item);
        }

        ListViewItem? toSelect = null;
        if (keepSelected != null)
            foreach (ListViewItem item in listView.Items)
                if (item.Tag == keepSelected) { toSelect = item; break; }
        toSelect ??= listView.Items.Count > 0 ? listView.Items[0] : null;
        if (toSelect != null)
        {
            toSelect.Selected = true;
            toSelect.EnsureVisible();
            // Gives the list focus so the restored selection is active for the keyboard.
            listView.Select();
        }
    }

    private void EditSelected()
    {
        // Does nothing when no row is selected.
        if (listView.SelectedItems.Count == 0) return;
        if (listView.SelectedItems[0].Tag is not FileEntry f) return;
        var res = _pickPosition(f.PdfPath);
        if (res.ok)
        {
            f.HasCustomPosition = true;
            f.Page = res.page;
            f.X = res.x; f.Y = res.y; f.W = res.w; f.H = res.h;
            // Rebuilds the list so the new position text appears and the edited file stays
            // selected.
            RefreshList(f);
        }
    }

    private void ResetSelected()
    {
        if (listView.SelectedItems.Count == 0) return;
        if (listView.SelectedItems[0].Tag is not FileEntry f) return;
        // Only the flag is cleared. The old coordinates stay in the entry but are no longer shown,
        // and the next edit overwrites them.
        f.HasCustomPosition = false;
        RefreshList(f);
    }
}

/// <summary>Dialog pro výběr certifikátu z Windows úložiště se zobrazením detailů.</summary>
public class CertificatePickerForm : Form
{
    /// <summary>
    /// Kept parallel to listView.Items: row i shows _certs[i]. Any sorting or reordering of the
    /// rows would break the index lookups below.
    /// </summary>
    private readonly List<X509Certificate2> _certs = new();
    private readonly ListView listView;
    private readonly TextBox txtDetails;
    public X509Certificate2? SelectedCertificate { get; private set; }

    public CertificatePickerForm()
    {
        Text = "Vyberte certifikát";
        Size = new Size(760, 560);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;

        listView = new ListView
        {
            Dock = DockStyle.Top,
            Height = 220,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            MultiSelect = false
        };
        listView.Columns.Add("Vydán pro", 220);
        listView.Columns.Add("Vydavatel", 200);
        listView.Columns.Add("Platný do", 100);
        listView.Columns.Add("Thumbprint", 140);
        // Reuses the OK handler with null arguments, which is why its EventArgs parameter is
        // nullable.
        listView.DoubleClick += (_, _) => BtnOk_Click(null, null);
        listView.SelectedIndexChanged += ListView_SelectedIndexChanged;

        var lblDetails = new Label
        {
            Text = "Podrobnosti certifikátu:",
            Dock = DockStyle.Top,
            Height = 24,
            Padding = new Padding(6, 4, 0, 0),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };

        txtDetails = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f),
            BackColor = Color.White
        };

        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 45 };
        var btnOk = new Button { Text = "Vybrat", Width = 90, Height = 30, Left = 570, Top = 7 };
        var btnCancel = new Button { Text = "Zrušit", DialogResult = DialogResult.Cancel, Width = 80, Height = 30, Left = 665, Top = 7 };
        btnOk.Click += BtnOk_Click;

        btnPanel.Controls.AddRange(new Control[] { btnOk, btnCancel });

        // As with docking above, the panel docks bottom first, then the list view and the label
        // stack at the top, and the details box fills the rest.
        Controls.Add(txtDetails);
        Controls.Add(lblDetails);
        Controls.Add(listView);
        Controls.Add(btnPanel);

        AcceptButton = btnOk;
        CancelButton = btnCancel;

        LoadCertificates();
    }

    private void LoadCertificates()
    {
        // Opened read-only on the current user's personal store. The using declaration closes the
        // store when the method ends.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        foreach (var cert in store.Certificates)
        {
            // Only certificates with an associated private key are listed.
            if (!cert.HasPrivateKey) continue;

            _certs.Add(cert);
            var item = new ListViewItem(cert.GetNameInfo(X509NameType.SimpleName, false));
            // Passing true returns the issuer's simple name instead of the subject's.
            item.SubItems.Add(cert.GetNameInfo(X509NameType.SimpleName, true));
            item.SubItems.Add(cert.NotAfter.ToShortDateString());
            // Shows the first 12 characters followed by an ellipsis. Math.Min guards against
            // shorter thumbprints.
            item.SubItems.Add(cert.Thumbprint.Substring(0, Math.Min(12, cert.Thumbprint.Length)) + "…");
            listView.Items.Add(item);
        }

        if (listView.Items.Count > 0)
        {
            // Selecting the first row fires SelectedIndexChanged, which fills the details box.
            listView.Items[0].Selected = true;
            listView.Select();
        }
    }

    private void ListView_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (listView.SelectedIndices.Count == 0) { txtDetails.Text = string.Empty; return; }
        // The row index maps directly into _certs because both are filled in the same order.
        var cert = _certs[listView.SelectedIndices[0]];
        txtDetails.Text = BuildDetailsText(cert);
    }

    private static string BuildDetailsText(X509Certificate2 cert)
    {
        var sb = new StringBuilder();
        // Compares calendar dates only. A certificate expiring tomorrow at 08:00 gives 1, and one
        // that expired yesterday gives -1, shown as "před 1 dny". On the expiry day itself the
        // result is 0 and the certificate is shown as valid even after its hour has passed.
        var daysLeft = (cert.NotAfter.Date - DateTime.Today).Days;
        string validity = daysLeft >= 0
            ? $"Platný do {cert.NotAfter:dd.MM.yyyy HH:mm} ({daysLeft} dní)"
            : $"PROŠLÝ – platnost skončila {cert.NotAfter:dd.MM.yyyy HH:mm} (před {-daysLeft} dny)";

        sb.AppendLine($"Vydán pro:        {cert.GetNameInfo(X509NameType.SimpleName, false)}");
        sb.AppendLine($"Vydavatel (CA):   {cert.GetNameInfo(X509NameType.SimpleName, true)}");
        sb.AppendLine();
        sb.AppendLine($"Platnost:         {validity}");
        sb.AppendLine($"Platný od:        {cert.NotBefore:dd.MM.yyyy HH:mm}");
        sb.AppendLine();
        sb.AppendLine($"Sériové číslo:    {cert.SerialNumber}");
        sb.AppendLine($"Thumbprint:       {cert.Thumbprint}");
        sb.AppendLine($"Verze:            {cert.Version}");
        sb.AppendLine($"Algoritmus:       {cert.SignatureAlgorithm.FriendlyName}");
        try
        {
            // Returns null for keys that are not RSA, so no key length line is written. Any
            // exception is swallowed so the rest of the details still appear.
            using var rsa = cert.GetRSAPublicKey();
            if (rsa != null) sb.AppendLine($"Délka klíče:      {rsa.KeySize} bitů (RSA)");
        }
        catch { }
        sb.AppendLine();
        sb.AppendLine("Plný předmět (Subject):");
        sb.AppendLine(cert.Subject);
        sb.AppendLine();
        sb.AppendLine("Plný vydavatel (Issuer):");
        sb.AppendLine(cert.Issuer);

        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.FriendlyName == "Key Usage" || ext.Oid?.FriendlyName == "Enhanced Key Usage")
            {
                sb.AppendLine();
                sb.AppendLine($"{ext.Oid.FriendlyName}:");
                // The true argument requests multi-line formatting of the extension value.
                sb.AppendLine(ext.Format(true));
            }
        }

        return sb.ToString();
    }

    private void BtnOk_Click(object? sender, EventArgs? e)
    {
        // Warns instead of closing when nothing is selected.
        if (listView.SelectedIndices.Count == 0)
        {
            MessageBox.Show("Vyberte prosím certifikát ze seznamu.", "Certifikát", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        SelectedCertificate = _certs[listView.SelectedIndices[0]];
        // Sets the result before Close so ShowDialog returns OK and SelectedCertificate is already
        // filled.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Předvybere certifikát podle thumbprintu (pokud je v seznamu).</summary>
    public void PreselectByThumbprint(string thumbprint)
    {
        // An empty or null thumbprint leaves the default first-row selection in place.
        if (string.IsNullOrEmpty(thumbprint)) return;
        for (int i = 0; i < _certs.Count; i++)
        {
            // Thumbprints are hex strings, so the comparison ignores case. When nothing matches,
            // the current selection stays.
            if (string.Equals(_certs[i].Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                listView.Items[i].Selected = true;
                listView.Items[i].EnsureVisible();
                return;
            }
        }
    }
}
