/*
 * Command-line entry point that lets the user pick an export folder and options in a dialog. It
 * then passes the catalog path, the manufacturer and the article IDs to PhotometryExporter, and
 * prints how many files were written and each recorded error. The dialog needs the single-threaded
 * apartment that STAThread gives.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PhotometryExport;

namespace ExportExample
{
    /// <summary>
    ///     Shows the export dialog, then exports the given articles of a catalog as the user chose.
    ///     Usage: ExportExample.exe catalog.db manufacturer articleId...
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: ExportExample.exe catalog.db manufacturer articleId...");
                return 2;
            }

            using (var dialog = new PhotometricFolderBrowser())
            {
                if (dialog.ShowDialog() != DialogResult.OK) return 1;

                var exporter = new PhotometryExporter(args[0]);
                // Every argument from the third on is parsed with int.Parse, so a non-numeric ID
                // throws before anything is exported.
                var written = exporter.ExportPhotometries(args.Skip(2).Select(int.Parse).ToList(), 0, dialog.FolderPath,
                    args[1], dialog.PhotometryType, dialog.RotateBy90);
                Console.WriteLine("{0} file(s) written to {1}", written, dialog.FolderPath);
                foreach (var error in exporter.Errors)
                    Console.WriteLine("Error: {0} {1}", error.Key, error.Value?.Message);
                // Exit codes: 2 for too few arguments, 1 for a cancelled dialog or any recorded
                // error, 0 otherwise.
                return exporter.Errors.Count == 0 ? 0 : 1;
            }
        }
    }
}
