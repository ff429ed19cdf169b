namespace PdfSignerApp;

// Nahrazuje auto-generovanou ApplicationConfiguration z WinForms SDK.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.DpiUnaware);
#endif
    }
}
