/*
 * Drives MainForm and its dialogs without user input. Private controls are reached by reflection,
 * a protected drag-and-drop handler is invoked directly, and a timer closes other open forms after
 * the certificate picker's accept click. Settings are redirected to a temporary folder before each
 * test builds a form.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PdfSignerApp.Tests;

public class MainFormTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test isolates its settings before
    /// building a form.
    /// </summary>
    public MainFormTests() => TestSupport.IsolateSettings();

    /// <summary>
    /// Walks the nested controls depth-first, each parent before its children, so the asserts can
    /// search controls inside containers.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

    [Fact]
    public void Start_ShowsSavedActiveProfile()
    {
        var settings = AppSettings.Load();
        // The GUID keeps the profile name unique, because all tests of a run share one settings
        // folder.
        settings.AddProfile("Smlouvy " + System.Guid.NewGuid().ToString("N"));
        settings.Reason = "Schválení smlouvy";
        settings.SignX = 123;
        settings.Save();

        // The form loads the saved settings on construction; the asserts check the expected title
        // prefix and then look for the active profile, the reason and X = 123 among all controls.
        using var form = new MainForm();

        var controls = AllControls(form).ToList();
        Assert.StartsWith("Podepisovač PDF – Jan Novák, verze", form.Text);
        Assert.Contains(controls.OfType<ComboBox>(), c => (string?)c.SelectedItem == settings.ActiveProfileName);
        Assert.Contains(controls.OfType<TextBox>(), t => t.Text == "Schválení smlouvy");
        Assert.Contains(controls.OfType<NumericUpDown>(), n => n.Value == 123);
    }

    [Fact]
    public void DropOnePdf_ProposesOutputBesideIt_AlsoForTheNextPdf()
    {
        string dir = TestSupport.NewTempDir();
        string first = Path.Combine(dir, "prvni.pdf"), second = Path.Combine(dir, "druhy.pdf");
        // MakePdf always writes vstup.pdf, so each file is renamed before the next one is made.
        File.Move(TestSupport.MakePdf(dir, 1), first);
        File.Move(TestSupport.MakePdf(dir, 1), second);
        using var form = new MainForm();
        var output = (TextBox)typeof(MainForm).GetField("txtOutputPdf", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

        // Invokes the protected OnDragDrop with a FileDrop payload holding one path, as a real
        // drop would deliver it.
        void Drop(string path) => typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

        Drop(first);
        // The proposed output goes beside the input, with _podepsano before the extension; the
        // second drop must replace the first proposal.
        Assert.Equal(Path.Combine(dir, "prvni_podepsano.pdf"), output.Text);
        Drop(second);
        Assert.Equal(Path.Combine(dir, "druhy_podepsano.pdf"), output.Text);
    }

    [Fact]
    public void Placement_KeepsThePickedPlaceOnThePageWhenZoomChanges()
    {
        // Page 1 of a one-page PDF, with the box at x 100, y 500 and size 150 × 60 pt.
        using var dlg = new SignaturePlacementForm(TestSupport.MakePdf(TestSupport.NewTempDir(), 1), 1, 100, 500, 150, 60);
        dlg.Show();
        var zoom = (TrackBar)typeof(SignaturePlacementForm).GetField("zoomTrackBar", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dlg);

        // Only the preview scale changes here, so the box must keep its place and size in page
        // points.
        zoom.Value = 200;
        ((Button)dlg.AcceptButton).PerformClick();

        Assert.Equal(DialogResult.OK, dlg.DialogResult);
        // smí ujet o pixel náhledu při 100 % (0,75 pt) v poloze i ve velikosti
        Assert.Equal(100f, dlg.ResultX, 1.5f);
        Assert.Equal(500f, dlg.ResultY, 1.5f);
        Assert.Equal(150f, dlg.ResultWidth, 1.5f);
        Assert.Equal(60f, dlg.ResultHeight, 1.5f);
    }

    [Fact]
    public void CertificatePicker_WithNothingSelected_WarnsAndStaysOpen()
    {
        using var picker = new CertificatePickerForm();
        picker.Show();
        ((ListView)typeof(CertificatePickerForm).GetField("listView", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(picker)).SelectedIndices.Clear();
        // varování (MessageBox) zavře časovač
        using var timer = new Timer { Interval = 300, Enabled = true };
        // Shortly after the click, every open form other than the picker is closed, so the modal
        // warning cannot block the test.
        timer.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(f => f != picker).ToList().ForEach(f => f.Close());

        ((Button)picker.AcceptButton).PerformClick();

        // DialogResult None means the picker stays open, and no certificate has been chosen.
        Assert.Equal(DialogResult.None, picker.DialogResult);
        Assert.Null(picker.SelectedCertificate);
    }
}
