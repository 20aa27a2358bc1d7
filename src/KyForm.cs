using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ObleRio.SirrSkaneri
{
    /// <summary>
    /// The kit's window shell: a header with title, subtitle and About, the Body panel for the
    /// program's own controls, and a status line at the bottom.
    /// </summary>
    public class KyForm : Form
    {
        protected readonly Panel Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), ForeColor = Ky.Gray, BackColor = Color.FromArgb(248, 249, 250) };

        public KyForm(string title, string subtitle, string about)
        {
            Text = title; Font = Ky.Ui; BackColor = Color.White;
            ClientSize = new Size(1100, 620); StartPosition = FormStartPosition.CenterScreen;
            var head = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(12, 15, 12, 15) };
            head.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Ky.Dark, Font = new Font(Ky.Ui.FontFamily, 14f, FontStyle.Bold), Location = new Point(10, 6) });
            head.Controls.Add(new Label { Text = subtitle, AutoSize = true, ForeColor = Ky.Gray, Location = new Point(13, 36) });
            var aboutBtn = Ky.Btn("Haqqında", false, (s, e) => Ky.Info(this, about));
            aboutBtn.Dock = DockStyle.Right;
            head.Controls.Add(aboutBtn);
            Controls.Add(Body); Controls.Add(head); Controls.Add(_status);
        }

        public string Status
        {
            get { return _status.Text; }
            set { _status.Text = value; }
        }

        protected virtual void PrepareShot() { }

        /// <summary>
        /// Screenshot mode: once shown, the window prepares itself, is copied from the screen
        /// (DrawToBitmap gives a blank image under Mono) into a PNG, and closes.
        /// </summary>
        internal void ShotTo(string file)
        {
            Shown += (s, e) =>
            {
                PrepareShot();
                var t = new Timer { Interval = 1000 };
                t.Tick += (s2, e2) =>
                {
                    t.Stop();
                    Rectangle r = RectangleToScreen(ClientRectangle);
                    using (var bmp = new Bitmap(r.Width, r.Height))
                    {
                        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                        bmp.Save(file, ImageFormat.Png);
                    }
                    Close();
                };
                t.Start();
            };
        }
    }
}
