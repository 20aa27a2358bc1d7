/*
 * Walks a chosen folder tree off the UI thread, reads files whose extension is in Exts, and tests
 * each line against an ordered list of regular expressions for passwords, tokens and keys. Each
 * extracted value is checked against placeholder forms, masked and stored as a Hit. The resulting
 * list replaces _hits, which is the single source for the grid rows, the summary label, the risk
 * colouring and the CSV export. A demo list can stand in for a scan through the same _hits and
 * Render path. Scanned files are only read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio.SirrSkaneri
{
    public class MainForm : KyForm
    {
        private const string AboutText = "Qovluqdakı kod və konfiqurasiya fayllarında (.bsl, .os, .txt, .xml, .json, .config, .ini, .ps1, .bat, .vrd, .epf və s.) açıq saxlanmış parol, token, API açarı və bağlantı sətirlərini regular expression ilə axtarır.\n\n1C emallarında, skriptlərdə və ya konfiqurasiya fayllarında unudulmuş sirləri 1C açmadan aşkar etmək üçün. Fayllar yalnız oxunur, heç nə dəyişdirilmir.";
        /// <summary>
        /// Column order is shared by the Rows.Add call in Render, the width array, the Risk
        /// colouring at index 3 and the CSV header, so reordering the columns means changing all
        /// four.
        /// </summary>
        private static readonly string[] Cols = new[] { "Fayl", "Sətir", "Növ", "Risk", "Parça" };
        /// <summary>
        /// Compared case-insensitively to Path.GetExtension, which includes the dot; a file named
        /// just ".env" has the extension ".env" and is scanned, while files with no extension are
        /// not.
        /// </summary>
        private static readonly HashSet<string> Exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".bsl", ".os", ".txt", ".xml", ".json", ".config", ".ini", ".cfg", ".bat", ".cmd", ".ps1", ".sql", ".vrd", ".yaml", ".yml", ".env", ".properties", ".mdx", ".epf", ".erf", ".1c" };

        /// <summary>
        /// Group is the index of the capture group that holds the secret itself; 0 means the whole
        /// match is the secret, and a group index the regex lacks also falls back to the whole
        /// match.
        /// </summary>
        private class Rule
        {
            public Regex Rx;
            public string Type;
            public string Risk;
            public int Group;
        }

        /// <summary>
        /// Order matters: a line yields at most one hit, taken from the first rule whose extracted
        /// value is not benign, so an earlier rule's type and risk win when several rules match.
        /// </summary>
        private static readonly List<Rule> Rules = new List<Rule>
        {
            new Rule { Type = "Parol", Risk = "Yüksək", Group = 2, Rx = new Regex(@"(?i)\b(пароль|parol|password|pwd|passwd|pass)\s*[:=]\s*[""']?([^\s""';,<>]{3,})", RegexOptions.Compiled) },
            new Rule { Type = "Bağlantı sətri paroldur", Risk = "Yüksək", Group = 1, Rx = new Regex(@"(?i)(?:Password|Pwd|пароль)\s*=\s*([^\s;""'<>]{3,})", RegexOptions.Compiled) },
            new Rule { Type = "Token / API açarı", Risk = "Yüksək", Group = 2, Rx = new Regex(@"(?i)\b(token|api[_-]?key|apikey|secret|access[_-]?key|client[_-]?secret|auth[_-]?key)\s*[:=]\s*[""']?([A-Za-z0-9._\-/+]{6,})", RegexOptions.Compiled) },
            new Rule { Type = "AWS açar ID", Risk = "Yüksək", Group = 0, Rx = new Regex(@"\bAKIA[0-9A-Z]{16}\b", RegexOptions.Compiled) },
            new Rule { Type = "Gizli açar (PEM)", Risk = "Yüksək", Group = 0, Rx = new Regex(@"-----BEGIN (?:RSA |EC |DSA |OPENSSH )?PRIVATE KEY-----", RegexOptions.Compiled) },
            new Rule { Type = "JWT token", Risk = "Orta", Group = 0, Rx = new Regex(@"eyJ[A-Za-z0-9_\-]{6,}\.eyJ[A-Za-z0-9_\-]{6,}\.[A-Za-z0-9_\-]{6,}", RegexOptions.Compiled) },
            new Rule { Type = "Bearer token", Risk = "Orta", Group = 1, Rx = new Regex(@"(?i)bearer\s+([A-Za-z0-9._\-]{12,})", RegexOptions.Compiled) },
            new Rule { Type = "GitHub token", Risk = "Yüksək", Group = 0, Rx = new Regex(@"\bgh[pousr]_[A-Za-z0-9]{16,}", RegexOptions.Compiled) },
            new Rule { Type = "Telegram bot token", Risk = "Orta", Group = 0, Rx = new Regex(@"\b\d{8,10}:[A-Za-z0-9_\-]{30,}\b", RegexOptions.Compiled) }
        };

        private readonly TextBox _dir = new TextBox();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _summary = new Label { AutoSize = true, ForeColor = Ky.Dark, Margin = new Padding(12, 10, 0, 0) };
        /// <summary>
        /// Replaced wholesale by Scan and LoadDemo; grid rows are built from it in order, so grid
        /// row i shows _hits[i].
        /// </summary>
        private List<Hit> _hits = new List<Hit>();

        /// <summary>
        /// The grid is added to Body before the bar, so under docking the bar takes the top edge
        /// first and the grid fills what remains.
        /// </summary>
        public MainForm() : base("Sirr Skaneri", "Kod/konfiqurasiyada açıq parol, token və açarları tap", AboutText)
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
            bar.Controls.Add(new Label { Text = "Qovluq:", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 10, 4, 0) });
            _dir.Width = 420; _dir.Margin = new Padding(0, 6, 4, 0);
            bar.Controls.Add(_dir);
            bar.Controls.Add(Ky.Btn("...", false, (s, e) =>
            {
                using (var fb = new FolderBrowserDialog { Description = "Skan ediləcək qovluğu seçin" })
                    if (fb.ShowDialog(this) == DialogResult.OK) _dir.Text = fb.SelectedPath;
            }));
            bar.Controls.Add(Ky.Btn("🔍  Skan et", true, async (s, e) => await Scan()));
            bar.Controls.Add(Ky.Btn("Nümunə", false, (s, e) => LoadDemo()));
            bar.Controls.Add(Ky.Btn("CSV", false, (s, e) => ExportCsv()));
            bar.Controls.Add(_summary);

            Ky.StyleGrid(_grid);
            _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.MultiSelect = false;
            foreach (var c in Cols) _grid.Columns.Add(c, c);
            foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            int[] w = { 230, 60, 190, 90, 300 };
            for (int i = 0; i < w.Length; i++) _grid.Columns[i].Width = w[i];
            _grid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _grid.CellFormatting += (s, e) =>
            {
                // Rows with no matching hit are left unstyled, which keeps the index lookup below
                // in range.
                if (e.RowIndex >= _hits.Count) return;
                if (e.ColumnIndex == 3)
                {
                    string r = _hits[e.RowIndex].Risk;
                    // The risk colour is read from _hits by row index, which holds because Render
                    // adds rows in _hits order and sorting is turned off above.
                    e.CellStyle.ForeColor = r == "Yüksək" ? Ky.Red : r == "Orta" ? Color.FromArgb(180, 107, 0) : Ky.Green;
                    e.CellStyle.Font = Ky.UiBold;
                }
            };
            Body.Controls.Add(_grid); Body.Controls.Add(bar);
            Status = "Qovluq seçin və \"Skan et\". Fayllar yalnız oxunur. Sınaq üçün \"Nümunə\".";
        }

        private async Task Scan()
        {
            string dir = _dir.Text.Trim();
            // An empty or missing folder stops here before any state changes, so the previous
            // results stay on screen.
            if (dir.Length == 0 || !Directory.Exists(dir)) { Ky.Info(this, "Mövcud qovluq seçin."); return; }
            Cursor = Cursors.WaitCursor; Status = "Skan edilir...";
            try
            {
                // ScanDir runs on the thread pool; the await resumes on the UI thread, so Render
                // and Status can touch controls afterwards.
                _hits = await Task.Run(() => ScanDir(dir));
                Render();
                Status = string.Format("{0} potensial sirr tapıldı · {1}", _hits.Count, dir);
            }
            catch (Exception ex) { Ky.Error(this, ex, "Skan xətası"); }
            finally { Cursor = Cursors.Default; }
        }

        private static bool LooksBenign(string v)
        {
            // Surrounding whitespace and quotes are removed first, so "'***'" compares as "***";
            // anything shorter than 3 characters after that counts as benign.
            v = v.Trim().Trim('"', '\'');
            if (v.Length < 3) return true;
            string lv = v.ToLowerInvariant();
            // Placeholder and template forms are treated as not secret, for example "${DB_PASS}",
            // "{{pwd}}" or "%PASS%", as are bare keywords such as "password" and the words null,
            // true and false.
            return lv == "password" || lv == "pwd" || lv == "***" || lv == "******" || lv == "null" || lv == "true" || lv == "false"
                || lv.StartsWith("{{") || lv.StartsWith("${") || lv.StartsWith("%") || lv.StartsWith("<%") || lv == "yourpassword";
        }

        private static List<Hit> ScanDir(string dir)
        {
            var hits = new List<Hit>();
            IEnumerable<string> files;
            // Enumeration is materialised here so that an error while walking the tree is caught;
            // folders that cannot be read are skipped by EnumerateFiles, other failures yield an
            // empty result.
            try { files = EnumerateFiles(dir).Where(f => Exts.Contains(Path.GetExtension(f))).ToList(); }
            catch { return hits; }
            foreach (var f in files)
            {
                // Files over 8 MiB, and files whose size cannot be read, are skipped without being
                // reported.
                try { var fi = new FileInfo(f); if (fi.Length > 8 * 1024 * 1024) continue; } catch { continue; }
                string[] lines;
                // A file that fails to read is skipped, so one locked file does not end the scan.
                try { lines = ReadLines(f); } catch { continue; }
                for (int i = 0; i < lines.Length; i++)
                {
                    var ln = lines[i];
                    // Empty lines and lines over 2000 characters are never tested.
                    if (ln.Length == 0 || ln.Length > 2000) continue;
                    foreach (var r in Rules)
                    {
                        Match m = r.Rx.Match(ln);
                        if (!m.Success)
                        {
                            continue;
                        }

                        // Example: for "password = 'hunter22'" the first rule's group 1 is
                        // "password" and group 2 is "hunter22", so the secret is "hunter22"; rules
                        // with Group 0, such as the AWS ID, use the whole match.
                        string secret = r.Group > 0 && m.Groups.Count > r.Group ? m.Groups[r.Group].Value : m.Value;
                        // A benign value from one rule does not end the line; the remaining rules
                        // are still tried.
                        if (!LooksBenign(secret))
                        {
                            // Line is 1-based; the snippet is the trimmed line with the secret
                            // masked and cut to 160 characters.
                            hits.Add(new Hit { File = f, Rel = MakeRel(dir, f), Type = r.Type, Risk = r.Risk, Line = i + 1, Snippet = Mask(ln.Trim(), secret) });
                            break;
                        }
                    }
                }
            }
            return hits;
        }

        private static IEnumerable<string> EnumerateFiles(string dir)
        {
            // A folder without read access is skipped so that the rest of the tree is still scanned.
            try { return Directory.GetFiles(dir).Concat(Directory.GetDirectories(dir).SelectMany(EnumerateFiles)); }
            catch (UnauthorizedAccessException) { return Enumerable.Empty<string>(); }
        }

        private static string[] ReadLines(string f)
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            // These formats are read as raw bytes and decoded twice, once with the Windows-1251
            // Cyrillic code page and once as UTF-8, joined by a newline, so text in either
            // encoding can match; line numbers for such files count lines of this combined text,
            // not of the file.
            if (ext == ".epf" || ext == ".erf" || ext == ".1c")
            {
                byte[] b = File.ReadAllBytes(f);
                var sb = new StringBuilder();
                Encoding cyr;
                // If code page 1251 cannot be obtained, the platform default encoding is used
                // instead.
                try { cyr = Encoding.GetEncoding(1251); } catch { cyr = Encoding.Default; }
                sb.Append(cyr.GetString(b)).Append('\n').Append(Encoding.UTF8.GetString(b));
                return sb.ToString().Split('\n');
            }
            return File.ReadAllLines(f);
        }

        private static string MakeRel(string root, string f)
        {
            // Example: root "C:\src" and file "C:\src\cfg\db.ini" give "cfg\db.ini"; a path
            // outside root falls back to the bare file name.
            try { return f.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? f.Substring(root.Length).TrimStart('\\', '/') : Path.GetFileName(f); }
            catch { return Path.GetFileName(f); }
        }

        private static string Mask(string line, string secret)
        {
            // With no secret to hide, the line is only shortened.
            if (string.IsNullOrEmpty(secret)) return line.Length > 160 ? line.Substring(0, 160) + "…" : line;
            // Keeps the first two characters and the last one with up to six stars between:
            // "hunter22" (8 chars) gives "hu*****2", "abcde" gives "ab**e", and any secret of 4 or
            // fewer characters becomes "****".
            string masked = secret.Length <= 4 ? "****" : secret.Substring(0, 2) + new string('*', Math.Min(6, secret.Length - 3)) + secret.Substring(secret.Length - 1);
            // Every occurrence of the secret on the line is replaced, not only the matched one.
            string outLine = line.Replace(secret, masked);
            return outLine.Length > 160 ? outLine.Substring(0, 160) + "…" : outLine;
        }

        private void Render()
        {
            // Rows are rebuilt from scratch in _hits order, which the Risk cell colouring relies
            // on.
            _grid.Rows.Clear();
            foreach (var h in _hits) _grid.Rows.Add(h.Rel, h.Line, h.Type, h.Risk, h.Snippet);
            int high = _hits.Count(h => h.Risk == "Yüksək");
            // The file count is the number of distinct relative paths among the hits.
            _summary.Text = string.Format("{0} tapıntı · {1} yüksək risk · {2} fayl", _hits.Count, high, _hits.Select(h => h.Rel).Distinct().Count());
            // Red when any hit is high risk, the middle colour when only lower-risk hits exist,
            // green when there are none.
            _summary.ForeColor = high > 0 ? Ky.Red : _hits.Count > 0 ? Color.FromArgb(180, 107, 0) : Ky.Green;
        }

        private void LoadDemo()
        {
            // Demo hits set Rel but not File; Render and the export read only Rel.
            _hits = new List<Hit>
            {
                new Hit { Rel = "config\\baza.ini", Line = 12, Type = "Parol", Risk = "Yüksək", Snippet = "sql_parol=Qw****y1" },
                new Hit { Rel = "emallar\\COMBaglanti.bsl", Line = 45, Type = "Parol", Risk = "Yüksək", Snippet = "Соединение = Коннектор.ПодключитьсяКБазе(\"Srvr=srv1c;Ref=ticaret\",\"Admin\",\"Ad****n\");" },
                new Hit { Rel = "web\\appsettings.json", Line = 8, Type = "Bağlantı sətri paroldur", Risk = "Yüksək", Snippet = "\"ConnectionString\": \"Server=srv1c;Database=ticaret;User Id=sa;Password=P@****1;\"" },
                new Hit { Rel = "skriptler\\yedek.ps1", Line = 3, Type = "GitHub token", Risk = "Yüksək", Snippet = "$token = \"gh****9z\"  # avtomatik yükləmə üçün" },
                new Hit { Rel = "default.vrd", Line = 5, Type = "Parol", Risk = "Yüksək", Snippet = "<ws enable=\"true\" ... pwd=\"se****t\"/>" },
                new Hit { Rel = "integrasiya\\api.os", Line = 27, Type = "Token / API açarı", Risk = "Orta", Snippet = "api_key = \"sk****Qe\";" }
            };
            Render();
            // The counts in this message are fixed text and match the list above.
            Status = "Nümunə: 6 potensial sirr — 5 yüksək risk. Real skan üçün qovluq seçin.";
        }

        private void ExportCsv()
        {
            // With nothing to export, no dialog is shown.
            if (_hits.Count == 0) { Ky.Info(this, "Əvvəlcə skan edin və ya nümunə yükləyin."); return; }
            using (var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "sirr_skaneri_" + DateTime.Now.ToString("yyyyMMdd") + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Header names are written unquoted and separated by semicolons.
                var sb = new StringBuilder(string.Join(";", Cols) + "\r\n");
                foreach (var h in _hits)
                    sb.Append(string.Join(";", new[] { h.Rel, h.Line.ToString(), h.Type, h.Risk, h.Snippet }.Select(c => "\"" + (c ?? "").Replace("\"", "\"\"") + "\""))).Append("\r\n");
                // UTF8Encoding(true) writes a byte order mark at the start of the file, marking it
                // as UTF-8 for the Azerbaijani and Cyrillic text.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                Status = "Saxlanıldı: " + dlg.FileName;
            }
        }

        /// <summary>
        /// Overrides the base hook by loading the demo data into the grid and status.
        /// </summary>
        protected override void PrepareShot() { LoadDemo(); }
    }
}
