/*
 * Helpers shared by the tests: temporary folders and settings, a generated PDF, a self-signed
 * openssl certificate, free ports, a stub TSA process, a runner for external tools and an
 * independent check of a PDF signature. Several helpers set process-wide environment variables or
 * reuse fixed file names, so the assembly runs its tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using PdfSharp.Pdf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfSignerApp.Tests;

/// <summary>Pomůcky testů: dočasné soubory, testovací certifikát (openssl) a kontrola podpisu v PDF.</summary>
internal static class TestSupport
{
    public const string Password = "heslo";

    /// <summary>
    /// One settings root per test process, created when the class is first used; every test shares
    /// it, so saved settings persist between tests of a run.
    /// </summary>
    private static readonly string SettingsRoot = NewTempDir();

    /// <summary>Nastavení programu (AppSettings) jdou do dočasné složky, ne do uživatelovy. Vrací cestu k settings.json.</summary>
    public static string IsolateSettings()
    {
        // On Unix, .NET derives ApplicationData from XDG_CONFIG_HOME, so the returned path points
        // into SettingsRoot.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", SettingsRoot);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PodepisovacPDF", "settings.json");
    }

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pdfsigner-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string MakePdf(string dir, int pages)
    {
        using var doc = new PdfDocument();
        for (int i = 0; i < pages; i++) doc.AddPage();
        // The name is always vstup.pdf, so a second call in the same folder overwrites the first
        // file.
        string path = Path.Combine(dir, "vstup.pdf");
        doc.Save(path);
        return path;
    }

    /// <summary>Certifikát "Jan Novák / Škola Žďár" k pevnému klíči test-key.pem: key.pem (PKCS#8), cert.pem, cert.cer a 3DES cert.pfx (ten Mono načte).</summary>
    public static string MakeCertificate(string dir)
    {
        // The key is a fixed file from the test output. The certificate is self-signed, valid for
        // 30 days and has a UTF-8 subject.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "test-key.pem"), $"{dir}/key.pem");
        Run("openssl", $"req -x509 -key {dir}/key.pem -utf8 -subj \"/CN=Jan Novák/O=Škola Žďár\" -days 30 -out {dir}/cert.pem");
        Run("openssl", $"x509 -in {dir}/cert.pem -outform der -out {dir}/cert.cer");
        // The key and certificate use PBE-SHA1-3DES and the MAC uses SHA-1, the formats Mono can
        // read.
        Run("openssl", $"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in {dir}/cert.pem -inkey {dir}/key.pem -out {dir}/cert.pfx -passout pass:{Password}");
        return Path.Combine(dir, "cert.pfx");
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the port is released again before the caller uses
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Spustí zástupný TSA server ze stubs/tsa na volném portu; jeho certifikát bude v dir/tsa.pem.</summary>
    public static (Process process, string url) StartTsa(string dir)
    {
        // Walks up from the test output folder until a folder containing stubs is found.
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        int port = FreePort();
        var psi = new ProcessStartInfo("python3", $"{root}/stubs/tsa/tsa_server.py {port} {dir}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        var process = Process.Start(psi)!;
        // Blocks until the server prints its first line.
        process.StandardOutput.ReadLine(); // ohlásí se, až naslouchá
        return (process, $"http://127.0.0.1:{port}/");
    }

    public static string Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end, so a tool that fills both
        // pipes cannot stall the wait.
        var stderr = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args}: {stderr.Result}");
        return output;
    }

    /// <summary>Ověří, že podpis kryje celý soubor kromě /Contents a že CMS sedí na podepsané bajty; vrací podepisujícího.</summary>
    public static SignerInformation VerifySignature(string pdfPath)
    {
        byte[] pdf = File.ReadAllBytes(pdfPath);
        // Latin-1 maps each byte to exactly one char, so string offsets equal byte offsets.
        string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
        var m = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
        var r = Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
        Assert.Equal(0, r[0]);
        // The first range starts at 0 and the second ends at the end of the file, so only the gap
        // between them is unsigned. For [0 1000 17386 500] the file has 17886 bytes and the gap is
        // 16386 characters: "<", 16384 hex digits (8192 bytes) and ">".
        Assert.Equal(pdf.Length, r[2] + r[3]);

        string hex = text.Substring(r[1], r[2] - r[1]).Trim('<', '>'); // CMS a za ním nuly do rezervované délky
        byte[] der = Hex.Decode(hex);
        // The signed bytes are the two ranges joined, the same bytes PDFsharp handed to the
        // signer.
        byte[] signed = pdf.Take(r[1]).Concat(pdf.Skip(r[2]).Take(r[3])).ToArray();

        // Asn1InputStream reads one object and stops there, so the zero padding after the CMS is
        // ignored.
        var contentInfo = ContentInfo.GetInstance(new Asn1InputStream(der).ReadObject());
        var cms = new CmsSignedData(new CmsProcessableByteArray(signed), contentInfo);
        // Single throws unless the CMS holds exactly one signer and exactly one certificate
        // matching it.
        var signer = cms.GetSignerInfos().GetSigners().Single();
        var cert = cms.GetCertificates().EnumerateMatches(signer.SignerID).Single();
        Assert.True(signer.Verify(cert));
        return signer;
    }
}
