/*
 * Converts a document to PDF by driving Word through late-bound COM automation. IsWordAvailable
 * resolves the ProgID and starts, then releases, a Word instance, so any failure on the way means
 * false. ConvertToPdf checks that the input exists and builds an output path in the temp folder.
 * It opens the input read-only in a hidden Word with alerts off, exports it as PDF and returns
 * that path. The finally block closes the document and quits Word even when export throws. The PDF
 * is left in the temp folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfSignerApp;

/// <summary>
/// Konvertor DOCX → PDF pomocí COM automatizace Wordu.
/// Vyžaduje nainstalovaný Microsoft Word (součást balíčku Office).
///
/// Přístup přes IDispatch (dynamic) – nevyžaduje typové knihovny
/// ani referenci na NuGet interop balíček.
/// </summary>
public static class WordConverter
{
    private const string WordProgId = "Word.Application";

    public static bool IsWordAvailable()
    {
        try
        {
            Type? t = Type.GetTypeFromProgID(WordProgId);
            if (t is null) return false;
            // Resolving the ProgID is not enough on its own, because creating an instance can
            // still fail. Any exception from either step is caught and reported as false.
            object? test = Activator.CreateInstance(t);
            if (test != null) Marshal.ReleaseComObject(test);
            return true;
        }
        catch { return false; }
    }

    public static string ConvertToPdf(string inputPath)
    {
        if (!File.Exists(inputPath))
            throw new FileNotFoundException("Soubor nebyl nalezen.", inputPath);

        // For example, "C:\a\report.docx" becomes "<temp>\report_converted.pdf". Two inputs with
        // the same base name map to the same output, so the delete below discards the earlier
        // result.
        string outputPath = Path.Combine(
            Path.GetTempPath(),
            Path.GetFileNameWithoutExtension(inputPath) + "_converted.pdf");

        if (File.Exists(outputPath)) File.Delete(outputPath);

        object? wordApp = null;
        object? docObj = null;
        try
        {
            Type wordType = Type.GetTypeFromProgID(WordProgId)
                ?? throw new InvalidOperationException("Microsoft Word není nainstalován.");
            wordApp = Activator.CreateInstance(wordType)
                ?? throw new InvalidOperationException("Nepodařilo se spustit Microsoft Word.");

            dynamic word = wordApp;
            word.Visible = false;
            word.DisplayAlerts = 0; // wdAlertsNone

            docObj = word.Documents.Open(
                inputPath,
                ReadOnly: true,
                AddToRecentFiles: false);

            dynamic doc = docObj;
            // wdExportFormatPDF = 17
            doc.ExportAsFixedFormat(
                outputPath,
                17,
                false,
                0,       // wdExportOptimizeForPrint
                0,       // wdExportAllDocument
                1,
                1,
                0,
                true,
                true,
                0,
                true,
                true,
                false);

            return outputPath;
        }
        finally
        {
            // The document is closed before Word quits. Close(false) discards changes, and
            // swallowed errors let ReleaseComObject still run.
            if (docObj != null)
            {
                try { ((dynamic)docObj).Close(false); } catch { }
                Marshal.ReleaseComObject(docObj);
            }
            if (wordApp != null)
            {
                try { ((dynamic)wordApp).Quit(false); } catch { }
                Marshal.ReleaseComObject(wordApp);
            }
        }
    }
}
