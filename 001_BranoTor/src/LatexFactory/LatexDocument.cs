using SharedUtility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace BranoTor.LatexFactory
{
    /// <summary>
    /// Collects the Lat* pieces as LaTeX in the order they are added and turns them into a PDF with
    /// lualatex. Each piece is written when it is added, so later changes to a font it uses do not
    /// change it.
    /// </summary>
    public class LatexDocument
    {
        private const string _documentName = "document";
        private const string _defaultLatexExecutable = "lualatex";
        private const int _latexTimeoutInMilliseconds = 120000;

        private readonly string _latexBinaryPath;
        private readonly string _workingDirectory;
        private readonly List<string> _body = new List<string>();

        /// <summary>
        /// Page margins in centimetres.
        /// </summary>
        private readonly LatMargin _margin = new LatMargin();

        /// <summary>
        /// A null binary path runs lualatex from the PATH. The working directory holds the .tex
        /// file, the images and lualatex's output.
        /// </summary>
        public LatexDocument(string latexBinaryPath, string workingDirectory)
        {
            _latexBinaryPath = string.IsNullOrEmpty(latexBinaryPath) ? _defaultLatexExecutable : latexBinaryPath;
            _workingDirectory = workingDirectory;
        }

        #region Pieces
        /// <summary>
        /// The path is a file or the name of an image embedded in this assembly; an image that
        /// cannot be found is logged and left out.
        /// </summary>
        public void Add(LatImage image)
        {
            string fileName = ProvideImage(image.Path);
            if (fileName == null)
            {
                Logging.LogError("Image not found for the PDF: " + image.Path);
                return;
            }

            var builder = new StringBuilder();
            builder.Append(@"\noindent\includegraphics{" + fileName + "}");
            if (!string.IsNullOrEmpty(image.Caption))
            {
                builder.Append(@"\\" + ApplyFont(image.CaptionFont, image.Caption));
            }
            builder.Append(@"\par");
            _body.Add(builder.ToString());
        }

        public void Add(LatText text)
        {
            string content = @"\leavevmode" + ApplyFont(text.Font, text.Text) + (text.IsNewLine ? @"\\" : string.Empty);
            _body.Add(text.IsCenter ? @"\begin{center}" + content + @"\end{center}" : content);
        }

        /// <summary>
        /// Rows whose cells are all null are left out; a null cell is an empty cell.
        /// </summary>
        public void Add(LatTable table)
        {
            int columns = table.ColumnNames.Length;
            double totalWidth = table.ColumnSizes.Sum(size => double.Parse(size, CultureInfo.InvariantCulture));
            string border = table.Borders ? "|" : string.Empty;
            string rowEnd = table.Borders ? @"\\ \hline" : @"\\";

            var builder = new StringBuilder();
            if (table.IsCentered)
            {
                builder.AppendLine(@"\begin{center}");
            }

            builder.Append(@"\begin{tabular}{" + border);
            foreach (string size in table.ColumnSizes)
            {
                double fraction = double.Parse(size, CultureInfo.InvariantCulture) / totalWidth;
                builder.Append(string.Format(CultureInfo.InvariantCulture, @"p{{\dimexpr {0:0.####}\linewidth-2\tabcolsep\relax}}", fraction) + border);
            }
            builder.AppendLine("}");
            if (table.Borders)
            {
                builder.AppendLine(@"\hline");
            }

            if (!string.IsNullOrEmpty(table.HeaderColor))
            {
                builder.Append(@"\rowcolor{" + table.HeaderColor + "}");
            }
            builder.AppendLine(string.Join(" & ", table.ColumnNames.Select(name => ApplyFont(table.HeaderFont, name))) + rowEnd);

            for (int row = 0; row < table.Elements.GetLength(0); row++)
            {
                var cells = Enumerable.Range(0, columns).Select(column => table.Elements[row, column]).ToArray();
                if (cells.All(cell => cell == null))
                {
                    continue;
                }
                builder.AppendLine(string.Join(" & ", cells.Select(cell => ApplyFont(table.Font, cell ?? string.Empty))) + rowEnd);
            }

            builder.Append(@"\end{tabular}");
            if (table.IsCentered)
            {
                builder.Append(Environment.NewLine + @"\end{center}");
            }
            _body.Add(builder.ToString());
        }

        /// <summary>
        /// Adds vertical space in points.
        /// </summary>
        public void AddVerticalSpace(int points)
        {
            _body.Add(@"\vspace{" + points + "pt}");
        }
        #endregion

        /// <summary>
        /// Writes the .tex file into the working directory, runs lualatex there and copies the PDF
        /// to the given path. Returns false, after logging, when no PDF came out.
        /// </summary>
        public bool CreatePdf(string path)
        {
            try
            {
                Directory.CreateDirectory(_workingDirectory);
                string texFile = Path.Combine(_workingDirectory, _documentName + ".tex");
                string pdfFile = Path.Combine(_workingDirectory, _documentName + ".pdf");
                File.WriteAllText(texFile, CreateTex(), new UTF8Encoding(false));
                File.Delete(pdfFile);

                var startInfo = new ProcessStartInfo
                {
                    FileName = _latexBinaryPath,
                    Arguments = "-interaction=nonstopmode " + _documentName + ".tex",
                    WorkingDirectory = _workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };

                using (var process = Process.Start(startInfo))
                {
                    // The output is read to its end so a full pipe cannot stall lualatex.
                    process.StandardOutput.ReadToEnd();
                    if (!process.WaitForExit(_latexTimeoutInMilliseconds))
                    {
                        process.Kill();
                    }
                    if (process.ExitCode != 0)
                    {
                        Logging.LogWarn("lualatex ended with exit code " + process.ExitCode + ", see " + Path.Combine(_workingDirectory, _documentName + ".log"));
                    }
                }

                if (!File.Exists(pdfFile))
                {
                    Logging.LogError("lualatex did not create a PDF.");
                    return false;
                }

                File.Copy(pdfFile, path, true);
                Logging.LogInfo("PDF saved to " + path);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogError("Creating the PDF failed: " + e.Message);
                return false;
            }
        }

        private string CreateTex()
        {
            var builder = new StringBuilder();
            builder.AppendLine(@"\documentclass{article}");
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, @"\usepackage[top={0}cm,bottom={1}cm,left={2}cm,right={3}cm]{{geometry}}", _margin.Top, _margin.Bottom, _margin.Left, _margin.Right));
            builder.AppendLine(@"\usepackage{graphicx}");
            builder.AppendLine(@"\usepackage{colortbl}");
            builder.AppendLine(@"\definecolor{LightBlack}{gray}{0.2}");
            builder.AppendLine(@"\definecolor{Gray}{gray}{0.85}");
            builder.AppendLine(@"\setlength{\parindent}{0pt}");
            builder.AppendLine(@"\pagestyle{empty}");
            builder.AppendLine(@"\begin{document}");
            foreach (string piece in _body)
            {
                builder.AppendLine(piece);
            }
            builder.AppendLine(@"\end{document}");
            return builder.ToString();
        }

        /// <summary>
        /// Plain text with LaTeX's special characters written so that they print as themselves.
        /// </summary>
        public static string Escape(string text)
        {
            return text == null ? null : Regex.Replace(text, @"[\\{}$&#_%~^]", match =>
                match.Value == @"\" ? @"\textbackslash{}" : match.Value == "~" ? @"\textasciitilde{}" : match.Value == "^" ? @"\textasciicircum{}" : @"\" + match.Value);
        }

        /// <summary>
        /// Size, colour and style of the font, in a group so they end with the text.
        /// </summary>
        private static string ApplyFont(LatFont font, string text)
        {
            if (font == null)
            {
                return text;
            }
            string styled = string.Format(string.IsNullOrEmpty(font.Type) ? LatFont.sTextTypeDefault : font.Type, text);
            string color = string.IsNullOrEmpty(font.Color) ? string.Empty : @"\color{" + font.Color + "}";
            return "{" + font.Size + " " + color + styled + "}";
        }

        /// <summary>
        /// Copies the image into the working directory and returns its file name there, or null.
        /// </summary>
        private string ProvideImage(string imagePath)
        {
            Directory.CreateDirectory(_workingDirectory);
            if (File.Exists(imagePath))
            {
                string fileName = Path.GetFileName(imagePath);
                File.Copy(imagePath, Path.Combine(_workingDirectory, fileName), true);
                return fileName;
            }

            Assembly assembly = typeof(LatexDocument).Assembly;
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => Path.GetFileNameWithoutExtension(name).EndsWith("." + imagePath));
            if (resourceName == null)
            {
                return null;
            }

            string resourceFileName = imagePath + Path.GetExtension(resourceName);
            using (Stream resource = assembly.GetManifestResourceStream(resourceName))
            using (FileStream file = File.Create(Path.Combine(_workingDirectory, resourceFileName)))
            {
                resource.CopyTo(file);
            }
            return resourceFileName;
        }
    }
}
