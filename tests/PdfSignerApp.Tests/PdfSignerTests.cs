using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfSignerApp.Tests;

public class PdfSignerTests
{
    private readonly string _dir = TestSupport.NewTempDir();

    private SignOptions PfxOptions(bool visible)
    {
        string image = Path.Combine(_dir, "razitko.png");
        using (var bmp = new Bitmap(60, 30)) bmp.Save(image, ImageFormat.Png);
        return new SignOptions
        {
            InputPdf = TestSupport.MakePdf(_dir, 2),
            OutputPdf = Path.Combine(_dir, "vystup.pdf"),
            Reason = "Schválení",
            Location = "Plzeň",
            Contact = "jan.novak@example.cz",
            VisibleSignature = visible,
            SignPageNumber = 2,
            SignX = 100, SignY = 200, SignWidth = 220, SignHeight = 90,
            SignatureImagePath = image,
            ImageLayout = ImageLayout.Vlevo,
            ShowHeading = true, HeadingText = "Elektronicky podepsáno",
            ShowName = true, ShowOrganization = true, ShowLocation2 = true, ShowDateTime = true, ShowAlgorithm = true,
            Source = CertSource.Pfx,
            PfxPath = TestSupport.MakeCertificate(_dir),
            PfxPassword = TestSupport.Password
        };
    }

    [Fact]
    public void Sign_WithPfx_SignsWholeFileAndPutsStampWhereAsked()
    {
        var opts = PfxOptions(visible: true);

        PdfSigner.Sign(opts);

        TestSupport.VerifySignature(opts.OutputPdf);
        using var doc = PdfReader.Open(opts.OutputPdf, PdfDocumentOpenMode.Import);
        var field = doc.AcroForm!.Fields[0];
        var rect = field.Elements.GetRectangle("/Rect");
        Assert.Equal((100d, 200d, 320d, 290d), (rect.X1, rect.Y1, rect.X2, rect.Y2));
        Assert.Equal("Schválení", ((PdfSharp.Pdf.PdfDictionary)field.Elements.GetObject("/V")!).Elements.GetString("/Reason"));
        Assert.Same(doc.Pages[1].Reference, field.Elements.GetReference("/P"));
    }

    [Fact]
    public void Sign_WithoutVisibleSignature_LeavesNoStamp()
    {
        var opts = PfxOptions(visible: false);

        PdfSigner.Sign(opts);

        TestSupport.VerifySignature(opts.OutputPdf);
        using var doc = PdfReader.Open(opts.OutputPdf, PdfDocumentOpenMode.Import);
        var rect = doc.AcroForm!.Fields[0].Elements.GetRectangle("/Rect");
        Assert.Equal(0, rect.Width * rect.Height);
    }

    [Fact]
    public void Sign_WithWrongPfxPassword_Throws()
    {
        var opts = PfxOptions(visible: true);
        opts.PfxPassword = "spatne";

        Assert.ThrowsAny<Exception>(() => PdfSigner.Sign(opts));
        Assert.False(File.Exists(opts.OutputPdf));
    }

    [Fact]
    public void ComputeFitFontSize_MoreLinesGiveSmallerFontThatStillFillsTheHeight()
    {
        float one = PdfSigner.ComputeFitFontSize(90, 1);
        float six = PdfSigner.ComputeFitFontSize(90, 6);

        Assert.True(six < one);
        // šest řádků se vejde: i poslední řádek s dotahy (písmo má výšku řádku asi 1,2 velikosti) končí uvnitř
        Assert.InRange(5 * six * 1.05f + 1.2f * six, 0.75f * 90, 90f);
    }
}
