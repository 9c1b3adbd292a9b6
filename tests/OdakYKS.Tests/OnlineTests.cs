/*
 * Runs the app's online features against the in-memory web service. Each test gets a fresh
 * ApiServer on a free loopback port and runs the app pointed at it. It then checks both what the
 * form shows and what ended up in server.Users. Register and login go through Submit. The
 * leaderboard test puts users straight into the server's dictionary and waits until the list
 * matches. The announcement test reads the banner that the server's announcements file fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using OdakYKSApiStub;
using Xunit;

namespace OdakYKS.Tests
{
    /// <summary>The online jobs, against the web service stand-in started on a free loopback port.</summary>
    public class OnlineTests
    {
        /// <summary>
        /// The server gets the address with a trailing slash because HttpListener prefixes must end
        /// in one, while the app gets it without. Stop sits in finally so the listener is closed
        /// even when an assertion inside App.Run throws.
        /// </summary>
        static void WithServer(Action<App, ApiServer> body)
        {
            string api = "http://127.0.0.1:" + App.FreePort(); var server = new ApiServer(api + "/"); server.Start();
            try { App.Run(a => body(a, server), api); } finally { server.Stop(); }
        }

        static void Submit(App a, string user, string pass, string pass2 = null)
        {
            a.Get<TextBox>("TxtUser").Text = user; a.Get<TextBox>("TxtPass").Text = pass; a.Get<TextBox>("TxtPass2").Text = pass2 ?? pass;
            // Counting messages before the click and waiting for one more makes each call return
            // only after the app has answered that submit, whether with a local check, a server
            // error or success. pass2 defaults to pass, so matching passwords are the normal case.
            int seen = a.Messages.Count; a.Click("BtnAuthSubmit"); App.Until(() => a.Messages.Count > seen);
        }

        static string Status(App a) => a.Get<Label>("LblAuthStatus").Text;

        [Fact]
        public void Register_checks_its_fields_then_syncs_guest_data_and_later_changes_until_logout() => WithServer((a, server) => {
            // Guest data made before any account exists: a 1200-second session, a default exam,
            // one topic tick at index 2 and one plan row. Registering must push all of them to the
            // server.
            a.RunFor(1200); a.Click("BtnFinish");
            a.Nav("exams"); a.Button("ViewExams", "Denemeyi Kaydet (Yerel + Bulut)").PerformClick();
            a.Nav("topics"); a.Get<CheckedListBox>("ChkTopics").SetItemChecked(2, true); App.Pump(200);
            a.Nav("planner"); a.AddPlan(3, 19, "geometri");
            a.Nav("account"); a.Get<CheckBox>("ChkRegister").Checked = true; a.Get<ComboBox>("CmbTrack").SelectedItem = "EA";
            // Three rejected submits in order: a blank user name, a password with no digit, and
            // confirmations that differ.
            Submit(a, " ", "abc12345"); Submit(a, "ayse", "abcdefgh"); Submit(a, "ayse", "abc12345", "abc12346");
            // Skip(1) drops the message from the exam save above, and Trim allows for padding
            // around the text.
            Assert.Equal(new[] { "Kullanıcı adı ve şifre gir.", "Şifre en az 8 karakter, 1 harf ve 1 rakam içermeli.", "Şifreler eşleşmiyor." }, a.Messages.Skip(1).Select(m => m.Trim()));
            // An empty server.Users proves these checks never sent a request.
            Assert.Empty(server.Users); Assert.StartsWith("Misafir Modu", Status(a));

            // A valid submit registers and logs in, and the status shows the user name with the
            // track picked in CmbTrack.
            Submit(a, "ayse", "abc12345");
            Assert.Contains("Giriş yapıldı", a.Messages.Last()); Assert.Equal("Bağlı Hesap: ayse (EA)", Status(a)); Assert.True(a.Get<Button>("BtnLogout").Visible);
            var user = server.Users["ayse"];
            // Each guest item arrived exactly once: the session with its seconds, the exam under
            // its default title, the topic under its exam:subject:index key, and the planner as a
            // list of row dictionaries.
            Assert.Equal(1200L, Convert.ToInt64(user.Sessions.Values.Single()["durationSec"])); Assert.Equal("TYT Denemesi", user.Exams.Values.Single()["title"]);
            Assert.Equal("TYT:TYT Türkçe:2", user.Topics.Keys.Single()); Assert.Equal("geometri", ((IEnumerable)user.Planner).Cast<Dictionary<string, object>>().Single()["note"]);

            a.Nav("timer"); a.RunFor(45); a.Click("BtnFinish");
            a.Nav("planner"); a.AddPlan(0, 7, "sabah");
            a.Nav("topics"); a.Get<CheckedListBox>("ChkTopics").SetItemChecked(2, false);
            // Changes after login sync without a new submit: a second session, a second plan row,
            // and the unticked topic emptying the server's set. Until waits because the requests
            // finish after the clicks return.
            App.Until(() => user.Sessions.Count == 2 && ((ICollection)user.Planner).Count == 2 && user.Topics.Count == 0);

            // Logout returns to guest mode, hides the logout button and stores the token as an
            // empty string.
            a.Nav("account"); a.Click("BtnLogout");
            Assert.StartsWith("Misafir Modu", Status(a)); Assert.False(a.Get<Button>("BtnLogout").Visible); Assert.Equal("", a.Store()["token"]);
        });

        [Fact]
        public void Login_with_a_wrong_password_shows_the_error_and_stays_a_guest() => WithServer((a, server) => {
            // The user is put straight into the server's dictionary, so no register request is
            // made. The wrong password is refused by the server, and the app shows the refusal
            // after a Hata prefix.
            server.Users["ali"] = new User { Password = "dogru123", DisplayName = "Ali", Track = "SAY" };
            a.Nav("account"); Submit(a, "ali", "yanlis123");
            // AuthToken stays empty after the failure, yet the right password still logs in, so a
            // failed login leaves nothing behind that blocks the next one.
            Assert.StartsWith("Hata: ", a.Messages.Single().Trim()); Assert.Equal("", a.Get<string>("AuthToken")); Assert.StartsWith("Misafir Modu", Status(a));
            Submit(a, "ali", "dogru123");
            Assert.Equal("Bağlı Hesap: Ali (SAY)", Status(a));
        });

        /// <summary>
        /// Builds a session in the shape the server stores, with dayKey set daysAgo days before
        /// today as yyyy-MM-dd, so the period filter can be tried with 0, 3 and 20 days.
        /// </summary>
        static Dictionary<string, object> Ses(int daysAgo, int sec) => new Dictionary<string, object> { { "dayKey", DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd") }, { "durationSec", sec } };

        [Fact]
        public void Leaderboard_ranks_the_users_by_the_time_they_sent_for_the_period_and_track() => WithServer((a, server) => {
            // Daily counts only today: Mehmet 5400 s, then Ayşe 3600 s, and Can is left out.
            // Weekly adds Ayşe's 7200 s from 3 days ago, giving 10800 s = 3 sa, which puts her
            // first. Monthly with SAY brings in Can's 36000 s = 10 sa from 20 days ago and drops
            // Mehmet as EA. DIL has no users, so the list shows the empty text.
            server.Users["ayse"] = new User { DisplayName = "Ayşe", Track = "SAY", Sessions = { { "1", Ses(0, 3600) }, { "2", Ses(3, 7200) } } };
            server.Users["mehmet"] = new User { DisplayName = "Mehmet", Track = "EA", Sessions = { { "3", Ses(0, 5400) } } };
            server.Users["can"] = new User { DisplayName = "Can", Track = "SAY", Sessions = { { "4", Ses(20, 36000) } } };
            var list = a.Get<ListBox>("LstLeaderboard");
            // Runs of spaces are collapsed to one before comparing, so column padding in the list
            // rows does not matter.
            Func<string[], bool> shows = rows => list.Items.Cast<string>().Select(r => string.Join(" ", r.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))).SequenceEqual(rows);
            a.Nav("leaderboard");
            // Until waits because the list fills only after the leaderboard request answers.
            App.Until(() => shows(new[] { "#1 Mehmet (EA) 1 sa 30 dk", "#2 Ayşe (SAY) 1 sa 0 dk" }));
            a.Get<ComboBox>("CmbLbPeriod").SelectedItem = "weekly"; a.Button("ViewLeaderboard", "Yenile").PerformClick();
            App.Until(() => shows(new[] { "#1 Ayşe (SAY) 3 sa 0 dk", "#2 Mehmet (EA) 1 sa 30 dk" }));
            a.Get<ComboBox>("CmbLbPeriod").SelectedItem = "monthly"; a.Get<ComboBox>("CmbLbTrack").SelectedItem = "SAY"; a.Button("ViewLeaderboard", "Yenile").PerformClick();
            App.Until(() => shows(new[] { "#1 Can (SAY) 10 sa 0 dk", "#2 Ayşe (SAY) 3 sa 0 dk" }));
            a.Get<ComboBox>("CmbLbTrack").SelectedItem = "DIL"; a.Button("ViewLeaderboard", "Yenile").PerformClick();
            App.Until(() => shows(new[] { "Henüz kayıt yok." }));
        });

        [Fact]
        public void Announcement_banner_shows_and_once_closed_stays_hidden_after_a_restart() => WithServer((a, server) => {
            // The banner text comes from the server's announcements file. Closing it stores the
            // announcement id as dismissedAnnId, and after Restart the banner stays hidden even
            // once the request has had 1500 ms to answer.
            var banner = a.Get<Panel>("AnnBanner");
            App.Until(() => banner.Visible);
            Assert.Equal("Deneme Haftası — Bu hafta her gün bir branş denemesi çöz, netlerini kaydet.", a.Get<Label>("LblAnnText").Text);
            a.Button("AnnBanner", "✕").PerformClick();
            Assert.False(banner.Visible);
            a.Restart(); App.Pump(1500);
            Assert.False(a.Get<Panel>("AnnBanner").Visible); Assert.Equal("ann-2026-12", a.Store()["dismissedAnnId"]);
        });
    }
}
