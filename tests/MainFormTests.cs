using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleRio.SirrSkaneri.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh form and its own temp
    /// folder, and Dispose removes both.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private readonly MainForm _form = new MainForm();
        private readonly string _tmp = Path.Combine(Path.GetTempPath(), "sirr_" + Guid.NewGuid().ToString("N"));

        public MainFormTests()
        {
            Directory.CreateDirectory(_tmp);
            _form.Show();
            // Showing the form and pumping messages creates handles and layout before any test
            // reads controls.
            Application.DoEvents();
        }

        public void Dispose()
        {
            _form.Close();
            Directory.Delete(_tmp, true);
        }

        private static T[] All<T>(Control root) where T : Control
        {
            // Searches depth-first through all nested controls; a control's descendants come
            // before the control itself.
            return root.Controls.Cast<Control>().SelectMany(c => All<T>(c).Concat(c is T t ? new[] { t } : new T[0])).ToArray();
        }

        /// <summary>
        /// Buttons are matched by the end of their text, and Single fails if none or several match.
        /// </summary>
        private static void Click(Control root, string text) { All<Button>(root).Single(b => b.Text.EndsWith(text)).PerformClick(); }

        private DataGridView Grid { get { return All<DataGridView>(_form).Single(); } }

        private string[][] Rows()
        {
            return Grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToArray();
        }

        private string Summary { get { return All<Label>(_form).Single(l => l.Text.Contains("tapıntı")).Text; } }

        /// <summary>Runs <paramref name="open"/>, which shows a modal dialog, and lets <paramref name="answer"/> read and close it.</summary>
        private static void Answer(Action open, Action<Form> answer)
        {
            Exception failed = null;
            bool seen = false;
            // open() blocks in a modal loop that still pumps messages, so this timer's ticks run
            // while the dialog is up.
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                // Any visible form other than the main one is taken to be the dialog.
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Visible);
                if (dlg == null) return;
                // Stopping first keeps a later tick from answering the same dialog again.
                t.Stop(); seen = true;
                // On failure the dialog is closed so open() can return, and the error is rethrown
                // afterwards.
                try { answer(dlg); } catch (Exception ex) { failed = ex; dlg.Close(); }
            };
            t.Start();
            open();
            t.Dispose();
            Assert.True(seen, "no dialog was shown");
            if (failed != null) throw failed;
        }

        /// <summary>The text of a message box: Mono draws it rather than holding it in a label.</summary>
        private static string BoxText(Form box)
        {
            // The private field exists only in Mono's message box; elsewhere GetField returns null
            // and this throws.
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }

        private string InfoAfter(string button)
        {
            string text = null;
            Answer(() => Click(_form, button), box => { text = BoxText(box); Click(box, "OK"); });
            return text;
        }

        private string[][] Scan(string dir)
        {
            All<TextBox>(_form).Single().Text = dir;
            Click(_form, "Skan et");
            var end = DateTime.Now.AddSeconds(30);
            // The scan finishes in the background; pumping messages lets its status updates
            // arrive, and 30 s is the limit.
            while (!_form.Status.Contains("potensial sirr tapıldı"))
            {
                Assert.True(DateTime.Now < end, "scan did not finish");
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Sorting by file name gives a fixed order whatever order the files were found in.
            return Rows().OrderBy(r => r[0]).ToArray();
        }

        private void Write(string rel, string text, Encoding enc = null)
        {
            string f = Path.Combine(_tmp, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // UTF-8 without a byte order mark unless told otherwise, so files carry no encoding
            // hint.
            File.WriteAllText(f, text, enc ?? new UTF8Encoding(false));
        }

        [Fact]
        public void StartShowsToolbarAndGrid()
        {
            Assert.Equal("Sirr Skaneri", _form.Text);
            Assert.Contains(All<Label>(_form), l => l.Text == "Qovluq:");
            Assert.Single(All<TextBox>(_form));
            foreach (var b in new[] { "...", "Skan et", "Nümunə", "CSV", "Haqqında" })
                Assert.Contains(All<Button>(_form), x => x.Text.EndsWith(b) && x.Visible);
            Assert.Equal(new[] { "Fayl", "Sətir", "Növ", "Risk", "Parça" }, Grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
            Assert.Empty(Rows());
            Assert.StartsWith("Qovluq seçin", _form.Status);
        }

        [Fact]
        public void AboutShowsTheAboutText()
        {
            Assert.StartsWith("Qovluqdakı kod və konfiqurasiya fayllarında", InfoAfter("Haqqında"));
        }

        [Fact]
        public void ShotModeSavesTheWindowAndExits()
        {
            string png = Path.Combine(_tmp, "x.png");
            // Shot mode runs Application.Run and exits, so it needs its own Mono process instead
            // of this test's form.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --shot \"" + png + "\"") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000), "shot mode did not exit");
            Assert.Equal(0, p.ExitCode);
            using (var bmp = new Bitmap(png))
            {
                // The sample's red risk cells and summary show that PrepareShot ran before the copy.
                var colours = Enumerable.Range(0, bmp.Height).SelectMany(y => Enumerable.Range(0, bmp.Width).Select(x => bmp.GetPixel(x, y).ToArgb())).ToList();
                Assert.True(colours.Distinct().Count() > 10 && colours.Contains(Ky.Red.ToArgb()));
            }
        }

        [Fact]
        public void PickFolderPutsTheChosenPathIntoTheField()
        {
            string title = null;
            Answer(() => Click(_form, "..."), dlg =>
            {
                title = string.Join("|", All<Label>(dlg).Select(l => l.Text));
                var tree = All<TreeView>(dlg).Single();
                // Opened as a user would: Desktop > My Computer > HDD > each folder of the path.
                TreeNode n = tree.Nodes[0];
                // Path parts are split on '/', and the disk node is matched by its "HDD" prefix.
                foreach (var part in new[] { "My Computer", "HDD" }.Concat(_tmp.Trim('/').Split('/')))
                {
                    n.Expand();
                    n = n.Nodes.Cast<TreeNode>().First(c => c.Text == part || part == "HDD" && c.Text.StartsWith(part));
                }
                tree.SelectedNode = n;
                Click(dlg, "OK");
            });
            Assert.Contains("Skan ediləcək qovluğu seçin", title);
            Assert.Equal(_tmp, All<TextBox>(_form).Single().Text);
        }

        [DllImport("libc")] private static extern int chmod(string path, int mode);
        [DllImport("libc")] private static extern int seteuid(int euid);

        [Fact]
        public void ScanListsMaskedHitsWithSummary()
        {
            Write("config/baza.ini", "[db]\npassword=Secret123\n");
            // A subfolder without read access is skipped; root reads every folder, so there the
            // scan runs with nobody's rights.
            Write("gizli/a.ini", "token=abcdef123456\n");
            // Mode 0 removes all access; uid 65534 is nobody.
            chmod(Path.Combine(_tmp, "gizli"), 0);
            seteuid(65534);
            // Root is restored first so it can restore 755 on the folder, which Dispose then
            // deletes.
            try { Assert.Equal(new[] { new[] { "config/baza.ini", "2", "Parol", "Yüksək", "password=Se******3" } }, Scan(_tmp)); }
            finally { seteuid(0); chmod(Path.Combine(_tmp, "gizli"), Convert.ToInt32("755", 8)); }
            Assert.Equal("1 tapıntı · 1 yüksək risk · 1 fayl", Summary);
            Assert.Equal("1 potensial sirr tapıldı · " + _tmp, _form.Status);
        }

        [Fact]
        public void ScanRulesOrderBenignValuesAndMasking()
        {
            // The ';' ends the value, and the three-character abc becomes four stars.
            Write("a.txt", "Password=abc;\n");
            // Placeholders (${...}, {{...}}, %...%), 'null' and the two-character value ab must
            // produce no rows.
            Write("b.json", "pwd=${DB_PWD}\npassword = 'null'\ntoken: {{api}}\npass=%PASS%\npwd=ab\n");
            // Masks keep two leading characters and one trailing character, with at most six
            // stars: abcde (5) gives 2 stars, LongSecret12345 (15) still gives 6. The copy of the
            // secret in the comment is masked as well.
            Write("c.cfg", "pass=abcde\npassword: LongSecret12345 # LongSecret12345\n");
            Assert.Equal(new[]
            {
                new[] { "a.txt", "1", "Parol", "Yüksək", "Password=****;" },
                new[] { "c.cfg", "1", "Parol", "Yüksək", "pass=ab**e" },
                new[] { "c.cfg", "2", "Parol", "Yüksək", "password: Lo******5 # Lo******5" }
            }, Scan(_tmp));
        }

        [Fact]
        public void ScanSkipsOtherExtensionsAndDecodesEpfTwice()
        {
            Write("notes.md", "password=Secret123\n");
            Write("cp1251.epf", "пароль=Qwerty99\n", Encoding.GetEncoding(1251));
            Write("utf8.epf", "пароль=Utf8Secret\n");
            Assert.Equal(new[]
            {
                new[] { "cp1251.epf", "1", "Parol", "Yüksək", "пароль=Qw*****9" },
                new[] { "utf8.epf", "3", "Parol", "Yüksək", "пароль=Ut******t" }
            }, Scan(_tmp));
        }

        [Fact]
        public void ScanOfEmptyFolderFieldAsksForOneAndKeepsRows()
        {
            Click(_form, "Nümunə");
            Assert.Equal("Mövcud qovluq seçin.", InfoAfter("Skan et"));
            // A scan refused for the empty field leaves the six sample rows in place.
            Assert.Equal(6, Rows().Length);
        }

        [Fact]
        public void SampleShowsSixRowsColouredByRiskEvenAfterHeaderClick()
        {
            Click(_form, "Nümunə");
            Assert.Equal(6, Rows().Length);
            Assert.Equal("6 tapıntı · 5 yüksək risk · 6 fayl", Summary);
            Assert.StartsWith("Nümunə: 6 potensial sirr — 5 yüksək risk.", _form.Status);
            var header = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
            // The header-click handler is protected, so it is called by reflection; column 3 is
            // Risk, and the colours must survive sorting by it.
            header.Invoke(Grid, new object[] { new DataGridViewCellMouseEventArgs(3, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
            Color risk = Color.Empty;
            Grid.CellFormatting += (s, e) => { if (e.ColumnIndex == 3) risk = e.CellStyle.ForeColor; };
            foreach (DataGridViewRow r in Grid.Rows)
            {
                risk = Color.Empty;
                // Reading FormattedValue raises CellFormatting, which records the colour being
                // applied.
                Assert.NotNull(r.Cells[3].FormattedValue);
                Assert.Equal((string)r.Cells[3].Value == "Yüksək" ? Ky.Red : Color.FromArgb(180, 107, 0), risk);
            }
        }

        [Fact]
        public void CsvAsksForRowsThenSavesQuotedUtf8()
        {
            Assert.Equal("Əvvəlcə skan edin və ya nümunə yükləyin.", InfoAfter("CSV"));
            Click(_form, "Nümunə");
            string proposed = null, csv = Path.Combine(_tmp, "out.csv");
            Answer(() => Click(_form, "CSV"), dlg =>
            {
                // The file name box is the combo box ending in .csv; the filter box's text
                // contains '*'.
                var name = All<ComboBox>(dlg).Single(c => c.Text.EndsWith(".csv") && !c.Text.Contains("*"));
                proposed = name.Text; name.Text = csv;
                Click(dlg, "Save");
            });
            Assert.Equal("sirr_skaneri_" + DateTime.Now.ToString("yyyyMMdd") + ".csv", proposed);
            byte[] b = File.ReadAllBytes(csv);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, b.Take(3));
            // Lines end in CRLF. The eight parts are the header, six rows and the empty part after
            // the final CRLF.
            string[] lines = Encoding.UTF8.GetString(b, 3, b.Length - 3).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(8, lines.Length);
            Assert.Equal("Fayl;Sətir;Növ;Risk;Parça", lines[0]);
            // Every field is quoted and inner quotes are doubled; ';' separates the fields.
            Assert.Equal("\"web\\appsettings.json\";\"8\";\"Bağlantı sətri paroldur\";\"Yüksək\";\"\"\"ConnectionString\"\": \"\"Server=srv1c;Database=ticaret;User Id=sa;Password=P@****1;\"\"\"", lines[3]);
            Assert.Equal("Saxlanıldı: " + csv, _form.Status);
        }
    }
}
