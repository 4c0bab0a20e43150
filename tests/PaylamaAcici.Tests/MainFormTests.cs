/*
 * Drives the real MainForm through an X server. Each test posts its work to one shared STA thread,
 * where WithForm starts the form through Ky.Run and runs the test body once the window is mapped.
 * Helpers find controls by type and text, send real input with xdotool, and pump the message loop
 * until a condition holds. Modal windows are answered by the timers When starts before the modal
 * call. Tests run one at a time because they share that thread and the set of open forms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleRio.PaylamaAcici.Tests
{
    /// <summary>
    /// Each test starts MainForm the way Program.Main does (Ky.Run) and drives it once the window is
    /// shown; modal windows are answered by a timer that runs inside their loop.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// Both the main window and the message boxes it shows carry this title, so tests use it to
        /// tell those boxes apart.
        /// </summary>
        const string Title = "Paylama Açıcısı – ObleRio";

        /// <summary>
        /// One UI thread for all tests: Mono's WinForms sends await continuations to the thread
        /// that first ran a message loop.
        /// </summary>
        static readonly BlockingCollection<Action> UiJobs = new BlockingCollection<Action>();

        static MainFormTests()
        {
            // The thread is a background thread, so a job still blocked in a message loop does not
            // keep the test process alive. Jobs run in the order they were added.
            var t = new Thread(() => { foreach (var job in UiJobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and it must be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        static void WithForm(Action<MainForm> body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            // Everything inside this job runs on the shared UI thread. The calling test thread
            // only waits on done.
            UiJobs.Add(() =>
            {
                try
                {
                    // Ky.Run blocks in Application.Run until the form closes, which the timer
                    // below always triggers, even after a failing body.
                    Ky.Run(() =>
                    {
                        var f = new MainForm();
                        // The body starts once the X server shows the window, so that real clicks reach it.
                        var start = new System.Windows.Forms.Timer { Interval = 100 };
                        // The timer stops first so the body runs once, even if it pumps messages
                        // long enough for another tick.
                        start.Tick += (s, e) =>
                        {
                            start.Stop();
                            // windowmap --sync waits until the X server has mapped the window's
                            // handle. The exception is stored and not thrown here, so f.Close
                            // still runs and the message loop ends.
                            try { Xdo("windowmap --sync " + f.Handle); body(f); } catch (Exception ex) { error = ex; }
                            f.Close();
                        };
                        f.Shown += (s, e) => start.Start();
                        return f;
                    });
                }
                finally { done.Set(); }
            });
            // Sixty seconds bounds the whole test. An unanswered modal window keeps the form open
            // and ends up here.
            Assert.True(done.Wait(60000), "the form did not close");
            // ExceptionDispatchInfo rethrows the body's failure on the test thread with its
            // original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        static IEnumerable<Control> All(Control c)
        {
            // Depth-first, with each control yielded before its children.
            foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; }
        }

        static T Find<T>(Control root, string text = null) where T : Control
        {
            // First throws when nothing matches, which fails the test with an
            // InvalidOperationException.
            return All(root).OfType<T>().First(c => text == null || c.Text == text);
        }

        /// <summary>Acts on the first open window that matches, once, from inside any modal loop.</summary>
        static void When(Func<Form, bool> match, Action<Form> act)
        {
            // A Windows Forms timer ticks inside any message loop on its thread, including the
            // loop of a modal dialog opened after it starts.
            var tm = new System.Windows.Forms.Timer { Interval = 100 };
            tm.Tick += (s, e) =>
            {
                // ToArray takes a snapshot of the open forms before matching. Only visible forms
                // count.
                var w = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(x => x.Visible && match(x));
                if (w != null) { tm.Stop(); act(w); }
            };
            tm.Start();
        }

        static void Pump(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents lets timers, clicks and await continuations run on this thread while it
            // waits. After 20 seconds the assertion fails the test.
            while (!done()) { Assert.True(sw.Elapsed.TotalSeconds < 20, "timed out"); Application.DoEvents(); Thread.Sleep(10); }
        }

        static void Read(MainForm f, string path)
        {
            Find<TextBox>(f).Text = path;
            // Completion is detected by the status text changing. A read that leaves the same
            // status as before would time out.
            string before = f.Status;
            Find<Button>(f, "Oxu").PerformClick();
            Pump(() => f.Status != before);
        }

        /// <summary>Real keys and clicks through the X server, as a user gives them.</summary>
        static void Xdo(string args)
        {
            // xdotool is started directly, not through a shell, and the call blocks until it
            // exits.
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
            p.WaitForExit();
        }

        static void ClickAt(Control c, Point p)
        {
            // Converts from the control's client coordinates to screen coordinates, which
            // xdotool's mousemove uses.
            p = c.PointToScreen(p);
            Xdo("mousemove " + p.X + " " + p.Y + " click 1");
        }

        /// <summary>The value beside a card's key in the info panel.</summary>
        static string Card(MainForm f, string key)
        {
            var k = Find<Label>(f, key);
            // The value is the sibling control in the same parent whose Top equals the key label's
            // Top.
            return k.Parent.Controls.Cast<Control>().First(c => c != k && c.Top == k.Top).Text;
        }

        static string[][] Rows(MainForm f)
        {
            // Each cell value is cast to string, so a non-string value would throw here.
            return Find<DataGridView>(f).Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray()).ToArray();
        }

        static string Temp(string name)
        {
            // A fresh GUID folder per call lets tests reuse file names such as paylama.zip without
            // collisions.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>A ZIP with the given entries, as name and text pairs.</summary>
        static string Zip(params string[] entries)
        {
            var p = Temp("paylama.zip");
            // Arguments alternate name and text, so an odd count throws on entries[i + 1]. A name
            // ending in "/", like "docs/", makes a directory entry.
            using (var z = ZipFile.Open(p, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (var w = new StreamWriter(z.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
            return p;
        }

        [Fact]
        public void StartShowsTheMainWindow()
        {
            WithForm(f =>
            {
                Assert.Equal(Title, f.Text);
                Assert.True(Find<Label>(f, "Paylama Açıcısı").Visible);
                foreach (var b in new[] { "ObleRio haqqında", "Fayl seç...", "Oxu", "Nümunə" }) Assert.True(Find<Button>(f, b).Visible);
                Assert.True(Find<Label>(f, "Paylama faylını seçin və \"Oxu\" basın.").Visible);
                Assert.Equal(new[] { "Daxili fayl", "Növ", "Ölçü" }, Find<DataGridView>(f).Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                Assert.Equal("1cv8.efd, setup.exe və ya template qovluğundakı faylı seçin.", f.Status);
                Assert.EndsWith("devcenter.example", Find<LinkLabel>(f).Text);
            });
        }

        [Fact]
        public void ChooseFilePutsThePathIntoTheBox()
        {
            var path = Temp("1cv8.efd");
            File.WriteAllText(path, "x");
            WithForm(f =>
            {
                When(w => w.Text == "Open", d =>
                {
                    // Mono's dialog reopens in the folder it saved last, or in ~/Desktop once that is
                    // gone, and refuses any name while its folder is missing; the home folder exists.
                    ClickAt(All(d).First(c => c.Text == "Personal"), new Point(10, 10));
                    Pump(() => All(d).OfType<ComboBox>().Any(c => c.Text == "Personal folder"));
                    All(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                    Find<Button>(d, "Open").PerformClick();
                });
                Find<Button>(f, "Fayl seç...").PerformClick();
                Assert.Equal(path, Find<TextBox>(f).Text);
            });
        }

        [Fact]
        public void ReadZipListsEntriesAndFindsVersionTemplateAndKind()
        {
            // Sizes are UTF-8 byte counts. "Name=Old\n" is 9, the two lines of b.mft are 22+2+19+2
            // = 45, and c.ini is 18. The total is 9+45+18+4+0+500 = 576 B. The docs/ directory
            // does not appear as a row, which leaves 6 files.
            var zip = Zip("docs/", "",
                          "a.ini", "Name=Old\n",
                          "b.mft", "Name=1C:Enterprise 8.3\r\nVersion=8.3.27.1486\r\n",
                          "c.ini", "Name=Later 9.9.9.9",
                          "data.xml", "<x/>",
                          "readme", "",
                          "setup.exe", new string('x', 500));
            WithForm(f =>
            {
                Read(f, zip);
                Assert.Equal(new[]
                {
                    new[] { "a.ini", "Parametrlər (.ini)", "9 B" },
                    new[] { "b.mft", "Manifest (.mft)", "45 B" },
                    new[] { "c.ini", "Parametrlər (.ini)", "18 B" },
                    new[] { "data.xml", "XML fayl", "4 B" },
                    new[] { "readme", "Fayl", "0 B" },
                    new[] { "setup.exe", "Quraşdırıcı (exe)", "500 B" },
                }, Rows(f));
                // The expected version is the Version= line in b.mft, not the number in c.ini's
                // Name line.
                Assert.Equal("8.3.27.1486", Card(f, "Versiya:"));
                Assert.Equal("Platforma paylaması (1cv8)", Card(f, "Paylama növü:"));
                Assert.Equal("1C:Enterprise 8.3", Card(f, "Şablon / məhsul:"));
                Assert.Equal("6 fayl · cəmi 576 B", Card(f, "Daxili fayllar:"));
                Assert.Equal(zip, Card(f, "Fayl yolu:"));
                Assert.Equal("Paylama oxundu: Platforma paylaması (1cv8) · versiya 8.3.27.1486 · 6 fayl", f.Status);
            });
        }

        [Fact]
        public void ReadRanksConfigurationOverPlatformOverPlainZip()
        {
            // This archive has both a 1cv8 folder and a .cfu file, and the expected kind is the
            // configuration template. The second archive has neither and is expected to be a plain
            // archive.
            var config = Zip("1cv8/setup.exe", "", "x.cfu", "");
            var plain = Zip("notes.txt", "abc");
            WithForm(f =>
            {
                Read(f, config);
                Assert.Equal("Konfiqurasiya şablonu (template: .cf/.cfu)", Card(f, "Paylama növü:"));
                Assert.Equal("Konfiqurasiya təhvili", Card(f, "Şablon / məhsul:"));
                Read(f, plain);
                Assert.Equal("Arxiv paylaması (ZIP tərkibli)", Card(f, "Paylama növü:"));
                Assert.Equal("—", Card(f, "Şablon / məhsul:"));
                Assert.Equal("—", Card(f, "Versiya:"));
                Assert.Equal("Paylama oxundu: Arxiv paylaması (ZIP tərkibli) · 1 fayl", f.Status);
            });
        }

        [Fact]
        public void ReadFileThatIsNoZipShowsItsSizeAndTheVersionFromItsPath()
        {
            var path = Temp("distr_8_3_27_1486.efd");
            // 3072 zero bytes are no ZIP. Ky.Hr divides once, 3072 / 1024 = 3, and "0.#" prints "3
            // KB". The version is expected from the 8_3_27_1486 part of the file name.
            File.WriteAllBytes(path, new byte[3072]);
            WithForm(f =>
            {
                Read(f, path);
                Assert.Equal(new[] { new[] { "(fayl sıxılmış/binary paylamadır — daxili siyahı oxunmadı)", "—", "3 KB" } }, Rows(f));
                Assert.Equal("8.3.27.1486", Card(f, "Versiya:"));
                Assert.Equal("cəmi 3 KB", Card(f, "Daxili fayllar:"));
                Assert.Equal("Paylama oxundu: Naməlum / sıxılmamış paylama · versiya 8.3.27.1486 · 3 KB", f.Status);
            });
        }

        [Fact]
        public void ReadWithEmptyOrMissingPathSaysSoAndKeepsTheGrid()
        {
            WithForm(f =>
            {
                // Loading the sample first gives six rows and a known status, which both failed
                // reads must leave untouched.
                Find<Button>(f, "Nümunə").PerformClick();
                string status = f.Status;
                foreach (var path in new[] { "  ", Temp("yoxdur.efd") })
                {
                    Form box = null;
                    // Matches a window with the main title that is not the MainForm itself, closes
                    // it, and keeps it in box for the checks.
                    When(w => !(w is MainForm) && w.Text == Title, w => { box = w; w.Close(); });
                    Find<TextBox>(f).Text = path;
                    Find<Button>(f, "Oxu").PerformClick();
                    Pump(() => box != null);
                    // The window must be a MessageBoxForm, not some other form that happens to
                    // share the title.
                    Assert.Equal("MessageBoxForm", box.GetType().Name);
                    Assert.Equal(6, Rows(f).Length);
                    Assert.Equal(status, f.Status);
                }
            });
        }

        [Fact]
        public void SampleFillsGridCardsAndStatus()
        {
            WithForm(f =>
            {
                Find<Button>(f, "Nümunə").PerformClick();
                Assert.Equal(@"D:\1C_Distr\8.3.27.1486\1cv8.efd", Find<TextBox>(f).Text);
                Assert.Equal(new[] { "setup.exe", "Quraşdırıcı (exe)" }, Rows(f)[0].Take(2));
                Assert.Equal(6, Rows(f).Length);
                Assert.Equal("8.3.27.1486", Card(f, "Versiya:"));
                Assert.Equal("1C:Enterprise platforması (x64)", Card(f, "Şablon / məhsul:"));
                Assert.Equal("Nümunə: 1C:Enterprise platforması · versiya 8.3.27.1486 · 6 fayl", f.Status);
            });
        }

        [Fact]
        public void AboutOpensFromButtonLogoAndF1AndClosesWithButtonEnterAndEsc()
        {
            WithForm(f =>
            {
                var seen = new List<string>();
                // Each pair is one way to open the About window and one way to close it, covering
                // the button, a click on the picture, F1, Close, Enter and Escape.
                var ways = new Tuple<Action, Action<Form>>[]
                {
                    Tuple.Create<Action, Action<Form>>(() => Find<Button>(f, "ObleRio haqqında").PerformClick(), a => Find<Button>(a, "Bağla").PerformClick()),
                    Tuple.Create<Action, Action<Form>>(() => ClickAt(Find<PictureBox>(f), new Point(24, 24)), a => Xdo("key Return")),
                    Tuple.Create<Action, Action<Form>>(() => { Xdo("windowfocus --sync " + f.Handle); Xdo("key F1"); }, a => Xdo("key Escape")),
                };
                foreach (var way in ways)
                {
                    bool closed = false;
                    // Registered before the open action, because opening may block in the About
                    // window's modal loop.
                    When(w => w is KyAbout, a =>
                    {
                        seen.Add(a.Text + " | " + string.Join(" | ", All(a).OfType<Label>().Take(2).Select(l => l.Text)));
                        a.FormClosed += (s, e) => closed = true;
                        way.Item2(a);
                    });
                    way.Item1();
                    Pump(() => closed);
                }
                // All three openings must show the same title, program name and version line.
                Assert.Equal(Enumerable.Repeat("ObleRio haqqında | Paylama Açıcısı | Versiya " + Ky.Version + " · pulsuz tətbiq", 3), seen);
            });
        }

        [Fact]
        public void SiteLinkAndAboutButtonOpenTheSiteInTheBrowser()
        {
            var log = Temp("browser.log");
            var script = Temp("browser.sh");
            // The script appends its first argument to the log. Only one process writes at a time,
            // so two opens give two lines.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> '" + log + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            // BROWSER names the script, so the opened address is written to the log and no real
            // browser starts.
            Environment.SetEnvironmentVariable("BROWSER", script);
            WithForm(f =>
            {
                var link = Find<LinkLabel>(f);
                // The click lands near the right end of the link text, 40 px from its right edge
                // and 4 px above its bottom.
                ClickAt(link, new Point(link.Width - 40, link.Height - 4));
                Pump(() => File.Exists(log));
                When(w => w is KyAbout, a => { Find<Button>(a, "devcenter.example saytına keç").PerformClick(); a.Close(); });
                f.ShowAbout();
                // The first open has already made the log, so waiting for exactly two lines
                // detects the About button's open.
                Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
            });
            Assert.Equal(new[] { "https://devcenter.example", "https://devcenter.example" }, File.ReadAllLines(log));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScreenshotModeSavesThePngAndExits(bool about)
        {
            var expected = Size.Empty;
            WithForm(f =>
            {
                // The main window's size needs no dialog. The About case measures the dialog
                // instead.
                if (!about) { expected = f.Size; return; }
                When(w => w is KyAbout, a => { expected = a.Size; a.Close(); });
                f.ShowAbout();
            });
            var png = Temp("shot.png");
            // The built exe, not the test runner's shadow copy: libdwmapi.so lies beside it.
            var exe = new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath;
            // --kyshot passes the PNG path and --kyabout selects the About window. The exe path is
            // quoted in case it has spaces.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --kyshot=" + png + (about ? " --kyabout" : "")) { UseShellExecute = false });
            bool exited = p.WaitForExit(60000);
            // The process is killed on timeout so it cannot outlive the test.
            if (!exited) p.Kill();
            Assert.True(exited, "the screenshot mode did not exit");
            Assert.Equal(0, p.ExitCode);
            // The saved image must have the same size as the window measured in the first run.
            using (var img = Image.FromFile(png)) Assert.Equal(expected, img.Size);
        }
    }
}
