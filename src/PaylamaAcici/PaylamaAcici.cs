/*
 * Reads a chosen distribution file without installing anything and shows what it holds. Oxu tries
 * to open the file as a ZIP archive on a worker thread and collects every named entry with a type
 * label from TurAdi and its size. It takes the version and product name from .ini, .mft or
 * version.txt entries; failing that, it takes the version from a four-part number in the path.
 * Flags derived from entry names and the path pick the distribution-type text, and SetInfo
 * rebuilds the info panel from five strings. Numune fills the same grid and panel with fixed
 * sample data, and PrepareShot reuses it for screenshot mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio.PaylamaAcici
{
    /// <summary>
    /// Derives from KyForm, whose constructor has already built the header, status bar and Body
    /// panel by the time this constructor body runs.
    /// </summary>
    public class MainForm : KyForm
    {
        const string AboutText =
            "1C platforma və ya konfiqurasiya paylamasını (1cv8.efd, setup.exe, template qovluğu) açmadan onun tərkibini göstərir: versiya, paylama növü, şablon faylları və daxili fayllar.\n\n" +
            "Hansı versiyanın quraşdırılacağını, paylamanın tam olub-olmadığını və quraşdırma yolunu yoxlamaq üçün. Tamamilə oflayn işləyir — faylı yalnız oxuyur, heç nə quraşdırmır.";

        private readonly TextBox _file = new TextBox();
        /// <summary>
        /// SetInfo places card rows at y offsets 2 to 94, so the fixed 118-pixel height must cover
        /// the last row plus padding.
        /// </summary>
        private readonly Panel _info = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = Color.White, Padding = new Padding(14, 10, 14, 10) };
        private readonly DataGridView _grid = new DataGridView();

        public MainForm()
            : base("Paylama Açıcısı", "1C paylamasının (.efd / setup) versiyası və tərkibi", AboutText)
        {
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 6, 0, 4) };
            top.Controls.Add(new Label { Text = "Paylama faylı:", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 8, 6, 0) });
            _file.Width = 480; _file.Font = Ky.UiFont; _file.Margin = new Padding(0, 6, 6, 0);
            top.Controls.Add(_file);
            top.Controls.Add(Ky.Btn("Fayl seç...", false, (s,e)=>{
                using (var d = new OpenFileDialog { Filter = "1C paylaması (*.efd;*.exe;*.zip;setup.*)|*.efd;*.exe;*.zip;setup.*|Bütün fayllar (*.*)|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK) _file.Text = d.FileName;
            }));
            // Oxu catches its own exceptions, so awaiting it in an async void handler does not let
            // failures escape to the message loop.
            top.Controls.Add(Ky.Btn("Oxu", true, async (s,e)=> await Oxu()));
            top.Controls.Add(Ky.Btn("Nümunə", false, (s,e)=> Numune()));

            var line = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Ky.Yellow };

            Ky.StyleGrid(_grid);
            _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false;
            _grid.Columns.Add("n", "Daxili fayl"); _grid.Columns.Add("t", "Növ"); _grid.Columns.Add("s", "Ölçü");
            _grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _grid.Columns[1].Width = 220; _grid.Columns[2].Width = 110;

            // Docked controls are laid out in reverse order of adding, so adding the Fill grid
            // first and the top bar last stacks top, line and _info downward and lets the grid
            // take the remaining space.
            Body.Controls.Add(_grid);
            Body.Controls.Add(_info);
            Body.Controls.Add(line);
            Body.Controls.Add(top);

            SetInfo("Paylama faylını seçin və \"Oxu\" basın.", "", "", "", "");
            Status = "1cv8.efd, setup.exe və ya template qovluğundakı faylı seçin.";
        }

        private void SetInfo(string ver, string tur, string sablon, string olcu, string yol)
        {
            _info.Controls.Clear();
            // Both empty marks the idle prompt, which is shown as one gray label with no cards;
            // after a read, Oxu always passes a non-empty tur, so the cards are used.
            if (tur.Length == 0 && sablon.Length == 0)
            { _info.Controls.Add(new Label { Text = ver, Font = Ky.UiFont, ForeColor = Ky.Gray, AutoSize = true, Location = new Point(0, 4) }); return; }
            // An empty version shows a dash, still in the red value color.
            AddCard("Versiya:", ver.Length > 0 ? ver : "—", 2, Ky.Red);
            AddCard("Paylama növü:", tur, 26);
            AddCard("Şablon / məhsul:", sablon, 50);
            AddCard("Daxili fayllar:", olcu, 74);
            AddCard("Fayl yolu:", yol, 94, Ky.Gray);
        }

        private async Task Oxu()
        {
            string p = _file.Text.Trim();
            if (p.Length == 0 || !File.Exists(p)) { Ky.Info(this, "Mövcud paylama faylını seçin."); return; }
            // The grid is cleared before reading, so if the read fails it stays empty while the
            // info panel keeps its previous content.
            Cursor = Cursors.WaitCursor; _grid.Rows.Clear();
            try
            {
                var fi = new FileInfo(p);
                string ver = ""; string tur = ""; string sablon = "";
                var entries = new List<Tuple<string, string, long>>();
                /* faylları oxumaq UI threadini kilitləyə bilər */
                bool zipOk = false;
                try
                {
                    // The worker writes the captured locals entries, ver, sablon and zipOk, and
                    // the UI thread reads them only after the await, so nothing touches them
                    // concurrently.
                    await Task.Run(delegate
                    {
                        // OpenRead throws for files that are not ZIP archives; the catch below
                        // sets zipOk to false and leaves any entries already added, and detection
                        // then falls back on the path.
                        using (var z = ZipFile.OpenRead(p))
                        {
                            zipOk = true;
                            // Sorting by full path keeps the grid in alphabetical order regardless
                            // of the archive's internal order.
                            foreach (var en in z.Entries.OrderBy(x => x.FullName))
                            {
                                // Entries with an empty Name are directory entries (their full
                                // name ends in a slash), so they are skipped.
                                if (string.IsNullOrEmpty(en.Name)) continue;
                                entries.Add(Tuple.Create(en.FullName, TurAdi(en.Name), en.Length));
                                // Matching entries keep being read until one yields a version;
                                // each one read may also overwrite sablon, so the product name
                                // comes from the last file read while the version was still empty.
                                if (ver.Length == 0 && (en.Name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) || en.Name.EndsWith(".mft", StringComparison.OrdinalIgnoreCase) || en.Name.Equals("version.txt", StringComparison.OrdinalIgnoreCase)))
                                {
                                    using (var sr = new StreamReader(en.Open()))
                                    {
                                        string txt = sr.ReadToEnd();
                                        // The version needs four dot-separated number groups, for
                                        // example "Version=8.3.27.1486" gives "8.3.27.1486"; a
                                        // three-part "8.3.27" does not match.
                                        var m = Regex.Match(txt, @"\b(\d+\.\d+\.\d+\.\d+)\b");
                                        if (m.Success) ver = m.Groups[1].Value;
                                        // The dot does not match a newline, so the capture ends at
                                        // the line end, and Trim strips a trailing carriage
                                        // return: "Name = Product\r\n" gives "Product".
                                        var sm = Regex.Match(txt, @"Name\s*=\s*(.+)", RegexOptions.IgnoreCase);
                                        if (sm.Success) sablon = sm.Groups[1].Value.Trim();
                                    }
                                }
                            }
                        }
                    });
                }
                catch { zipOk = false; }
                if (ver.Length == 0)
                {
                    // The file name comes first in the searched text, so a version in the name
                    // wins over one in the folder path; underscores are accepted and normalized,
                    // e.g. "8_3_27_1486" becomes "8.3.27.1486".
                    var m = Regex.Match(Path.GetFileName(p) + " " + p, @"(\d+[._]\d+[._]\d+[._]\d+)");
                    if (m.Success) ver = m.Groups[1].Value.Replace('_', '.');
                }
                bool isPlatform = entries.Any(x => x.Item1.IndexOf("1cv8", StringComparison.OrdinalIgnoreCase) >= 0 || x.Item1.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0)
                                  || p.IndexOf("1cv8", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isConfig = entries.Any(x => x.Item1.EndsWith(".cf", StringComparison.OrdinalIgnoreCase) || x.Item1.EndsWith(".cfu", StringComparison.OrdinalIgnoreCase) || x.Item1.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0);
                // Precedence is configuration, then platform, then plain ZIP, then unknown; an
                // archive holding both setup.exe and a .cfu file is therefore reported as a
                // configuration template.
                tur = isConfig ? "Konfiqurasiya şablonu (template: .cf/.cfu)" :
                      isPlatform ? "Platforma paylaması (1cv8)" :
                      zipOk ? "Arxiv paylaması (ZIP tərkibli)" : "Naməlum / sıxılmamış paylama";
                // The default product text applies only when no "Name =" line was found in the
                // archive.
                if (sablon.Length == 0) sablon = isConfig ? "Konfiqurasiya təhvili" : (isPlatform ? "1C:Enterprise platforması" : "—");

                foreach (var entry in entries) _grid.Rows.Add(entry.Item1, entry.Item2, Ky.Hr(entry.Item3));
                // With no entries, for example a non-ZIP file, a single placeholder row shows the
                // size of the whole file instead.
                if (entries.Count == 0) _grid.Rows.Add("(fayl sıxılmış/binary paylamadır — daxili siyahı oxunmadı)", "—", Ky.Hr(fi.Length));

                SetInfo(ver, tur, sablon,
                        entries.Count > 0 ? entries.Count + " fayl · cəmi " + Ky.Hr(entries.Sum(x => x.Item3)) : "cəmi " + Ky.Hr(fi.Length),
                        p);
                Status = "Paylama oxundu: " + tur + (ver.Length > 0 ? " · versiya " + ver : "") + " · " + (entries.Count > 0 ? entries.Count + " fayl" : Ky.Hr(fi.Length));
            }
            catch (Exception ex) { Ky.Error(this, ex, "Paylama oxunmadı"); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Matches the extension case-insensitively, so "SETUP.EXE" and "setup.exe" get the same
        /// label; an unlisted extension is uppercased, so "data.xml" gives "XML fayl", and a name
        /// with no extension gives "Fayl".
        /// </summary>
        private static string TurAdi(string name)
        {
            string e = Path.GetExtension(name).ToLowerInvariant();
            switch (e)
            {
                case ".exe": return "Quraşdırıcı (exe)";
                case ".msi": return "MSI paketi";
                case ".cf": return "Konfiqurasiya (.cf)";
                case ".cfu": return "Yeniləmə təhvili (.cfu)";
                case ".mft": return "Manifest (.mft)";
                case ".ini": return "Parametrlər (.ini)";
                case ".dll": return "Kitabxana (.dll)";
                case ".txt": return "Mətn";
            }
            return e.Length <= 1 ? "Fayl" : e.Substring(1).ToUpperInvariant() + " fayl";
        }

        /// <summary>
        /// Fills the grid and panel from fixed data without touching the disk, so the sample path
        /// need not exist; the hard-coded count 6 in the status text must match the items array.
        /// </summary>
        private void Numune()
        {
            _file.Text = @"D:\1C_Distr\8.3.27.1486\1cv8.efd";
            _grid.Rows.Clear();
            var items = new[] {
                Tuple.Create("setup.exe", "Quraşdırıcı (exe)", 1245184L),
                Tuple.Create("1CEnterprise 8.msi", "MSI paketi", 412401664L),
                Tuple.Create("setup.ini", "Parametrlər (.ini)", 2048L),
                Tuple.Create("1cv8.mft", "Manifest (.mft)", 1536L),
                Tuple.Create("adminstallrelease.mft", "Manifest (.mft)", 980L),
                Tuple.Create("1049/license.txt", "Mətn", 18432L),
            };
            foreach (var item in items) _grid.Rows.Add(item.Item1, item.Item2, Ky.Hr(item.Item3));
            SetInfo("8.3.27.1486", "Platforma paylaması (1cv8)", "1C:Enterprise platforması (x64)",
                    items.Length + " fayl · cəmi " + Ky.Hr(items.Sum(x => x.Item3)), @"D:\1C_Distr\8.3.27.1486\1cv8.efd");
            Status = "Nümunə: 1C:Enterprise platforması · versiya 8.3.27.1486 · 6 fayl";
        }

        /// <summary>
        /// The base form calls this in screenshot mode before capturing, so the captured image
        /// shows a populated form instead of the empty prompt.
        /// </summary>
        protected override void PrepareShot()
        {
            Numune();
        }

        /// <summary>
        /// Each card is a bold gray key at x 0 and its value at x 150 on the same y; a null color
        /// falls back to the default dark value color.
        /// </summary>
        private void AddCard(string k, string v, int y, Color? vc = null)
        {
            _info.Controls.Add(new Label { Text = k, Font = Ky.UiBold, ForeColor = Ky.Gray, AutoSize = true, Location = new Point(0, y) });
            _info.Controls.Add(new Label { Text = v, Font = Ky.UiFont, ForeColor = vc ?? Ky.Dark, AutoSize = true, Location = new Point(150, y) });
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms and the common file dialogs need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Ky.Run(() => new MainForm());
        }
    }
}
