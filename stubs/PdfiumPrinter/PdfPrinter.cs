// Stand-in for the PdfiumPrinter package, which the registry does not serve: it hands each job
// to CUPS through its lp command instead of rendering the PDF itself.
using System;
using System.Diagnostics;

namespace PdfiumPrinter {
    public class PdfPrinter {
        readonly string printerName;

        // A null or left-out name prints on CUPS's default printer.
        public PdfPrinter(string printerName = null) {
            this.printerName = printerName;
        }

        public void Print(string filePath, short numberOfCopies, string documentName) {
            var psi = new ProcessStartInfo("lp") { RedirectStandardError = true };
            if (printerName != null) {
                psi.ArgumentList.Add("-d");
                psi.ArgumentList.Add(printerName);
            }
            psi.ArgumentList.Add("-n");
            psi.ArgumentList.Add(numberOfCopies.ToString());
            psi.ArgumentList.Add("-t");
            psi.ArgumentList.Add(documentName);
            psi.ArgumentList.Add("-s");
            psi.ArgumentList.Add(filePath);
            using var lp = Process.Start(psi);
            var error = lp.StandardError.ReadToEnd();
            lp.WaitForExit();
            if (lp.ExitCode != 0) {
                throw new InvalidOperationException(error.Trim());
            }
        }
    }
}
