/*
 * Groups the inputs for signing one PDF into settable properties: file paths, signature metadata,
 * stamp placement and lines, timestamp settings, and certificate source fields. Every string
 * starts as empty text except StoreThumbprint, and nothing in the class validates values.
 */
namespace PdfSignerApp;

/// <summary>Vše, co PdfSigner potřebuje k podepsání jednoho PDF (plní MainForm.BuildSignOptions).</summary>
public class SignOptions
{
    public string InputPdf { get; set; } = "";
    public string OutputPdf { get; set; } = "";

    // --- metadata podpisu ---
    public string Reason { get; set; } = "";
    public string Location { get; set; } = "";
    public string Contact { get; set; } = "";

    // --- viditelný podpis (PDF body, počátek vlevo dole) ---
    public bool VisibleSignature { get; set; }
    /// <summary>
    /// Defaults to page 1; nothing here checks it against the document's page count.
    /// </summary>
    public int SignPageNumber { get; set; } = 1;
    /// <summary>
    /// The rectangle fields have no defaults, so an unset stamp is at 0,0 with zero width and
    /// height.
    /// </summary>
    public float SignX { get; set; }
    public float SignY { get; set; }
    public float SignWidth { get; set; }
    public float SignHeight { get; set; }
    public string SignatureImagePath { get; set; } = "";
    public ImageLayout ImageLayout { get; set; }

    // --- řádky textu v razítku ---
    public bool ShowHeading { get; set; }
    public string HeadingText { get; set; } = "";
    public bool ShowName { get; set; }
    public string CustomName { get; set; } = "";
    public bool ShowOrganization { get; set; }
    public string OrganizationText { get; set; } = "";
    public bool ShowLocation2 { get; set; }
    public bool ShowDateTime { get; set; }
    public bool ShowAlgorithm { get; set; }

    // --- časové razítko (RFC 3161) ---
    public bool AddTimestamp { get; set; }
    /// <summary>
    /// Starts empty; nothing here ties it to AddTimestamp.
    /// </summary>
    public string TsaUrl { get; set; } = "";

    // --- zdroj certifikátu ---
    public CertSource Source { get; set; }
    public string PfxPath { get; set; } = "";
    public string PfxPassword { get; set; } = "";
    /// <summary>
    /// The only nullable string, so a missing thumbprint is null rather than empty text.
    /// </summary>
    public string? StoreThumbprint { get; set; }
    public string Pkcs11LibraryPath { get; set; } = "";
    public string TokenPin { get; set; } = "";
    public string TokenCertLabel { get; set; } = "";
}
