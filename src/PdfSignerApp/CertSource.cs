/*
 * Enumerates three certificate sources: a PFX file, the Windows store and a PKCS#11 token.
 */
namespace PdfSignerApp;

public enum CertSource
{
    Pfx,
    WindowsStore,
    Pkcs11Token
}
