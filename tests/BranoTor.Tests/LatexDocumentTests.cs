/*
 * Builds a LaTeX report with LatexDocument and checks both the generated document.tex in the work
 * folder and the PDF's text, which is extracted with the external pdftotext tool. The first test
 * passes null as the binary path and expects a PDF, so it depends on a LaTeX installation being
 * found and on pdftotext being on the PATH. The second test expects false and no PDF when the
 * binary path does not exist. Each test has its own temp folder, which Dispose deletes if it was
 * created.
 */
using BranoTor.LatexFactory;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BranoTor.Tests
{
    public class LatexDocumentTests : IDisposable
    {
        private readonly string _tempDirectory = Path.Combine(Path.GetTempPath(), "BranoTorLatex-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_tempDirectory))
            {
                Directory.Delete(_tempDirectory, true);
            }
        }

        /// <summary>
        /// Builds the report as App.CreateTexDocument does: logo, title, date and a service table
        /// whose last row stays null because that service had no status.
        /// </summary>
        [Fact]
        public void CreatePdf_WritesTitleAndRowsAndSkipsNullRows()
        {
            string workDirectory = Path.Combine(_tempDirectory, "Latex");
            string pdfPath = Path.Combine(_tempDirectory, "report.pdf");
            var document = new LatexDocument(null, workDirectory);

            var titleFont = new LatFont("{0}", "\\Large", "LightBlack");
            document.Add(new LatImage("IDI_BranoTor_PDFLogo"));
            document.Add(new LatText("\\qquad BranoTor Report v1.2.3", titleFont, true, true));
            document.AddVerticalSpace(5);
            // The font object is shared and changed after the title is added. Switching it to
            // \normalsize here gives the date line its own size without altering the title already
            // added.
            titleFont.Size = "\\normalsize";
            document.Add(new LatText("\\newline Date Created: 01/02/2024", titleFont, true, true));
            titleFont.ResetFont();

            var content = new string[3, 2];
            content[0, 0] = "System up-time";
            content[0, 1] = "OK";
            content[1, 0] = "Low storage";
            content[1, 1] = "\\textbf{Warning}";
            // The cell text \textbf{Warning} goes in as LaTeX, so the PDF holds the plain word
            // Warning, which the text check looks for.
            document.Add(new LatTable(content, new[] { "2", "1.5" }, new[] { "Monitored feature", "Status" },
                titleFont, new LatFont("\\textbf{{{0}}}", "\\small", "LightBlack"), "Gray", true, true));

            Assert.True(document.CreatePdf(pdfPath));

            string text = PdfToText(pdfPath);
            Assert.Contains("BranoTor Report v1.2.3", text);
            Assert.Contains("Date Created: 01/02/2024", text);
            Assert.Contains("Monitored feature", text);
            Assert.Contains("System up-time", text);
            Assert.Contains("Warning", text);

            // The title keeps the size its font had when it was added.
            string tex = File.ReadAllText(Path.Combine(workDirectory, "document.tex"));
            Assert.Contains("{\\Large \\color{LightBlack}\\qquad BranoTor Report", tex);
            // Two rows and the header; the null row adds none.
            Assert.Equal(3, tex.Split(new[] { "\\\\ \\hline" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void CreatePdf_WithoutLatexBinary_ReturnsFalse()
        {
            var document = new LatexDocument(Path.Combine(_tempDirectory, "missing-lualatex"), Path.Combine(_tempDirectory, "Latex"));
            document.Add(new LatText("text"));

            // CreatePdf must report false rather than throw when the binary cannot be started, and
            // must leave no PDF behind.
            Assert.False(document.CreatePdf(Path.Combine(_tempDirectory, "report.pdf")));
            Assert.False(File.Exists(Path.Combine(_tempDirectory, "report.pdf")));
        }

        private static string PdfToText(string pdfPath)
        {
            // The trailing - makes pdftotext write the text to standard output. The output is read
            // fully before WaitForExit, so a full pipe cannot block the tool.
            var startInfo = new ProcessStartInfo("pdftotext", "\"" + pdfPath + "\" -")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return text;
            }
        }
    }
}
