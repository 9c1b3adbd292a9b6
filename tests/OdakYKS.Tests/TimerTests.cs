/*
 * Checks the timer view through the App harness: the startup countdown and navigation, stopwatch,
 * pomodoro with its break, exam countdown, the daily goal and the history filter. Each test runs
 * the clock with RunFor, clicks the named buttons, and reads back both the labels and a.Sessions.
 * Every case therefore pins down what is recorded, at which moment, and what is not.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OdakYKS.Tests
{
    public class TimerTests
    {
        [Fact]
        public void Start_opens_on_the_timer_view_with_the_countdown_and_each_nav_button_shows_its_view() => App.Run(a => {
            Assert.True(a.Get<Panel>("ViewTimer").Visible);
            // The label gives the whole days from today to the exam date, with the int cast
            // dropping any fraction.
            Assert.Equal("YKS 2027: " + (int)(new DateTime(2027, 6, 19) - DateTime.Today).TotalDays + " gün", a.Get<Label>("LblYks").Text);
            // Each nav name must leave exactly one view visible, the one named View plus it,
            // ignoring case. Ending on timer checks the way back.
            foreach (var v in new[] { "history", "topics", "planner", "exams", "leaderboard", "account", "timer" }) {
                a.Nav(v);
                var views = new[] { "ViewTimer", "ViewHistory", "ViewTopics", "ViewPlanner", "ViewExams", "ViewLeaderboard", "ViewAccount" }.Where(n => a.Get<Panel>(n).Visible);
                Assert.Equal("View" + v, views.Single(), StringComparer.OrdinalIgnoreCase);
            }
        });

        [Fact]
        public void Stopwatch_records_the_chosen_subject_after_pause_and_resume_and_nothing_under_ten_seconds() => App.Run(a => {
            a.Get<ComboBox>("CmbCat").SelectedIndex = 1; a.Get<ComboBox>("CmbSubject").SelectedItem = "AYT Fizik";
            // After 6 seconds Finish is disabled, and clicking Finish, Break and EndBreak anyway
            // records nothing, because runs under ten seconds are not kept.
            a.RunFor(6); Assert.False(a.Get<Button>("BtnFinish").Enabled);
            a.Click("BtnFinish"); a.Click("BtnBreak"); a.Click("BtnEndBreak");
            Assert.Empty(a.Sessions);

            // While paused, the clock must not move even as the message loop runs for 500 ms, and
            // the button offers to continue.
            a.RunFor(6); a.Click("BtnStartPause");
            Assert.Equal("DURAKLATILDI", a.Get<Label>("LblPhase").Text); Assert.Equal("Devam Et", a.Get<Button>("BtnStartPause").Text);
            App.Pump(500); Assert.Equal("00:00:06", a.Get<Label>("LblClock").Text);
            a.Click("BtnStartPause"); a.RunFor(12); a.Click("BtnFinish");
            // The single session keeps the subject chosen in the second category, the stopwatch
            // mode and today's dayKey, and Finish returns the status to idle.
            var s = a.Sessions.Single();
            Assert.Equal(new object[] { "AYT Fizik", "stopwatch", 12L, DateTime.Now.ToString("yyyy-MM-dd") }, new[] { s["subject"], s["mode"], s["durationSec"], s["dayKey"] });
            Assert.Equal("idle", a.Get<string>("TimerStatus"));

            // Reset clears the clock without recording a second session, unlike Finish.
            a.RunFor(30); a.Click("BtnReset");
            Assert.Single(a.Sessions); Assert.Equal("00:00:00", a.Get<Label>("LblClock").Text);
        });

        [Fact]
        public void Pomodoro_preset_records_the_work_time_when_the_break_starts_and_never_the_break() => App.Run(a => {
            // Pomodoro with preset index 2 starts at 25 minutes. When work runs out, the timer
            // switches to break on its own and records 1500 s at that moment. The 5-minute break
            // that follows ends in idle and adds no session.
            a.Get<ComboBox>("CmbMode").SelectedIndex = 1; a.Get<ComboBox>("CmbPreset").SelectedIndex = 2;
            Assert.Equal("00:25:00", a.Get<Label>("LblClock").Text);
            a.RunFor(25 * 60);
            Assert.Equal("break", a.Get<string>("TimerStatus")); Assert.Equal("TENEFFÜS", a.Get<Label>("LblPhase").Text);
            Assert.Equal(1500L, a.Sessions.Single()["durationSec"]); Assert.Equal("pomodoro", a.Sessions[0]["mode"]);
            Assert.True(a.Get<Button>("BtnEndBreak").Visible); Assert.False(a.Get<Button>("BtnBreak").Visible);
            a.RunFor(5 * 60);
            Assert.Equal("idle", a.Get<string>("TimerStatus")); Assert.Single(a.Sessions);

            // An early Break records the 20 seconds worked so far. That session is at index 0, so
            // the newest session comes first. The break that follows still adds none.
            a.RunFor(20); a.Click("BtnBreak");
            Assert.Equal(20L, a.Sessions[0]["durationSec"]); a.RunFor(60); a.Click("BtnEndBreak");
            Assert.Equal("idle", a.Get<string>("TimerStatus")); Assert.Equal(2, a.Sessions.Count);
        });

        [Fact]
        public void Exam_countdown_records_the_session_at_its_target_and_goes_idle() => App.Run(a => {
            // Exam mode with preset index 3 counts down from 40 minutes. Five seconds short of the
            // target nothing is saved. Reaching it saves 2400 s in exam mode and goes idle without
            // a Finish click.
            a.Get<ComboBox>("CmbMode").SelectedIndex = 2; a.Get<ComboBox>("CmbPreset").SelectedIndex = 3;
            Assert.Equal("00:40:00", a.Get<Label>("LblClock").Text);
            a.RunFor(40 * 60 - 5); Assert.Empty(a.Sessions);
            a.RunFor(40 * 60);
            Assert.Equal("idle", a.Get<string>("TimerStatus")); Assert.Equal(2400L, a.Sessions.Single()["durationSec"]); Assert.Equal("exam", a.Sessions[0]["mode"]);
        });

        [Fact]
        public void Daily_goal_dialog_and_summary_show_todays_progress() => App.Run(a => {
            // 5400 s against the default 240-minute goal is 5400 / 14400 = 37.5%. The asserted 37
            // on both the label and the bar shows the value is cut, not rounded.
            a.RunFor(5400); a.Click("BtnFinish");
            Assert.Equal("Bugünkü Hedef: 1 sa 30 dk / 4 sa (%37)", a.Get<Label>("LblGoalSummary").Text); Assert.Equal(37, a.Get<ProgressBar>("PbGoal").Value);
            // The queued handler answers the next dialog by setting its single NumericUpDown to 90
            // and clicking Kaydet. It has to be queued before BtnEditGoal opens that dialog.
            a.Answers.Enqueue(f => { f.Controls.OfType<NumericUpDown>().Single().Value = 90; f.Controls.OfType<Button>().Single(b => b.Text == "Kaydet").PerformClick(); });
            a.Click("BtnEditGoal");
            // With a 90-minute goal the same 90 minutes reach 100%, the goal is written as 1s
            // 30dk, and 90 is stored as dailyGoalMin.
            Assert.Equal("Bugünkü Hedef: 1 sa 30 dk / 1s 30dk (%100)", a.Get<Label>("LblGoalSummary").Text); Assert.Equal(100, a.Get<ProgressBar>("PbGoal").Value);
            Assert.Equal(90, a.Store()["dailyGoalMin"]);
        });

        [Fact]
        public void History_filter_shows_the_chosen_mode_only() => App.Run(a => {
            // Filter index 1 keeps only the 60-second free session (Serbest, 1 dk). Index 2
            // matches neither record and shows the empty text. Index 3 keeps only the 2400-second
            // exam countdown (Deneme, 40 dk).
            var list = a.Get<ListBox>("LstHistory"); var filter = a.Get<ComboBox>("CmbHistMode");
            Assert.Equal("Henüz çalışma kaydı yok.", list.Items.Cast<string>().Single());
            a.RunFor(60); a.Click("BtnFinish");
            a.Get<ComboBox>("CmbMode").SelectedIndex = 2; a.Get<ComboBox>("CmbPreset").SelectedIndex = 3; a.RunFor(2400);
            a.Nav("history");
            Assert.Equal(2, list.Items.Count);
            filter.SelectedIndex = 1; Assert.Contains("Serbest", list.Items.Cast<string>().Single()); Assert.Contains("1 dk", (string)list.Items[0]);
            filter.SelectedIndex = 2; Assert.Equal("Henüz çalışma kaydı yok.", list.Items.Cast<string>().Single());
            filter.SelectedIndex = 3; Assert.Contains("Deneme", list.Items.Cast<string>().Single()); Assert.Contains("40 dk", (string)list.Items[0]);
        });
    }
}
