/*
 * Provides the base window shared by the tools: a header with logo, title and about button, a
 * two-color stripe, a status bar, and a Body panel that subclasses fill. F1 and a click on the
 * logo open KyAbout as a modal dialog. When started with --kyshot=<path>, the Shown handler waits,
 * lets the subclass populate itself through PrepareShotAsync, optionally opens the about window
 * when --kyabout is also given, then copies the target window's screen area to a PNG and exits.
 * ShowCentered lets a subclass redirect that capture to a child form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>
    /// Bütün proqramların əsas formu: Header + gövdə + status bar.
    /// </summary>
    public class KyForm : Form
    {
        /// <summary>
        /// Created in the base constructor, so derived constructors can add controls to it straight
        /// away.
        /// </summary>
        protected readonly Panel Body;
        private readonly string _title, _subtitle, _aboutText;
        /// <summary>
        /// Right-docked and auto-sized, so buttons that subclasses add widen it leftward; the about
        /// button is always its first control.
        /// </summary>
        protected readonly FlowLayoutPanel HeaderButtons;
        /// <summary>--kyshot-da çəkilən form (varsayılanda bu form).</summary>
        protected Form ShotTarget = null;
        /// <summary>Bu tətbiqin nəfəs aldığı yeganə yer — status bar. Hər dəfə siyahı və ya əməliyyatdan sonra yeniləyin.</summary>
        private readonly Label _status;
        /// <summary>
        /// Refresh repaints the label immediately, so new text appears even when the UI thread
        /// stays busy right after the assignment.
        /// </summary>
        public string Status { get { return _status.Text; } set { _status.Text = value; _status.Refresh(); } }

        /// <summary>
        /// Returns 0 on success; the caller uses the rectangle only in that case.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT rect, int size);
        /// <summary>
        /// Field order must stay left, top, right, bottom, because the struct is marshalled by
        /// position into the native call.
        /// </summary>
        private struct RECT { public int L, T, R, B; }

        public KyForm(string title, string subtitle, string aboutText)
        {
            _title = title; _subtitle = subtitle; _aboutText = aboutText;
            Text = title + " – ObleRio";
            Icon = Ky.AppIcon;
            Font = Ky.UiFont; BackColor = Ky.Back;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 600); Size = new Size(1200, 780);

            /* ---------- HEADER ---------- */
            var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
            var logo = new PictureBox { Image = Ky.Mark, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(48, 48), Location = new Point(14, 10), Cursor = Cursors.Hand };
            logo.Click += (s, e) => ShowAbout();
            var lbl = new Label { Text = title, Font = Ky.TitleFont, ForeColor = Ky.Dark, AutoSize = true, Location = new Point(70, 9) };
            var sub = new Label { Text = subtitle, Font = Ky.SubFont, ForeColor = Ky.Gray, AutoSize = true, Location = new Point(72, 40) };
            HeaderButtons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(0, 18, 12, 0), BackColor = Color.White };
            HeaderButtons.Controls.Add(Ky.Btn("ObleRio haqqında", false, (s, e) => ShowAbout()));
            header.Controls.AddRange(new Control[] { HeaderButtons, logo, lbl, sub });

            var stripe = new Panel { Dock = DockStyle.Top, Height = 4 };
            // The split is integer math on the current width: at 1000 pixels, red covers 0–619 and
            // yellow 620–999.
            stripe.Paint += (s, e) => {
                int w = stripe.Width, h = 4;
                using (var b = new SolidBrush(Ky.Red)) e.Graphics.FillRectangle(b, 0, 0, w * 62 / 100, h);
                using (var b = new SolidBrush(Ky.Yellow)) e.Graphics.FillRectangle(b, w * 62 / 100, 0, w - w * 62 / 100, h);
            };
            // A resize would otherwise repaint only newly exposed areas, leaving the 62% split at
            // its old position.
            stripe.Resize += (s, e) => stripe.Invalidate();

            /* ---------- STATUS BAR ---------- */
            var status = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Ky.Dark };
            _status = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Text = "Hazırdır" };
            var link = new LinkLabel { Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 6, 10, 0), Text = "ObleRio · 1C proqramlaşdırma və təhsil mərkəzi · devcenter.example", LinkColor = Ky.Yellow, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline };
            // The link area starts at the text length minus the site name's length, so only the
            // trailing site name is clickable.
            link.LinkArea = new LinkArea(link.Text.Length - "devcenter.example".Length, "devcenter.example".Length);
            link.LinkClicked += (s, e) => Ky.OpenUrl("https://devcenter.example");
            status.Controls.Add(_status); status.Controls.Add(link);

            Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Ky.Back };
            // Docking runs in reverse order of adding: status docks at the bottom first, header
            // takes the top, the stripe goes under it, and Body fills the rest.
            Controls.Add(Body);
            Controls.Add(stripe);
            Controls.Add(header);
            Controls.Add(status);
            // Lets the form see F1 before the focused child control does, so help opens from
            // anywhere in the window.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) { ShowAbout(); e.Handled = true; } };

            /* --kyshot=path ilə — formanı avtomatik çək, şəkil saxla, çıx */
            string shot = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--kyshot="));
            // The path starts after the 9-character "--kyshot=" prefix, which Substring(9) strips
            // when saving.
            if (shot != null)
            {
                bool about = Environment.GetCommandLineArgs().Contains("--kyabout");
                // The delays give layout and painting time to finish; exceptions from
                // PrepareShotAsync are swallowed so the capture still happens.
                Shown += async (s, e) =>
                {
                    await Task.Delay(1500);
                    try { await PrepareShotAsync(); } catch { }
                    await Task.Delay(1500);
                    Form target = ShotTarget ?? this;
                    // The about window is shown non-modally so this handler can continue and
                    // capture it as the target.
                    if (about) { var aboutWindow = new KyAbout(_title, _subtitle, _aboutText) { StartPosition = FormStartPosition.CenterParent }; aboutWindow.Show(this); target = aboutWindow; await Task.Delay(800); }
                    // CopyFromScreen copies screen pixels, not the form itself, so the target is
                    // raised to the top to keep other windows out of the image.
                    target.TopMost = true;
                    target.Activate(); target.Refresh();
                    await Task.Delay(600);
                    var b = target.Bounds;
                    RECT r;
                    // When the call returns 0, its rectangle replaces Bounds as the capture area;
                    // otherwise Bounds is kept.
                    if (DwmGetWindowAttribute(target.Handle, 9, out r, System.Runtime.InteropServices.Marshal.SizeOf(typeof(RECT))) == 0)
                        b = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
                    using (Bitmap bmp = new Bitmap(b.Width, b.Height))
                    {
                        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                        bmp.Save(shot.Substring(9), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Exits after saving, since screenshot mode is a one-shot run.
                    Application.Exit();
                };
            }
        }

        /// <summary>--kyshot zamanı şəkil çəkilməzdən əvvəl formanı nümunə məlumatla doldurmaq üçün.</summary>
        protected virtual void PrepareShot() { }

        /// <summary>PrepareShot-ın asinxron variantı; varsayılanda PrepareShot-ı çağırır.</summary>
        protected virtual Task PrepareShotAsync()
        {
            // The default runs the synchronous hook and completes at once; subclasses that need to
            // await can override this instead.
            PrepareShot();
            return Task.CompletedTask;
        }

        /// <summary>Formu bu formanın mərkəzində göstərir və onu şəkil hədəfi edir.</summary>
        protected void ShowCentered(Form f)
        {
            // Manual positioning keeps the Location set after Show; e.g. a parent at (100,100)
            // sized 1200×780 and a 400×300 child give (500,340).
            f.StartPosition = FormStartPosition.Manual;
            f.Show(this);
            f.Location = new Point(Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2);
            // Later captures in screenshot mode target this child form instead of the main form.
            ShotTarget = f;
        }

        public void ShowAbout()
        {
            // Modal, and disposed when it closes because of the using block.
            using (var a = new KyAbout(_title, _subtitle, _aboutText)) a.ShowDialog(this);
        }
    }

    /// <summary>
    /// A fixed dialog that sizes itself to its content: the root table grows with its labels, and
    /// the form grows around the root.
    /// </summary>
    public class KyAbout : Form
    {
        public KyAbout(string app, string subtitle, string aboutApp)
        {
            Text = "ObleRio haqqında";
            Icon = Ky.AppIcon;
            Font = Ky.UiFont; BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;

            var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(20, 20) };
            // The 20-pixel padding matches the root's (20,20) location, so the auto-sized form
            // keeps an even margin on all sides.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(20);

            /* logo + title */
            var head = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
            var logo = new PictureBox { Image = Ky.Logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(200, 200), Margin = new Padding(0, 0, 16, 0) };
            var titles = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
            // 424 pixels caps the wrap width of the title column, which sits beside the 200-pixel
            // logo and its 16-pixel margin.
            titles.Controls.Add(L(app, Ky.TitleFont, Ky.Dark, 424, new Padding(0, 4, 0, 2)));
            titles.Controls.Add(L("Versiya " + Ky.Version + " · pulsuz tətbiq", Ky.SubFont, Ky.Gray, 424, new Padding(2, 0, 0, 10)));
            titles.Controls.Add(L(aboutApp, Ky.UiFont, Ky.Dark, 424, new Padding(2, 0, 0, 0)));
            head.Controls.Add(logo, 0, 0); head.Controls.Add(titles, 1, 0);
            root.Controls.Add(head);

            /* stripe */
            var sep = new Panel { Size = new Size(640, 3), Margin = new Padding(0, 14, 0, 10) };
            // On the 640-pixel separator, red covers 0–395 (640*62/100 = 396 in integer math) and
            // yellow the rest.
            sep.Paint += (s, e) => { using (var b = new SolidBrush(Ky.Red)) e.Graphics.FillRectangle(b, 0, 0, sep.Width * 62 / 100, 3);
                                     using (var b = new SolidBrush(Ky.Yellow)) e.Graphics.FillRectangle(b, sep.Width * 62 / 100, 0, sep.Width, 3); };
            root.Controls.Add(sep);
            root.Controls.Add(L("ObleRio – 1C proqramlaşdırma və təhsil mərkəzi", Ky.UiBold, Ky.Red, 640, new Padding(0, 0, 0, 6)));
            root.Controls.Add(L("ObleRio Bakıda fəaliyyət göstərən komandadır: 1C proqramlaşdırma, sistem inteqrasiyası, n8n əsaslı biznes avtomatlaşdırması və 1C təlimləri (fərdi və korporativ kurslar) üzrə xidmət göstərir.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
            root.Controls.Add(L("devcenter.example saytında pulsuz 1C emalları, onlayn alətlər (əmək haqqı, kredit, ƏDV kalkulyatorları, QR Studio), 1C xətaları kataloqu, kurs proqramı və məqalələr var. Bu tətbiq ObleRio tərəfindən pulsuz paylanır.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
            root.Controls.Add(L("Sayt: devcenter.example   ·   Telefon: +994 00 000 00 00", Ky.UiFont, Ky.Gray, 640, new Padding(0, 0, 0, 12)));

            /* buttons */
            var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Size = new Size(640, 40), Margin = new Padding(0) };
            var close = Ky.Btn("Bağla", false, (s, e) => Close());
            var site = Ky.Btn("devcenter.example saytına keç", true, (s, e) => Ky.OpenUrl("https://devcenter.example"));
            btns.Controls.Add(close); btns.Controls.Add(site);
            root.Controls.Add(btns);
            // Using close for both means Enter and Esc each close the dialog.
            AcceptButton = close; CancelButton = close;
            Controls.Add(root);
        }

        static Label L(string text, Font font, Color color, int width, Padding margin)
        {
            // MaximumSize with height 0 caps only the width and leaves the height free, so long
            // text wraps onto more lines.
            return new Label { Text = text, Font = font, ForeColor = color, AutoSize = true, MaximumSize = new Size(width, 0), Margin = margin };
        }
    }
}
