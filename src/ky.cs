using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>
    /// ObleRio proqramlarının ortaq köməkçisi: rənglər, şriftlər, düymələr, mesajlar və başlanğıc.
    /// </summary>
    public static class Ky
    {
        /// <summary>Red and yellow are the brand stripe; Dark for titles and the status bar.</summary>
        public static readonly Color Red = Color.FromArgb(200, 16, 46);
        public static readonly Color Yellow = Color.FromArgb(255, 199, 44);
        public static readonly Color Dark = Color.FromArgb(33, 37, 41);
        public static readonly Color Gray = Color.FromArgb(108, 117, 125);
        public static readonly Color Back = Color.FromArgb(245, 246, 248);

        public static readonly Font UiFont = new Font("Segoe UI", 9.75f);
        public static readonly Font UiBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        public static readonly Font TitleFont = new Font("Segoe UI", 16f, FontStyle.Bold);
        public static readonly Font SubFont = new Font("Segoe UI", 10f);

        /// <summary>Blank placeholders until the art exists: header mark, about logo and window icon.</summary>
        public static readonly Image Mark = new Bitmap(48, 48);
        public static readonly Image Logo = new Bitmap(200, 200);
        public static readonly Icon AppIcon = Icon.FromHandle(new Bitmap(32, 32).GetHicon());

        public static readonly string Version = typeof(Ky).Assembly.GetName().Version.ToString(3);

        /// <summary>Flat button; the primary one is the main action, filled red.</summary>
        public static Button Btn(string text, bool primary, EventHandler click)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Font = primary ? UiBold : UiFont, BackColor = primary ? Red : Color.White, ForeColor = primary ? Color.White : Dark,
                Padding = new Padding(8, 2, 8, 2), Margin = new Padding(0, 4, 6, 0)
            };
            b.FlatAppearance.BorderColor = primary ? Red : Gray;
            b.Click += click;
            return b;
        }

        public static void StyleGrid(DataGridView g)
        {
            g.BackgroundColor = Color.White; g.BorderStyle = BorderStyle.None; g.GridColor = Back;
            g.RowHeadersVisible = false; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Back;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Dark;
            g.ColumnHeadersDefaultCellStyle.Font = UiBold;
            g.DefaultCellStyle.Font = UiFont;
            g.DefaultCellStyle.SelectionBackColor = Yellow;
            g.DefaultCellStyle.SelectionForeColor = Dark;
        }

        /// <summary>Readable size: 980 B, 1.5 KB, 393.3 MB, 2 GB.</summary>
        public static string Hr(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.#") + " " + units[i];
        }

        public static void Info(Form owner, string text)
        {
            MessageBox.Show(owner, text, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Error(Form owner, Exception ex, string text)
        {
            MessageBox.Show(owner, text + ":\n" + ex.Message, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Opens the address in the system's browser; outside Windows through xdg-open.</summary>
        public static void OpenUrl(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", url);
            else Process.Start(url);
        }

        /// <summary>Sets the application up before the first control exists, then runs the form.</summary>
        public static void Run(Func<Form> create)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(create());
        }
    }
}
