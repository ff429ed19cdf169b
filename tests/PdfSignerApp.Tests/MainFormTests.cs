using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PdfSignerApp.Tests;

public class MainFormTests
{
    public MainFormTests() => TestSupport.IsolateSettings();

    private static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

    [Fact]
    public void Start_ShowsSavedActiveProfile()
    {
        var settings = AppSettings.Load();
        settings.AddProfile("Smlouvy " + System.Guid.NewGuid().ToString("N"));
        settings.Reason = "Schválení smlouvy";
        settings.SignX = 123;
        settings.Save();

        using var form = new MainForm();

        var controls = AllControls(form).ToList();
        Assert.StartsWith("Podepisovač PDF – Jan Novák, verze", form.Text);
        Assert.Contains(controls.OfType<ComboBox>(), c => (string?)c.SelectedItem == settings.ActiveProfileName);
        Assert.Contains(controls.OfType<TextBox>(), t => t.Text == "Schválení smlouvy");
        Assert.Contains(controls.OfType<NumericUpDown>(), n => n.Value == 123);
    }
}
