/*
 * Converts every PDF in a chosen folder into an SVG whose graphics are flattened to an embedded
 * PNG while its text stays as SVG text elements, using a bundled Inkscape executable. The two
 * folder buttons fill the text boxes, and the start button checks both paths and hands them to a
 * background thread. That thread runs Inkscape twice per file, rewrites the markup with regular
 * expressions and deletes the intermediate files. Every UI update from the thread goes through
 * Dispatcher.Invoke with the delegates declared at the end, and closing the window while the
 * thread is alive asks whether to abort it.
 */
namespace iSP_Distiller___base {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;

    /// <summary>
    /// Main interface class use to interact with users
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Thread that performs the conversion
        /// </summary>
        private Thread conversion;

        /// <summary>
        /// Class constructor
        /// </summary>
        public MainWindow() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Set path of folder of PDF.
        /// </summary>
        /// <param name="sender">object invoked</param>
        /// <param name="e">event associated</param>
        private void pdf_folder_click(object sender, RoutedEventArgs e) {
            // Hiding the new-folder button means only an existing folder can be chosen as the PDF
            // source.
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog {
                ShowNewFolderButton = false,
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                this.txt_pdf_folder.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Set path of folder of SVG.
        /// </summary>
        /// <param name="sender">object invoked</param>
        /// <param name="e">event associated</param>
        private void svg_folder_click(object sender, RoutedEventArgs e) {
            // This dialog keeps the new-folder button, so an output folder can be created here.
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog {
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                this.txt_svg_folder.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Effective conversion
        /// </summary>
        /// <param name="sender">the object that fire this method</param>
        /// <param name="e">Routed event</param>
        private void start_conversion(object sender, RoutedEventArgs e) {
            // An empty box and a missing folder both show the same warning and start no thread.
            if (this.txt_pdf_folder.Text != "" && this.txt_svg_folder.Text != "") {
                if (Directory.Exists(this.txt_pdf_folder.Text) && Directory.Exists(this.txt_svg_folder.Text)) {
                    String path_pdf = this.txt_pdf_folder.Text;
                    String path_svg = this.txt_svg_folder.Text;
                    // The paths are copied into locals first, because the worker thread cannot
                    // read WPF controls owned by the UI thread.
                    this.conversion = new Thread(() => this.ConversionThread(path_pdf, path_svg));
                    this.conversion.Start();
                    ((System.Windows.Controls.Button)sender).IsEnabled = false;
                }
                else {
                    System.Windows.MessageBox.Show("Folders are not valid.", "Attention", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
            }
            else {
                System.Windows.MessageBox.Show("Folders are not valid.", "Attention", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Body of the conversion thread 
        /// </summary>
        /// <param name="path_pdf">path of pdf file folder</param>
        /// <param name="path_svg">path of svg folder</param>
        private void ConversionThread(String path_pdf, String path_svg) {
            DirectoryInfo directoryInfo = new DirectoryInfo(path_pdf);
            FileInfo[] files = directoryInfo.GetFiles("*.pdf");
            // With no PDFs, the bar maximum and status are never set, but the loop is skipped and
            // the end message still appears.
            if (files.Length != 0) {
                // Dispatcher.Invoke runs the callback on the UI thread and blocks the worker until
                // it returns.
                this.bar_loading.Dispatcher.Invoke(new MainWindow.UpdateMaxValueCallback(this.SetMaxValue), new object[] { files.Length });
                this.lbl_status.Dispatcher.Invoke(new MainWindow.SetStatusCallback(this.SetStatus), new object[] { files.Length });
            }

            foreach (FileInfo f in files) {
                // Only files whose extension is exactly ".pdf", in any letter case, are converted.
                if (f.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) {
                    // The temporary SVG keeps the full PDF name, so "report.pdf" is exported as
                    // "report.pdf.svg".
                    String par = "\"" + f.FullName + "\" --export-plain-svg=\"" + path_svg + @"\" + f.Name + ".svg\" --vacuum-defs";
                    this.lst_verbose.Dispatcher.Invoke(new MainWindow.SetActionCallback(this.SetAction), new object[] { "Converting " + f.Name });
                    Process inkscape = new Process();
                    ProcessStartInfo proc_info = new ProcessStartInfo {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = AppDomain.CurrentDomain.BaseDirectory + @"/lib/inkscape/inkscape.exe",
                        Arguments = par,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + @"/lib/inkscape",
                    };
                    inkscape.StartInfo = proc_info;
                    inkscape.Start();
                    // The wait is needed so the exported SVG exists before it is checked and read.
                    inkscape.WaitForExit();
                    // If Inkscape produced no SVG, the file is logged as an error and the progress
                    // bar does not advance for it.
                    if (!File.Exists(path_svg + "/" + f.Name + ".svg")) {
                        this.lst_verbose.Dispatcher.Invoke(new MainWindow.SetActionCallback(this.SetAction), new object[] { "Error converting " + f.Name });
                        continue;
                    }
                    // Removing the last four characters drops ".pdf", so "report.pdf" is shown as
                    // "report.svg".
                    this.lst_verbose.Dispatcher.Invoke(new MainWindow.SetActionCallback(this.SetAction), new object[] { "Optimizing " + f.Name.Remove(f.Name.Length - 4, 4) + ".svg" });

                    StreamReader sr = new StreamReader(path_svg + "/" + f.Name + ".svg");
                    String svg = sr.ReadToEnd();
                    // The reader is closed before the same file is rewritten further down.
                    sr.Close();
                    // Line breaks are removed so the later patterns, whose "." does not match a
                    // newline, can span what were separate lines.
                    svg = Regex.Replace(svg, @"\r\n?|\n", "");
                    svg = Regex.Replace(svg, "/\\s\\s+/g", "");
                    // These patterns remove, in order, image use elements, id attributes, tspan
                    // open and close tags, text from each "inkscape:" to the next quote, and the
                    // opening of each path with its style value.
                    svg = Regex.Replace(svg, "<use xlink:href=\"#image(.|\\n)*?\\/>", "");
                    svg = Regex.Replace(svg, "id=\"(.|\\n)*?\"", "");
                    svg = Regex.Replace(svg, "<tspan(.|\\n)*?>", "");
                    svg = Regex.Replace(svg, "</tspan(.|\\n)*?>", "");
                    svg = Regex.Replace(svg, "inkscape:(.|\\n)*?\"", "");
                    svg = Regex.Replace(svg, "<path style=\"(.|\\n)*?\"", "");

                    // A copy that still contains the text is kept for building the final SVG.
                    String svg_with_text = svg;
                    // With text removed and the file saved, the PNG rendered next holds only the
                    // non-text graphics.
                    svg = Regex.Replace(svg, "(<text.*?text>)", "");
                    StreamWriter sw = new StreamWriter(path_svg + "/" + f.Name + ".svg", false);
                    sw.WriteLine(svg);
                    sw.Close();

                    // The PNG is written beside the temporary SVG as "report.pdf.png", rendered at
                    // 3 DPI.
                    String par_png = "-f \"" + path_svg + @"\" + f.Name + ".svg\" --export-png=\"" + path_svg + @"\" + f.Name + ".png\" --export-dpi=3";
                    Process inkscape_png = new Process();
                    ProcessStartInfo proc_png = new ProcessStartInfo {
                        WindowStyle = ProcessWindowStyle.Normal,
                        FileName = AppDomain.CurrentDomain.BaseDirectory + @"/lib/inkscape/inkscape.exe",
                        Arguments = par_png,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + @"/lib/inkscape",
                    };
                    inkscape_png.StartInfo = proc_png;
                    inkscape_png.Start();
                    // The wait guarantees the PNG exists before it is read for embedding.
                    inkscape_png.WaitForExit();
                    // From here on, the work continues on the copy that keeps its text elements.
                    svg = svg_with_text;

                    // Clip paths, paths, the XML declaration and the closing svg tag are removed,
                    // so only the svg opening tag and the text remain.
                    svg = Regex.Replace(svg, "(<clipPath.*?\\/clipPath>)", "");
                    svg = Regex.Replace(svg, "(<path.*?\\/>)", "");
                    svg = Regex.Replace(svg, "(<\\?xml.*?\\?>)", "");
                    svg = Regex.Replace(svg, "(</svg.*?>)", "");
                    // Runs of whitespace or "&nbsp;" become one space, so height="841.89" still
                    // matches the attribute patterns below.
                    svg = Regex.Replace(svg, "(?:\\s|&nbsp;)+", " ");

                    Regex re_svg = new Regex("(<svg.*?>)", RegexOptions.IgnoreCase); 
                    Regex re_height = new Regex("(<svg.*?height=\"(.*?)\".*?>)", RegexOptions.IgnoreCase); 
                    Regex re_width = new Regex("(<svg.*?width=\"(.*?)\".*?>)", RegexOptions.IgnoreCase);
                    // Group 2 is the attribute value, for example "841.89"; with no match it is an
                    // empty string.
                    String height = re_height.Match(svg).Groups[2].Value;
                    String width = re_width.Match(svg).Groups[2].Value;
                    // The PNG is embedded as base64 right after the first svg tag, with the page
                    // size as its width and height; the final 1 limits the replacement to one
                    // match.
                    svg = re_svg.Replace(svg, "$1<g transform=\"matrix(1,0,0,1,0,0)\"><image width=\"" + width + "\" height=\"" + height + "\" xlink:href=\"data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(path_svg + @"\" + f.Name + ".png")) + "\" /></g>", 1);

                    //Patch to include xmlns:xlink attribute
                    if (!svg.Contains("xmlns:xlink")) {
                        // Index 4 lies just past "<svg" when the text begins with that tag.
                        svg = svg.Insert(4, " xmlns:xlink=\"http://www.w3.org/1999/xlink\"");
                    }

                    // The closing tag removed earlier is added back once at the very end.
                    svg += "</svg>";
                    // Each text style is replaced by an opaque black fill, so the text shows on
                    // top of the image.
                    svg = Regex.Replace(svg, "(<text style=\")(.*?)(\".*?<\\/text>)", "$1fill:#000;fill-opacity:1;$3");

                    // The final file drops ".pdf", so "report.pdf" ends as "report.svg" and the
                    // temporary "report.pdf.svg" is kept separate.
                    StreamWriter sw2 = new StreamWriter(path_svg + "/" + f.Name.Remove(f.Name.Length - 4, 4) + ".svg", false);
                    sw2.WriteLine(svg);
                    sw2.Close();

                    // The intermediate PNG and SVG are deleted only after the final SVG is
                    // written.
                    File.Delete(path_svg + @"\" + f.Name + ".png");
                    File.Delete(path_svg + "/" + f.Name + ".svg");

                    this.bar_loading.Dispatcher.Invoke(new MainWindow.UpdateValueCallback(this.UpdateValue), new object[] { 1 });
                    // The status is set after the bar has advanced, so it shows the new count, for
                    // example "3/10".
                    this.lbl_status.Dispatcher.Invoke(new MainWindow.SetStatusCallback(this.SetStatus), new object[] { files.Length });
                }
            }

            // Both end messages are sent even if some files failed.
            this.lst_verbose.Dispatcher.Invoke(new MainWindow.SetActionCallback(this.SetAction), new object[] { "End conversion!" });
            // EndWork shows a message and re-enables the start button, allowing another run.
            this.Dispatcher.Invoke(new MainWindow.EndWorkCallback(this.EndWork));
        }

        /// <summary>
        /// Update value of progress bar, conversion
        /// </summary>
        /// <param name="value">value to add to the current value</param>
        private void UpdateValue(int value) {
            // Each finished file adds 1, so the value counts the files converted so far.
            this.bar_loading.Value = this.bar_loading.Value + value;
        }

        /// <summary>
        /// Update maximum value
        /// </summary>
        /// <param name="value">maximum value</param>
        private void SetMaxValue(int value) {
            // The maximum equals the number of PDF files, so a full bar means every file was
            // processed.
            this.bar_loading.Maximum = value;
        }

        /// <summary>
        /// Set the action performed by the conversion thread
        /// </summary>
        /// <param name="action">The action</param>
        private void SetAction(String action) {
            // Each message becomes a new list entry; earlier entries are never removed.
            this.lst_verbose.Items.Add(new ListBoxItem {
                Content = action
            });
            // Scrolling to the last entry keeps the newest message in view.
            this.lst_verbose.ScrollIntoView(this.lst_verbose.Items[this.lst_verbose.Items.Count - 1]);
        }

        /// <summary>
        /// Update the label of bar_loading with the number of cnoversion perfomed
        /// </summary>
        /// <param name="tot">total number of conversion</param>
        private void SetStatus(int tot) {
            // The label shows the bar's current value over the total, for example "3/10".
            this.lbl_status.Content = this.bar_loading.Value + @"/" + tot;
        }

        /// <summary>
        /// End conversion
        /// </summary>
        private void EndWork() {
            System.Windows.MessageBox.Show("End conversion!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            // The button is re-enabled only here, after the worker has finished all files.
            this.btn_start.IsEnabled = true;
        }

        /// <summary>
        /// Window closing event
        /// </summary>
        /// <param name="sender">the object sender</param>
        /// <param name="e">the event</param>
        private void closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // When no conversion has ever started, or it has already finished, the window closes
            // without asking.
            if (this.conversion != null) {
                if (this.conversion.IsAlive) {
                    MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show(this, "Do you want cancel the current conversion", "Attention", System.Windows.MessageBoxButton.YesNo);
                    if (messageBoxResult != System.Windows.MessageBoxResult.Yes) {
                        // Answering No cancels the close and leaves the conversion running.
                        e.Cancel = true;
                    }
                    else {
                        // Answering Yes aborts the worker thread, and the window then closes.
                        this.conversion.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// Callback used to signal the end of the work
        /// </summary>
        public delegate void EndWorkCallback();

        /// <summary>
        /// Callback used to add an action to the list
        /// </summary>
        /// <param name="message">the action</param>
        public delegate void SetActionCallback(String message);

        /// <summary>
        /// Callback used to update the status label
        /// </summary>
        /// <param name="tot">total number of conversion</param>
        public delegate void SetStatusCallback(int tot);

        /// <summary>
        /// Callback used to set the maximum value of the progress bar
        /// </summary>
        /// <param name="value">maximum value</param>
        public delegate void UpdateMaxValueCallback(int value);

        /// <summary>
        /// Callback used to increase the value of the progress bar
        /// </summary>
        /// <param name="value">value to add</param>
        public delegate void UpdateValueCallback(int value);
    }
}
