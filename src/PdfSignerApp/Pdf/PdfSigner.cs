/*
 * Signs a PDF with an RSA key taken from a PFX file, the current user's certificate store or a
 * PKCS#11 token. The public Sign picks the key source, and every source ends in the private Sign
 * overload. That overload opens the PDF, registers CmsSigner and an optional StampAppearance with
 * PDFsharp, and saves. During the save PDFsharp asks CmsSigner for a reserved size and then for a
 * detached CMS over the signed bytes. CmsSigner builds the CMS with BouncyCastle through
 * RsaSha256Factory, whose calculator hands the bytes to the source-specific signing delegate, and
 * may add a TSA timestamp. The key, token session or store handle must therefore stay alive until
 * that save returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace PdfSignerApp;

/// <summary>
/// Podepisování PDF: PDFsharp vloží podpisové pole a viditelné razítko, detached CMS (SHA-256, RSA)
/// sestaví BouncyCastle a hodnotu podpisu spočítá klíč certifikátu.
/// </summary>
public static class PdfSigner
{
    /// <summary>Výška řádku jako násobek velikosti písma, se kterou počítá automatická velikost boxu (SignaturePlacementForm).</summary>
    private const float LineHeight = 1.3f;

    /// <summary>Posun mezi řádky při kreslení (stejně jako náhled v SignaturePlacementForm).</summary>
    private const float LineSpacing = 1.05f;

    static PdfSigner()
    {
        // The static constructor runs once, before the first use of PdfSigner, and assigns the
        // stamp resolver only when no global font resolver has been set yet, so a resolver set
        // earlier stays in effect.
        GlobalFontSettings.FontResolver ??= new StampFontResolver();
    }

    /// <summary>
    /// Velikost písma (pt) podle výšky boxu: 7,5 pt pro výšku, kterou řádkům dá automatická velikost
    /// v SignaturePlacementForm (řádky × 7,5 × 1,3 × 1,08 + 6 pt), pro jinou výšku úměrně víc nebo míň.
    /// </summary>
    public static float ComputeFitFontSize(float heightPt, int lineCount) =>
        7.5f * heightPt / (lineCount * 7.5f * LineHeight * 1.08f + 6f);

    public static void Sign(SignOptions opts)
    {
        // The token takes its own path because its key is used through PKCS#11 and never loaded;
        // the store and PFX paths load an X509Certificate2 with its private key and sign in
        // process.
        if (opts.Source == CertSource.Pkcs11Token)
        {
            SignWithToken(opts);
            return;
        }

        // A missing thumbprint becomes an empty string and is searched like any other; a wrong PFX
        // password throws here, before the input PDF is even opened, so no output file is written.
        using var cert = opts.Source == CertSource.WindowsStore
            ? FindInStore(opts.StoreThumbprint ?? "")
            : new X509Certificate2(opts.PfxPath, opts.PfxPassword);
        using var rsa = cert.GetRSAPrivateKey();
        // The delegate receives the raw bytes, not a digest: SignData hashes them with SHA-256 and
        // pads with PKCS#1 v1.5, which matches the sha256WithRSAEncryption identifier
        // RsaSha256Factory reports. rsa is disposed only after Sign returns, and the save inside
        // Sign is when the delegate runs.
        Sign(opts, cert, data => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>Certifikát z úložiště uživatele (My) – stejného, ze kterého vybírá CertificatePickerForm.</summary>
    private static X509Certificate2 FindInStore(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // validOnly false also returns expired or otherwise unverifiable certificates; if several
        // match, the first is taken.
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        if (found.Count == 0)
            throw new InvalidOperationException($"Certifikát s otiskem {thumbprint} v úložišti certifikátů není.");
        return found[0];
    }

    /// <summary>USB token přes jeho PKCS#11 knihovnu: hodnotu podpisu spočítá token, klíč ho neopustí.</summary>
    private static void SignWithToken(SignOptions opts)
    {
        var factories = new Pkcs11InteropFactories();
        var attrs = factories.ObjectAttributeFactory;

        // The library and session are disposed when this method returns, so the signing delegate
        // built below is usable only while the inner Sign call, including its save, is running.
        using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, opts.Pkcs11LibraryPath, AppType.MultiThreaded);
        // Only the first slot that reports a present token is used; with none, signing stops
        // before any file is touched.
        var slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault()
            ?? throw new InvalidOperationException("Token není připojen.");
        using var session = slot.OpenSession(SessionType.ReadOnly);
        // A wrong PIN makes Login throw, so nothing is saved and no output file appears.
        session.Login(CKU.CKU_USER, opts.TokenPin);

        // certifikát podle popisku (bez popisku první na tokenu) a privátní klíč se stejným CKA_ID
        var certSearch = new List<IObjectAttribute> { attrs.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
        if (!string.IsNullOrEmpty(opts.TokenCertLabel)) certSearch.Add(attrs.Create(CKA.CKA_LABEL, opts.TokenCertLabel));
        var certObject = session.FindAllObjects(certSearch).FirstOrDefault()
            ?? throw new InvalidOperationException($"Na tokenu není certifikát s popiskem „{opts.TokenCertLabel}“.");
        // Values come back in the order requested: index 0 is the DER certificate and index 1 its
        // CKA_ID, which ties it to the private key searched next.
        var values = session.GetAttributeValue(certObject, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
        var key = session.FindAllObjects(new List<IObjectAttribute>
            {
                attrs.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                attrs.Create(CKA.CKA_ID, values[1].GetValueAsByteArray())
            }).FirstOrDefault()
            ?? throw new InvalidOperationException("Na tokenu není privátní klíč k certifikátu.");

        // CKM_SHA256_RSA_PKCS hashes on the token, so, as on the in-process path, the delegate
        // passes unhashed data.
        var mechanism = factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
        Sign(opts, new X509Certificate2(values[0].GetValueAsByteArray()), data => session.Sign(mechanism, key, data));
    }

    /// <summary>Společná cesta pro všechny zdroje certifikátu: liší se jen tím, kdo spočítá hodnotu podpisu.</summary>
    private static void Sign(SignOptions opts, X509Certificate2 cert, Func<byte[], byte[]> signSha256Rsa)
    {
        // BouncyCastle needs its own certificate object for the CMS and for reading the subject;
        // both objects come from the same DER bytes.
        var bcCert = new BcCertificate(cert.RawData);
        using var document = PdfReader.Open(opts.InputPdf, PdfDocumentOpenMode.Modify);
        // An image path that does not exist is ignored and the stamp is drawn as text only;
        // without a visible signature no image is loaded.
        using var image = opts.VisibleSignature && File.Exists(opts.SignatureImagePath)
            ? LoadImage(opts.SignatureImagePath) : null;

        // SignPageNumber counts from 1, so page 2 becomes index 1. The rectangle is x, y, width
        // and height in points: x 100, y 200, width 220, height 90 ends up as /Rect 100 200 320
        // 290.
        var options = new DigitalSignatureOptions
        {
            Reason = opts.Reason,
            Location = opts.Location,
            ContactInfo = opts.Contact,
            // bez viditelného podpisu zůstane pole na první stránce s nulovým obdélníkem
            PageIndex = opts.VisibleSignature ? opts.SignPageNumber - 1 : 0,
            Rectangle = opts.VisibleSignature ? new XRect(opts.SignX, opts.SignY, opts.SignWidth, opts.SignHeight) : new XRect(),
            AppearanceHandler = opts.VisibleSignature ? new StampAppearance(BuildStampLines(opts, bcCert), image, opts.ImageLayout) : null
        };

        // Only registers the handler; the signer is not called until Save.
        DigitalSignatureHandler.ForDocument(document, new CmsSigner(bcCert, signSha256Rsa, opts), options);
        // podpis se počítá až při ukládání: soubor se zapíše jen celý podepsaný
        using var signed = new MemoryStream();
        document.Save(signed, false);
        File.WriteAllBytes(opts.OutputPdf, signed.ToArray());
    }

    /// <summary>Obrázek načtený jako v náhledu (System.Drawing) a předaný PDFsharpu jako 32bitové PNG – sám PDFsharp přečte jen některá PNG a JPEG.</summary>
    private static XImage LoadImage(string path)
    {
        // new Bitmap(source) redraws the image into a 32-bit ARGB bitmap, so a 1-bit or grayscale
        // scan is re-encoded as an ordinary PNG.
        using var source = System.Drawing.Image.FromFile(path);
        using var bitmap = new System.Drawing.Bitmap(source);
        var png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        return XImage.FromStream(png);
    }

    /// <summary>Řádky razítka – stejné pořadí a pravidla jako MainForm.BuildPreviewText.</summary>
    private static List<string> BuildStampLines(SignOptions opts, BcCertificate cert)
    {
        var lines = new List<string>();
        if (opts.ShowHeading) lines.Add(opts.HeadingText);
        // An empty custom name falls back to the subject CN; a certificate without a CN gives an
        // empty string, which RemoveAll drops.
        if (opts.ShowName) lines.Add(string.IsNullOrWhiteSpace(opts.CustomName) ? SubjectValue(cert, X509Name.CN) : opts.CustomName);
        if (opts.ShowOrganization) lines.Add(string.IsNullOrWhiteSpace(opts.OrganizationText) ? SubjectValue(cert, X509Name.O) : opts.OrganizationText);
        if (opts.ShowLocation2) lines.Add(opts.Location);
        // The time is taken when the lines are built, in local time, formatted as day.month.year
        // hour:minute.
        if (opts.ShowDateTime) lines.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        if (opts.ShowAlgorithm) lines.Add("RSA/SHA-256");
        // Blank entries such as an empty heading or location are removed, so the line count later
        // passed to ComputeFitFontSize counts only the printed lines.
        lines.RemoveAll(string.IsNullOrWhiteSpace);
        return lines;
    }

    /// <summary>
    /// Returns the first value of that subject attribute, or an empty string when the attribute is
    /// absent.
    /// </summary>
    private static string SubjectValue(BcCertificate cert, DerObjectIdentifier oid) =>
        cert.SubjectDN.GetValueList(oid).FirstOrDefault() ?? "";

    /// <summary>Vykreslí razítko: obrázek a text rozdělené podle ImageLayout ve stejném poměru jako náhled.</summary>
    private sealed class StampAppearance : IAnnotationAppearanceHandler
    {
        private readonly List<string> _lines;
        private readonly XImage? _image;
        private readonly ImageLayout _layout;

        public StampAppearance(List<string> lines, XImage? image, ImageLayout layout)
        {
            _lines = lines;
            _image = image;
            _layout = layout;
        }

        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            rect = new XRect(0, 0, rect.Width, rect.Height); // PDFsharp předává obdélník na stránce, kreslí se do formuláře razítka
            bool hasImage = _image != null;
            bool hasText = _lines.Count > 0;
            var imgBox = XRect.Empty;
            var textBox = XRect.Empty;

            // Without text the whole box goes to the image, and without an image the whole box
            // goes to the text. If neither exists, imgBox is the whole box but nothing is drawn,
            // because _image is null and textBox stays empty.
            if (!hasText) imgBox = rect;
            else if (!hasImage) textBox = rect;
            else
            {
                // The cases are fractions of the box. Vlevo gives the image 0–35 % of the width
                // and the text 37–100 %, a 2 % gap; in a 220 × 90 box that is image 0–77 and text
                // 81.4–220. Nahore and Dole split the height 40/60 with no gap.
                switch (_layout)
                {
                    case ImageLayout.Vlevo:
                        imgBox = Part(rect, 0, 0, 0.35, 1);
                        textBox = Part(rect, 0.37, 0, 0.63, 1);
                        break;
                    case ImageLayout.Vpravo:
                        textBox = Part(rect, 0, 0, 0.63, 1);
                        imgBox = Part(rect, 0.65, 0, 0.35, 1);
                        break;
                    case ImageLayout.Nahore:
                        imgBox = Part(rect, 0, 0, 1, 0.4);
                        textBox = Part(rect, 0, 0.4, 1, 0.6);
                        break;
                    case ImageLayout.Dole:
                        textBox = Part(rect, 0, 0, 1, 0.6);
                        imgBox = Part(rect, 0, 0.6, 1, 0.4);
                        break;
                    // JenObrazek drops the text even when lines exist, and any other layout value
                    // falls to default and drops the image.
                    case ImageLayout.JenObrazek:
                        imgBox = rect;
                        break;
                    default:
                        textBox = rect;
                        break;
                }
            }

            // Clipping keeps an oversized image or over-long text lines inside the stamp box.
            gfx.IntersectClip(rect);

            if (_image != null && !imgBox.IsEmpty)
            {
                // proporcionálně, na střed
                double ratio = Math.Min(imgBox.Width / _image.PixelWidth, imgBox.Height / _image.PixelHeight);
                // The image is scaled by the smaller fit factor, using pixel sizes. A 300 × 100 px
                // image in a 77 × 90 box gets min(0.257, 0.9) = 0.257, so it is drawn 77 × 25.7
                // and centred 32.2 down.
                double w = _image.PixelWidth * ratio, h = _image.PixelHeight * ratio;
                gfx.DrawImage(_image, imgBox.X + (imgBox.Width - w) / 2, imgBox.Y + (imgBox.Height - h) / 2, w, h);
            }

            if (!textBox.IsEmpty)
            {
                // The size follows the text box height: five lines in 90 pt give 7.5 × 90 / (5 ×
                // 10.53 + 6) ≈ 11.5 pt, and the five lines then take about 5 × 11.5 × 1.05 ≈ 60
                // pt. _lines.Count is at least 1 here, because textBox is set only when text
                // exists.
                double size = ComputeFitFontSize((float)textBox.Height, _lines.Count);
                // The family name goes through the global font resolver; with StampFontResolver
                // every family maps to the same face.
                var font = new XFont("Segoe UI", size);
                double y = textBox.Y;
                foreach (var line in _lines)
                {
                    // Each line starts 2 pt in from the left edge at y, top-aligned; lines are not
                    // wrapped, so over-wide text is cut off by the clip.
                    gfx.DrawString(line, font, XBrushes.Black, textBox.X + 2, y, XStringFormats.TopLeft);
                    y += size * LineSpacing;
                }
            }
        }

        /// <summary>
        /// x, y, w and h are fractions of r, and the offsets are measured from r's own origin.
        /// </summary>
        private static XRect Part(XRect r, double x, double y, double w, double h) =>
            new(r.X + r.Width * x, r.Y + r.Height * y, r.Width * w, r.Height * h);
    }

    /// <summary>Detached CMS (PKCS#7) podpis PDF; hodnotu podpisu počítá předaná funkce (klíč certifikátu).</summary>
    private sealed class CmsSigner : IDigitalSigner
    {
        private readonly BcCertificate _cert;
        private readonly Func<byte[], byte[]> _signSha256Rsa;
        private readonly SignOptions _opts;

        public CmsSigner(BcCertificate cert, Func<byte[], byte[]> signSha256Rsa, SignOptions opts)
        {
            _cert = cert;
            _signSha256Rsa = signSha256Rsa;
            _opts = opts;
        }

        /// <summary>
        /// The CN of the signing certificate, or an empty string when the subject has none.
        /// </summary>
        public string CertificateName => SubjectValue(_cert, X509Name.CN);

        /// <summary>Místo pro CMS v PDF; časové razítko přidá token TSA i s jejím certifikátem.</summary>
        public Task<int> GetSignatureSizeAsync() => Task.FromResult(_opts.AddTimestamp ? 16384 : 8192);

        /// <summary>
        /// PDFsharp calls this during Save with the byte-range stream, which holds the file without
        /// the /Contents placeholder.
        /// </summary>
        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            using var data = new MemoryStream();
            // Rewinds before copying, because the CMS must cover exactly these bytes from the
            // start.
            stream.Position = 0;
            stream.CopyTo(data, 81920); // bez velikosti bufferu se Mono ptá na CanSeek, což RangedStream neumí

            var generator = new CmsSignedDataGenerator();
            // SignerInfoGeneratorBuilder with default settings adds signed attributes, so the
            // delegate ends up signing their DER encoding rather than the PDF bytes directly.
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new RsaSha256Factory(_signSha256Rsa), _cert));
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { _cert }));
            // false leaves the content out of the CMS (detached); a verifier supplies the PDF byte
            // ranges itself, as VerifySignature in the tests does.
            var cms = generator.Generate(new CmsProcessableByteArray(data.ToArray()), false);
            if (_opts.AddTimestamp)
                cms = AddTimestamp(cms, _opts.TsaUrl);
            // PDFsharp writes these DER bytes as hex into the reserved /Contents space, so they
            // must fit the size from GetSignatureSizeAsync.
            return Task.FromResult(cms.GetEncoded(Asn1Encodable.Der));
        }

        /// <summary>RFC 3161: razítko TSA nad hodnotou podpisu jako nepodepsaný atribut signatureTimeStampToken.</summary>
        private static CmsSignedData AddTimestamp(CmsSignedData cms, string tsaUrl)
        {
            // Only the first signer is stamped; the CMS built above has exactly one.
            var signer = cms.GetSignerInfos().GetSigners().First();
            var requestGenerator = new TimeStampRequestGenerator();
            requestGenerator.SetCertReq(true);
            // The imprint is SHA-256 over the signature value, not over the PDF. The UTC ticks
            // serve as the nonce, and SetCertReq asks the TSA to include its certificate, which is
            // why the reserved size doubles when timestamping.
            var request = requestGenerator.Generate(TspAlgorithms.Sha256,
                DigestUtilities.CalculateDigest("SHA-256", signer.GetSignature()), BigInteger.ValueOf(DateTime.UtcNow.Ticks));

            byte[] answer;
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/timestamp-query";
                // Posts the DER request with the RFC 3161 content type; network and HTTP errors
                // propagate out of Save, so no file is written.
                answer = client.UploadData(tsaUrl, request.GetEncoded());
            }
            var response = new TimeStampResponse(answer);
            // Validate throws when the response does not match this request; a refusal without a
            // token is then reported with the TSA status text.
            response.Validate(request);
            var token = response.TimeStampToken
                ?? throw new InvalidOperationException("TSA časové razítko nevydala: " + response.GetStatusString());

            var attribute = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                new DerSet(Asn1Object.FromByteArray(token.GetEncoded())));
            // Replaces the whole unsigned attribute table with this single attribute. The signed
            // attributes and signature value are untouched, so the signature stays valid.
            var stamped = SignerInformation.ReplaceUnsignedAttributes(signer,
                new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector(attribute)));
            // A new CmsSignedData carrying the stamped signer is returned in place of the
            // original.
            return CmsSignedData.ReplaceSigners(cms, new SignerInformationStore(stamped));
        }
    }

    /// <summary>sha256WithRSAEncryption pro BouncyCastle, podpis spočítá klíč mimo BouncyCastle.</summary>
    private sealed class RsaSha256Factory : ISignatureFactory
    {
        private readonly Func<byte[], byte[]> _sign;

        public RsaSha256Factory(Func<byte[], byte[]> sign) => _sign = sign;

        /// <summary>
        /// This identifier is written into SignerInfo and must describe what the delegate actually
        /// computes: SHA-256 hashing with PKCS#1 v1.5 RSA.
        /// </summary>
        public object AlgorithmDetails => new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);

        public IStreamCalculator<IBlockResult> CreateCalculator() => new Calculator(_sign);

        private sealed class Calculator : IStreamCalculator<IBlockResult>
        {
            private readonly Func<byte[], byte[]> _sign;
            /// <summary>
            /// BouncyCastle writes the data to be signed into Stream. It is buffered whole and
            /// signed in one call in GetResult, because both signing delegates take the complete
            /// message.
            /// </summary>
            private readonly MemoryStream _data = new();

            public Calculator(Func<byte[], byte[]> sign) => _sign = sign;

            public Stream Stream => _data;

            public IBlockResult GetResult() => new SimpleBlockResult(_sign(_data.ToArray()));
        }
    }

    /// <summary>PDFsharp (Core) mimo Windows žádná písma nenajde: razítko píše jedním písmem s českými znaky.</summary>
    private sealed class StampFontResolver : IFontResolver
    {
        /// <summary>
        /// The candidates are tried in order: Segoe UI from the system font folder, then DejaVu
        /// Sans at its usual Linux path.
        /// </summary>
        private static readonly string[] Candidates =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "segoeui.ttf"),
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
        };

        /// <summary>
        /// Every family, bold or italic request resolves to this one face, so bold and italic are
        /// never distinguished.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new("StampFont");

        /// <summary>
        /// Reads the first candidate file that exists; First throws InvalidOperationException when
        /// neither is present.
        /// </summary>
        public byte[] GetFont(string faceName) => File.ReadAllBytes(Candidates.First(File.Exists));
    }
}
