/*
 * Covers the views other than the timer: topic ticks and their percentages, the weekly planner
 * with its sort, toggle, delete and CSV export, exam nets, theme and store surviving a restart,
 * and the PNG share card. Each test works through named controls, then reads both the screen and
 * a.Store(), the saved data. A change must therefore show up in both places.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace OdakYKS.Tests
{
    public class ViewTests
    {
        [Fact]
        public void Topic_ticks_are_saved_as_keys_and_counted_into_subject_and_exam_percentages() => App.Run(a => {
            a.Nav("topics");
            var subjects = a.Get<ListBox>("LstTopicSubjects"); var topics = a.Get<CheckedListBox>("ChkTopics");
            // Subject index 3 of the TYT list is TYT Fizik with ten topics, so four ticks show
            // 4/10 = 40% on its row.
            subjects.SelectedIndex = 3; Assert.Equal("Fizik Bilimine Giriş", topics.Items[0]);
            for (int i = 0; i < 4; i++) { topics.SetItemChecked(i, true); App.Pump(100); }
            Assert.Equal("TYT Fizik (%40 · 4/10)", subjects.Items[3]);
            // The summary counts over every topic of the exam, so the same four ticks give only 5%
            // for TYT.
            Assert.Equal("TYT: %5   |   AYT: %0", a.Get<Label>("LblTopicSummary").Text);
            topics.SetItemChecked(1, false); App.Pump(200);
            // Unticking index 1 removes only its key. Keys are exam:subject:index, so a topic is
            // named by its position in the list.
            Assert.Equal(new[] { "TYT:TYT Fizik:0", "TYT:TYT Fizik:2", "TYT:TYT Fizik:3" }, ((IEnumerable)a.Store()["topics"]).Cast<string>().OrderBy(x => x));

            // In the AYT list index 3 is AYT Kimya with nine topics, so one tick gives 1/9 = 11%.
            // TYT falls to 3% with three ticks left, and AYT rises to 1%.
            a.Get<ComboBox>("CmbTopicExam").SelectedIndex = 1; subjects.SelectedIndex = 3; topics.SetItemChecked(0, true); App.Pump(200);
            Assert.Equal("AYT Kimya (%11 · 1/9)", subjects.Items[3]); Assert.Equal("TYT: %3   |   AYT: %1", a.Get<Label>("LblTopicSummary").Text);
            Assert.Contains("AYT:AYT Kimya:0", ((IEnumerable)a.Store()["topics"]).Cast<string>());
        });

        [Fact]
        public void Planner_rows_sort_by_day_and_start_toggle_on_double_click_and_delete_by_id() => App.Run(a => {
            a.Nav("planner"); var grid = a.Get<DataGridView>("DgvPlan");
            // Rows added out of order must come back sorted by day, then by start: day 0 Pazartesi
            // first, and on day 2 Çarşamba 09:00 ahead of 18:00.
            a.AddPlan(2, 18, "son"); a.AddPlan(0, 20, "ilk"); a.AddPlan(2, 9, "orta");
            Assert.Equal(new[] { "Pazartesi 20:00 ilk", "Çarşamba 09:00 orta", "Çarşamba 18:00 son" }, grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value} {r.Cells[1].Value.ToString().Substring(0, 5)} {r.Cells[3].Value}"));
            // A double-click on row 1 flips only that row's status from Bekliyor to Tamamlandı.
            App.Raise(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 1));
            Assert.Equal(new[] { "Bekliyor", "Tamamlandı", "Bekliyor" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[4].Value));
            // Deleting the selected first row leaves orta and son in the grid and two items in the
            // store.
            grid.ClearSelection(); grid.Rows[0].Selected = true; a.Button("ViewPlanner", "Sil").PerformClick();
            Assert.Equal(new[] { "orta", "son" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[3].Value));
            Assert.Equal(2, ((IEnumerable)a.Store()["planner"]).Cast<object>().Count());
        });

        [Fact]
        public void Planner_exports_a_utf8_csv_with_bom_and_no_semicolon_in_notes() => App.Run(a => {
            // The semicolon in the note must come out as a comma, because semicolons separate the
            // columns, and the empty note gives an empty field. Rows are written sorted, so Salı
            // (day 1) comes before Pazar (day 6). End time and subject come from the form's other
            // fields, here 17:30 and TYT Türkçe.
            a.Nav("planner"); a.AddPlan(6, 10, "tekrar; test"); a.AddPlan(1, 8, "");
            // SaveAs sets the answer for the next save dialog, so it comes before the export
            // click.
            string path = Path.Combine(a.DataHome, "plan.csv"); a.SaveAs(path);
            a.Button("ViewPlanner", "Excel (.csv)").PerformClick();
            var bytes = File.ReadAllBytes(path);
            // The file must open with the UTF-8 byte order mark EF BB BF, which lets spreadsheet
            // programs read the Turkish letters. The rest is compared as text from byte 3, with
            // CRLF line ends.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Equal("Gün;Başlangıç;Bitiş;Ders;Not;Durum\r\nSalı;08:00;17:30;TYT Türkçe;;Bekliyor\r\nPazar;10:00;17:30;TYT Türkçe;tekrar, test;Bekliyor\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
            Assert.Contains("Ders programı Excel (.csv) olarak kaydedildi.", a.Messages.Single());
        });

        [Fact]
        public void Exam_nets_hold_correct_plus_wrong_to_the_question_count_and_save_with_details() => App.Run(a => {
            a.Nav("exams"); var rows = a.Get<System.Collections.Generic.List<Tuple<string, int, NumericUpDown, NumericUpDown>>>("ExamRowCtrls");
            // Row 0 (Türkçe) takes 30 correct, so 15 wrong is cut to 10, keeping correct plus
            // wrong at its 40 questions.
            rows[0].Item3.Value = 30; rows[0].Item4.Value = 15;
            Assert.Equal(10, rows[0].Item4.Value);
            // Wrong set first to 40 leaves no room, so the later 5 correct is pulled down to 0:
            // the box changed last is the one that gives way.
            rows[2].Item4.Value = 40; rows[2].Item3.Value = 5;
            Assert.Equal(0, rows[2].Item3.Value);
            rows[3].Item3.Value = 12; rows[3].Item4.Value = 3;
            // Net is correct minus a quarter of wrong: (30 − 2.5) + 0 + (0 − 10) + (12 − 0.75) =
            // 28.75.
            Assert.Equal("28.75 Net", a.Get<Label>("LblExamLiveNet").Text);
            a.Get<TextBox>("TxtExamTitle").Text = "Özdebir 1"; a.Button("ViewExams", "Denemeyi Kaydet (Yerel + Bulut)").PerformClick();
            Assert.Contains("Deneme kaydedildi.", a.Messages.Single());
            // The list row shows type, title, today's date and net. Selecting it fills the details
            // with totals 42D / 53Y and one padded line per section.
            Assert.Equal("TYT · Özdebir 1 (" + DateTime.Now.ToString("yyyy-MM-dd") + ") — 28.75 Net", a.Get<ListBox>("LstExams").Items[0]);
            a.Get<ListBox>("LstExams").SelectedIndex = 0;
            Assert.Equal(new[] { "TYT · Özdebir 1 (42D / 53Y · 28.75 Net)", "--------------------------------------------", "Türkçe           30D   10Y    27.50 Net", "Sosyal            0D    0Y     0.00 Net", "Matematik         0D   40Y   -10.00 Net", "Fen              12D    3Y    11.25 Net" }, a.Get<ListBox>("LstExamDetails").Items.Cast<string>());
            // Saving resets the inputs to 0.
            Assert.Equal(0, rows[0].Item3.Value);

            // Type index 1 with track index 2 switches the rows to the SOZ sections. Saving with
            // no title stores the default AYT Denemesi and 180 minutes. First() finds this exam,
            // so the newest exam comes first.
            a.Get<ComboBox>("CmbExamType").SelectedIndex = 1; a.Get<ComboBox>("CmbExamTrack").SelectedIndex = 2;
            Assert.Equal(new[] { "Edebiyat", "Tarih-1", "Coğrafya-1", "Tarih-2", "Coğrafya-2", "Felsefe", "Din" }, rows.Select(r => r.Item1));
            a.Button("ViewExams", "Denemeyi Kaydet (Yerel + Bulut)").PerformClick();
            var saved = (System.Collections.Generic.Dictionary<string, object>)((IEnumerable)a.Store()["exams"]).Cast<object>().First();
            Assert.Equal(new object[] { "AYT", "SOZ", "AYT Denemesi", 180 }, new[] { saved["type"], saved["track"], saved["title"], saved["durationMin"] });
        });

        [Fact]
        public void Theme_and_the_store_are_kept_across_a_restart() => App.Run(a => {
            // The queued answer raises OnClick on the third control inside the theme dialog's
            // first control, picking the theme that the colours below check.
            a.Answers.Enqueue(f => App.Raise(f.Controls[0].Controls[2], "OnClick", EventArgs.Empty));
            a.Click("BtnTheme");
            Assert.Equal(Color.FromArgb(9, 9, 11), a.Form.BackColor); Assert.Equal(Color.FromArgb(249, 115, 22), a.Get<Label>("LblPhase").ForeColor);
            a.RunFor(75); a.Click("BtnFinish"); a.Nav("planner"); a.AddPlan(4, 7, "not");
            // After Restart, the theme id, the form colour, the 75-second session and the Cuma
            // (day 4) plan row must all be read back from the store file.
            a.Restart();
            Assert.Equal("orange-black", a.Store()["themeId"]); Assert.Equal(Color.FromArgb(9, 9, 11), a.Form.BackColor);
            Assert.Equal(75L, Convert.ToInt64(a.Sessions.Single()["durationSec"]));
            Assert.Equal("Cuma", a.Get<DataGridView>("DgvPlan").Rows[0].Cells[0].Value);
            // A store cut short by a crash during a save loads as empty, and is kept beside the next save.
            string part = null;
            // The action cuts the store file 20 characters past the word sessions, leaving it
            // unreadable. The app then starts with no sessions, and the next save keeps the cut
            // text in StoreFile plus .bak instead of losing it.
            a.Restart(() => { part = File.ReadAllText(a.StoreFile); part = part.Substring(0, part.IndexOf("sessions") + 20); File.WriteAllText(a.StoreFile, part); });
            Assert.Empty(a.Sessions); a.Restart();
            Assert.Equal(part, File.ReadAllText(a.StoreFile + ".bak"));
        });

        [Fact]
        public void Share_card_is_a_1080_by_1350_png() => App.Run(a => {
            // SaveAs sets the path that the save dialog will return before the card is made.
            a.RunFor(3600); a.Click("BtnFinish");
            string path = Path.Combine(a.DataHome, "kart.png"); a.SaveAs(path);
            a.Click("BtnShareCard");
            // The first four bytes must be the PNG signature. The image must be 1080 by 1350, and
            // the pixel at (80, 240) must be RGB 15, 22, 38.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(path).Take(4));
            using (var png = new Bitmap(path)) { Assert.Equal(new Size(1080, 1350), png.Size); Assert.Equal(Color.FromArgb(15, 22, 38).ToArgb(), png.GetPixel(80, 240).ToArgb()); }
            Assert.Contains("Paylaşım kartı PNG olarak kaydedildi.", a.Messages.Single());
        });
    }
}
