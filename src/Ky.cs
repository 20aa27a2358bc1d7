/*
 * Gives the program's windows a shared look and startup: one palette and two fonts reused by flat
 * buttons, the grid styler, message boxes and the window shell. Run prepares Windows Forms
 * rendering, builds the form, and, if the command line asks for a screenshot and the form is a
 * KyForm, arms that mode before the message loop starts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRio.SirrSkaneri
{
    /// <summary>
    /// The program's UI kit: start, colours, fonts, buttons, grid look and message boxes.
    /// </summary>
    public static class Ky
    {
        public static readonly Color Dark = Color.FromArgb(33, 37, 41);
        public static readonly Color Gray = Color.FromArgb(108, 117, 125);
        public static readonly Color Red = Color.FromArgb(200, 35, 51);
        public static readonly Color Green = Color.FromArgb(25, 135, 84);
        private static readonly Color Accent = Color.FromArgb(13, 110, 253);
        private static readonly Color Line = Color.FromArgb(222, 226, 230);
        public static readonly Font Ui = new Font("Segoe UI", 9f);
        public static readonly Font UiBold = new Font("Segoe UI", 9f, FontStyle.Bold);

        /// <summary>
        /// Starts the program. With "--shot FILE.png" the window prepares its screenshot, saves
        /// itself to that file and closes.
        /// </summary>
        public static void Run(Func<Form> create)
        {
            // Both settings must come before any control exists, so the form is created only after
            // them.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = create();
            string[] args = Environment.GetCommandLineArgs();
            // Index 0 is the executable path, so i must be above 0, and a file name must follow
            // the flag. For example, {exe, "--shot", "a.png"} gives i = 1, and ShotTo("a.png")
            // runs. If "--shot" is the last argument, or the form is not a KyForm, the flag is
            // ignored.
            int i = Array.IndexOf(args, "--shot");
            if (i > 0 && i + 1 < args.Length && form is KyForm ky) ky.ShotTo(args[i + 1]);
            Application.Run(form);
        }

        public static Button Btn(string text, bool primary, EventHandler click)
        {
            // A primary button gets the accent fill with white bold text, and any other button a
            // white fill with dark regular text.
            var b = new Button
            {
                Text = text, AutoSize = true, Height = 30, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Margin = new Padding(0, 4, 6, 0),
                BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Dark, Font = primary ? UiBold : Ui
            };
            b.FlatAppearance.BorderColor = primary ? Accent : Line;
            b.Click += click;
            return b;
        }

        public static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.GridColor = Line;
            grid.RowHeadersVisible = false; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToResizeRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Without this, the system theme draws the headers and the header colours below would
            // be ignored.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 243, 245);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Dark;
            grid.ColumnHeadersDefaultCellStyle.Font = UiBold;
            grid.DefaultCellStyle.Font = Ui;
            grid.DefaultCellStyle.ForeColor = Dark;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(207, 226, 255);
            grid.DefaultCellStyle.SelectionForeColor = Dark;
        }

        public static void Info(IWin32Window owner, string text)
        {
            MessageBox.Show(owner, text, "Məlumat", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Error(IWin32Window owner, Exception ex, string title)
        {
            // Only the exception's message is shown; no stack trace or inner exception.
            MessageBox.Show(owner, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
