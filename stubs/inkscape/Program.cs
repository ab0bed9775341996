// Stand-in for Inkscape 0.92's command line, not Inkscape: it answers only the two calls that
// MainWindow.ConversionThread makes, and draws no paths or images. It goes where the program looks for
// Inkscape, lib/inkscape/inkscape.exe beside the program; a real portable Inkscape 0.92 there replaces it.
namespace Inkscape {
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Entry point of the stand-in
    /// </summary>
    public static class Program {
        /// <summary>
        /// Encoding that maps each byte of a PDF to one char and back
        /// </summary>
        private static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Run the export that the arguments ask for
        /// </summary>
        /// <param name="args">"IN.pdf" --export-plain-svg="OUT.svg" --vacuum-defs, or -f "IN.svg" --export-png="OUT.png" --export-dpi=N</param>
        public static void Main(String[] args) {
            String input = null;
            String svg = null;
            String png = null;
            double dpi = 96;
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "-f") {
                    input = args[++i];
                }
                else if (args[i].StartsWith("--export-plain-svg=")) {
                    svg = args[i].Substring("--export-plain-svg=".Length);
                }
                else if (args[i].StartsWith("--export-png=")) {
                    png = args[i].Substring("--export-png=".Length);
                }
                else if (args[i].StartsWith("--export-dpi=")) {
                    dpi = Program.Number(args[i].Substring("--export-dpi=".Length));
                }
                else if (!args[i].StartsWith("-")) {
                    input = args[i];
                }
            }
            if (svg != null) {
                Program.ExportSvg(input, svg);
            }
            if (png != null) {
                Program.ExportPng(input, png, dpi);
            }
        }

        /// <summary>
        /// Write the page size of a PDF and each string that it shows with Tj as a plain SVG
        /// </summary>
        /// <param name="pdf_path">path of the PDF</param>
        /// <param name="svg_path">path of the SVG to write</param>
        private static void ExportSvg(String pdf_path, String svg_path) {
            String pdf = Program.latin1.GetString(File.ReadAllBytes(pdf_path));
            Match box = Regex.Match(pdf, @"/MediaBox\s*\[\s*([-+\d.]+)\s+([-+\d.]+)\s+([-+\d.]+)\s+([-+\d.]+)\s*\]");
            double width = Program.Number(box.Groups[3].Value) - Program.Number(box.Groups[1].Value);
            double height = Program.Number(box.Groups[4].Value) - Program.Number(box.Groups[2].Value);
            StringBuilder svg = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
            svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + width.ToString(CultureInfo.InvariantCulture) + "\" height=\"" + height.ToString(CultureInfo.InvariantCulture) + "\">\n");
            // Only strings drawn with Tj are written, at a fixed 12px size; real Inkscape also
            // exports the page's paths, clip paths and images, which this stub never produces.
            foreach (Match stream in Regex.Matches(pdf, @"stream\r?\n(.*?)endstream", RegexOptions.Singleline)) {
                String data = stream.Groups[1].Value;
                int obj = pdf.LastIndexOf("obj", stream.Index);
                if (pdf.Substring(obj, stream.Index - obj).Contains("/FlateDecode")) {
                    data = Program.Inflate(data);
                }
                double x = 0;
                double y = 0;
                foreach (Match op in Regex.Matches(data, @"([-+\d.]+)\s+([-+\d.]+)\s+Td|\(((?:\\.|[^\\)])*)\)\s*Tj", RegexOptions.Singleline)) {
                    if (op.Groups[1].Success) {
                        x = Program.Number(op.Groups[1].Value);
                        y = Program.Number(op.Groups[2].Value);
                    }
                    else {
                        String text = Regex.Replace(op.Groups[3].Value, @"\\(.)", "$1", RegexOptions.Singleline);
                        svg.Append("<text style=\"font-size:12px\" x=\"" + x.ToString(CultureInfo.InvariantCulture) + "\" y=\"" + (height - y).ToString(CultureInfo.InvariantCulture) + "\"><tspan>" + SecurityElement.Escape(text) + "</tspan></text>\n");
                    }
                }
            }
            svg.Append("</svg>\n");
            File.WriteAllText(svg_path, svg.ToString());
        }

        /// <summary>
        /// Write a white PNG of the size of an SVG at the given resolution
        /// </summary>
        /// <param name="svg_path">path of the SVG</param>
        /// <param name="png_path">path of the PNG to write</param>
        /// <param name="dpi">dots per inch, 96 being one pixel a user unit</param>
        private static void ExportPng(String svg_path, String png_path, double dpi) {
            String svg = File.ReadAllText(svg_path);
            double width = Program.Number(Regex.Match(svg, "<svg[^>]*\\swidth=\"([\\d.]+)").Groups[1].Value);
            double height = Program.Number(Regex.Match(svg, "<svg[^>]*\\sheight=\"([\\d.]+)").Groups[1].Value);
            int w = Math.Max(1, (int)Math.Round(width * dpi / 96, MidpointRounding.AwayFromZero));
            int h = Math.Max(1, (int)Math.Round(height * dpi / 96, MidpointRounding.AwayFromZero));
            using (Bitmap bitmap = new Bitmap(w, h)) {
                using (Graphics graphics = Graphics.FromImage(bitmap)) {
                    // This stub always writes a blank white PNG, while real Inkscape renders the
                    // SVG's drawing into it.
                    graphics.Clear(Color.White);
                }
                bitmap.Save(png_path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Inflate the data of a /FlateDecode stream
        /// </summary>
        /// <param name="data">zlib data, one char a byte</param>
        /// <returns>the inflated data, one char a byte</returns>
        private static String Inflate(String data) {
            byte[] bytes = Program.latin1.GetBytes(data);
            using (DeflateStream deflate = new DeflateStream(new MemoryStream(bytes, 2, bytes.Length - 2), CompressionMode.Decompress)) {
                using (MemoryStream inflated = new MemoryStream()) {
                    deflate.CopyTo(inflated);
                    return Program.latin1.GetString(inflated.ToArray());
                }
            }
        }

        /// <summary>
        /// Parse a number written with a dot
        /// </summary>
        /// <param name="text">the number</param>
        /// <returns>its value</returns>
        private static double Number(String text) {
            return Double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
