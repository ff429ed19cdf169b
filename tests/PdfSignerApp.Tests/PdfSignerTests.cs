/*
 * Signs generated PDFs end to end with each certificate source and checks the results with
 * pdftotext, pdfimages, PDFsharp and TestSupport.VerifySignature. Fixtures come from TestSupport:
 * a two-page input, an openssl certificate with a PFX, a software PKCS#11 token, a certificate
 * store entry and a stub TSA. The failure tests also check that an exception leaves no output
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfSignerApp.Tests;

public class PdfSignerTests
{
    /// <summary>
    /// Each test instance gets its own folder, so file names such as vystup.pdf never collide
    /// between tests.
    /// </summary>
    private readonly string _dir = TestSupport.NewTempDir();

    private SignOptions PfxOptions(bool visible)
    {
        // Page 2 of a two-page PDF, a 220 × 90 box at (100, 200), every stamp line on and the
        // image to the left. MakeCertificate also leaves key.pem and cert.cer in _dir for the
        // other helpers.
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
            SignatureImagePath = Path.Combine(AppContext.BaseDirectory, "razitko.png"), // 1bitový šedotónový sken, jaký PDFsharp sám nepřečte
            ImageLayout = ImageLayout.Vlevo,
            ShowHeading = true, HeadingText = "Elektronicky podepsáno",
            ShowName = true, ShowOrganization = true, ShowLocation2 = true, ShowDateTime = true, ShowAlgorithm = true,
            Source = CertSource.Pfx,
            PfxPath = TestSupport.MakeCertificate(_dir),
            PfxPassword = TestSupport.Password
        };
    }

    /// <summary>
    /// Reads the cert.cer that PfxOptions produced, so it works only after PfxOptions has run in
    /// the same test.
    /// </summary>
    private BigInteger TestCertificateSerial() =>
        new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(_dir, "cert.cer"))).SerialNumber;

    /// <summary>SoftHSM2 token "Test" s klíčem a certifikátem testu pod popiskem "Jan".</summary>
    private SignOptions TokenOptions(string pin)
    {
        const string library = "/usr/lib/softhsm/libsofthsm2.so";
        var opts = PfxOptions(visible: true);
        Directory.CreateDirectory(Path.Combine(_dir, "tokens"));
        // The token folder lives in _dir, and SOFTHSM2_CONF is process-wide, so tests must not run
        // in parallel.
        File.WriteAllText(Path.Combine(_dir, "softhsm2.conf"), $"directories.tokendir = {_dir}/tokens\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(_dir, "softhsm2.conf"));
        TestSupport.Run("softhsm2-util", "--init-token --free --label Test --pin 1234 --so-pin 5678");
        // The key and the certificate share ID 01 and the same label, so the lookup by label finds
        // the certificate and its CKA_ID finds the key.
        TestSupport.Run("softhsm2-util", $"--import {_dir}/key.pem --token Test --label Jan --id 01 --pin 1234");
        TestSupport.Run("pkcs11-tool", $"--module {library} --login --pin 1234 --write-object {_dir}/cert.cer --type cert --id 01 --label Jan");
        opts.Source = CertSource.Pkcs11Token;
        opts.Pkcs11LibraryPath = library;
        // The token was created with PIN 1234; any other value exercises a failed login.
        opts.TokenPin = pin;
        opts.TokenCertLabel = "Jan";
        return opts;
    }

    [Fact]
    public void Sign_WithPfx_SignsWholeFileAndPutsStampWhereAsked()
    {
        var opts = PfxOptions(visible: true);
        // The date line is turned off so that the stamp text can be compared exactly.
        opts.ShowDateTime = false;

        PdfSigner.Sign(opts);

        // zaškrtnuté řádky; jméno a organizace bez vlastního textu z certifikátu
        string stamp = TestSupport.Run("pdftotext", $"-f 2 -l 2 {opts.OutputPdf} -");
        // The text is split on newlines and on the form feed pdftotext emits at a page end. Name
        // and organisation come from the certificate subject, because no custom text is set.
        Assert.Equal(new[] { "Elektronicky podepsáno", "Jan Novák", "Škola Žďár", "Plzeň", "RSA/SHA-256" },
            stamp.Split(new[] { '\n', '\f' }, StringSplitOptions.RemoveEmptyEntries));
        // pdfimages must list an image on page 2, the drawn stamp image.
        Assert.Contains(" image ", TestSupport.Run("pdfimages", $"-f 2 -l 2 -list {opts.OutputPdf}"));

        TestSupport.VerifySignature(opts.OutputPdf);
        using var doc = PdfReader.Open(opts.OutputPdf, PdfDocumentOpenMode.Import);
        var field = doc.AcroForm!.Fields[0];
        var rect = field.Elements.GetRectangle("/Rect");
        // /Rect holds corner coordinates: x2 = 100 + 220 and y2 = 200 + 90.
        Assert.Equal((100d, 200d, 320d, 290d), (rect.X1, rect.Y1, rect.X2, rect.Y2));
        Assert.Equal("Schválení", ((PdfSharp.Pdf.PdfDictionary)field.Elements.GetObject("/V")!).Elements.GetString("/Reason"));
        // /P must reference the second page, matching SignPageNumber 2.
        Assert.Same(doc.Pages[1].Reference, field.Elements.GetReference("/P"));
    }

    [Fact]
    public void Sign_WithStoreCertificate_SignsWithThatCertificate()
    {
        TestSupport.IsolateSettings(); // úložiště certifikátů Mono leží v aplikačních datech
        var opts = PfxOptions(visible: true);
        // Adds the certificate, then imports the PFX key into the current user's My store.
        TestSupport.Run("certmgr", $"-add -c My {_dir}/cert.cer");
        TestSupport.Run("certmgr", $"-importKey -c -p {TestSupport.Password} My {opts.PfxPath}");
        opts.Source = CertSource.WindowsStore;
        opts.StoreThumbprint = new X509Certificate2(opts.PfxPath, opts.PfxPassword).Thumbprint;

        PdfSigner.Sign(opts);

        Assert.Equal(TestCertificateSerial(), TestSupport.VerifySignature(opts.OutputPdf).SignerID.SerialNumber);
        // A thumbprint that is not in the store must make signing throw.
        opts.StoreThumbprint = "0000000000000000000000000000000000000000";
        Assert.ThrowsAny<Exception>(() => PdfSigner.Sign(opts));
    }

    [Fact]
    public void Sign_WithSoftHsmToken_SignsWithTokenCertificate()
    {
        var opts = TokenOptions(pin: "1234");

        PdfSigner.Sign(opts);

        Assert.Equal(TestCertificateSerial(), TestSupport.VerifySignature(opts.OutputPdf).SignerID.SerialNumber);
    }

    [Fact]
    public void Sign_WithWrongTokenPin_Throws()
    {
        var opts = TokenOptions(pin: "9999");

        Assert.ThrowsAny<Exception>(() => PdfSigner.Sign(opts));
        // The failed login happens before anything is saved, so no output file exists.
        Assert.False(File.Exists(opts.OutputPdf));
    }

    [Fact]
    public void Sign_WithTimestamp_CarriesTsaTokenOverTheSignatureValue()
    {
        var opts = PfxOptions(visible: false);
        // The stub TSA writes its certificate to _dir/tsa.pem, and its process is killed in
        // finally even when signing fails.
        var (tsa, url) = TestSupport.StartTsa(_dir);
        opts.AddTimestamp = true;
        opts.TsaUrl = url;
        try
        {
            PdfSigner.Sign(opts);
        }
        finally
        {
            tsa.Kill();
        }

        var signer = TestSupport.VerifySignature(opts.OutputPdf);
        var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
        var token = new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
        token.Validate(new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(_dir, "tsa.pem"))));
        // The token must verify against the TSA certificate, and its imprint must be the SHA-256
        // of the CMS signature value.
        Assert.Equal(DigestUtilities.CalculateDigest("SHA-256", signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
    }

    [Fact]
    public void Sign_WithUnreachableTsa_Throws()
    {
        var opts = PfxOptions(visible: false);
        opts.AddTimestamp = true;
        // FreePort has just released this port, so nothing is listening on it.
        opts.TsaUrl = $"http://127.0.0.1:{TestSupport.FreePort()}/";

        Assert.ThrowsAny<Exception>(() => PdfSigner.Sign(opts));
        Assert.False(File.Exists(opts.OutputPdf));
    }

    [Fact]
    public void Sign_WithoutVisibleSignature_LeavesNoStamp()
    {
        var opts = PfxOptions(visible: false);

        PdfSigner.Sign(opts);

        TestSupport.VerifySignature(opts.OutputPdf);
        using var doc = PdfReader.Open(opts.OutputPdf, PdfDocumentOpenMode.Import);
        var rect = doc.AcroForm!.Fields[0].Elements.GetRectangle("/Rect");
        // An invisible signature keeps a zero-area rectangle.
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
    public void ComputeFitFontSize_GivesTheAutoSizeFontForTheAutoSizeHeightAndScalesWithHeight()
    {
        // výška, kterou automatická velikost v SignaturePlacementForm dá řádkům
        static float AutoHeight(int lines) => lines * 7.5f * 1.3f * 1.08f + 6f;

        // AutoHeight(1) = 10.53 + 6 = 16.53 and AutoHeight(6) = 69.18 both give 7.5 pt; doubling
        // the height to 138.36 gives 15 pt.
        Assert.Equal(7.5f, PdfSigner.ComputeFitFontSize(AutoHeight(1), 1), 3);
        Assert.Equal(7.5f, PdfSigner.ComputeFitFontSize(AutoHeight(6), 6), 3);
        Assert.Equal(15f, PdfSigner.ComputeFitFontSize(2 * AutoHeight(6), 6), 3);
    }
}
