/*
 * Entry point that applies the visual and DPI settings, then runs MainForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace PdfSignerApp
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
