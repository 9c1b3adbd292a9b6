/*
 * Runs a one-window Windows Forms study tracker: a study timer with free, work/break and exam
 * modes, session history, a topic checklist, a weekly planner, exam score entry, a leaderboard and
 * sign-in. Records live in lists of string-keyed dictionaries that LoadStore reads from a JSON
 * file and SaveStore rewrites after each change. With a token held, changes also go to an HTTP
 * JSON API on thread pool threads. Their results return through BeginInvoke or Invoke to the UI
 * thread, which alone changes the lists. A 400 ms UI timer drives the clock and ends expired
 * phases.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace OdakYKSDesktop
{
    public class MainForm : Form
    {
        /// <summary>
        /// Windows API call that sets the thread's execution state. Fullscreen sends ES_CONTINUOUS
        /// | ES_DISPLAY_REQUIRED to keep the display from turning off. Leaving fullscreen or
        /// closing sends ES_CONTINUOUS alone to clear that request.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint SetThreadExecutionState(uint esFlags);
        /// <summary>
        /// Flag values of the Windows execution-state API: ES_CONTINUOUS makes the setting last
        /// until the next call, and ES_DISPLAY_REQUIRED asks for the display to stay on.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        /// <summary>
        /// Base address of the API, taken from the ODAKYKS_API environment variable when it is set,
        /// else the built-in default. ApiRequest appends paths that begin with '/' with no
        /// separator in between.
        /// </summary>
        private readonly string ApiBase = Environment.GetEnvironmentVariable("ODAKYKS_API") ?? "https://yks.focusapp.example";
        private readonly string DataDir;
        /// <summary>
        /// Recomputed on every access from DataDir, so it is only valid once the constructor has
        /// assigned DataDir; LoadStore is called after that assignment.
        /// </summary>
        private string StorePath { get { return Path.Combine(DataDir, "desktop_store_v2.json"); } }
        /// <summary>
        /// One serializer handles both the store file and API bodies. MaxJsonLength is raised to 10
        /// MB so a large store or response does not exceed the serializer's length limit and throw.
        /// </summary>
        private readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };

        /// <summary>
        /// Selectable themes. The first entry is the fallback both at start-up and when the stored
        /// themeId matches no Id, so renaming an Id sends users with that stored choice back to the
        /// first theme.
        /// </summary>
        private readonly List<ThemeDef> Themes = new List<ThemeDef> {
            new ThemeDef { Id = "emerald-dark", Name = "Gece Zümrüt", Bg = Color.FromArgb(7, 10, 18), Card = Color.FromArgb(15, 22, 38), Accent = Color.FromArgb(16, 185, 129), Accent2 = Color.FromArgb(56, 189, 248), Text = Color.FromArgb(241, 245, 249), Muted = Color.FromArgb(148, 163, 184), Border = Color.FromArgb(35, 45, 65), OnAccent = Color.FromArgb(4, 19, 13) },
            new ThemeDef { Id = "amoled-emerald", Name = "AMOLED Siyah", Bg = Color.Black, Card = Color.FromArgb(12, 15, 22), Accent = Color.FromArgb(16, 185, 129), Accent2 = Color.FromArgb(52, 211, 153), Text = Color.White, Muted = Color.FromArgb(148, 163, 184), Border = Color.FromArgb(36, 36, 42), OnAccent = Color.Black },
            new ThemeDef { Id = "orange-black", Name = "Turuncu Siyah", Bg = Color.FromArgb(9, 9, 11), Card = Color.FromArgb(22, 22, 26), Accent = Color.FromArgb(249, 115, 22), Accent2 = Color.FromArgb(251, 146, 60), Text = Color.White, Muted = Color.FromArgb(161, 161, 170), Border = Color.FromArgb(45, 45, 52), OnAccent = Color.FromArgb(28, 10, 0) },
            new ThemeDef { Id = "orange-white", Name = "Turuncu Beyaz", Bg = Color.FromArgb(255, 247, 237), Card = Color.White, Accent = Color.FromArgb(249, 115, 22), Accent2 = Color.FromArgb(234, 88, 12), Text = Color.FromArgb(15, 23, 42), Muted = Color.FromArgb(71, 85, 105), Border = Color.FromArgb(226, 232, 240), OnAccent = Color.White },
            new ThemeDef { Id = "blue-night", Name = "Mavi Gece", Bg = Color.FromArgb(6, 11, 25), Card = Color.FromArgb(13, 23, 46), Accent = Color.FromArgb(56, 189, 248), Accent2 = Color.FromArgb(96, 165, 250), Text = Color.FromArgb(241, 245, 249), Muted = Color.FromArgb(148, 163, 184), Border = Color.FromArgb(30, 48, 80), OnAccent = Color.FromArgb(4, 18, 31) },
            new ThemeDef { Id = "purple-night", Name = "Mor Gece", Bg = Color.FromArgb(12, 7, 24), Card = Color.FromArgb(23, 16, 42), Accent = Color.FromArgb(168, 85, 247), Accent2 = Color.FromArgb(192, 132, 252), Text = Color.FromArgb(245, 243, 255), Muted = Color.FromArgb(167, 139, 250), Border = Color.FromArgb(52, 36, 88), OnAccent = Color.White },
            new ThemeDef { Id = "red-black", Name = "Kırmızı Siyah", Bg = Color.FromArgb(11, 6, 8), Card = Color.FromArgb(24, 13, 17), Accent = Color.FromArgb(239, 68, 68), Accent2 = Color.FromArgb(248, 113, 113), Text = Color.White, Muted = Color.FromArgb(168, 162, 158), Border = Color.FromArgb(60, 30, 36), OnAccent = Color.White },
            new ThemeDef { Id = "gold-black", Name = "Altın Siyah", Bg = Color.FromArgb(10, 9, 5), Card = Color.FromArgb(23, 21, 12), Accent = Color.FromArgb(234, 179, 8), Accent2 = Color.FromArgb(250, 204, 21), Text = Color.White, Muted = Color.FromArgb(168, 162, 158), Border = Color.FromArgb(56, 50, 24), OnAccent = Color.FromArgb(26, 20, 0) },
            new ThemeDef { Id = "clean-white", Name = "Temiz Beyaz", Bg = Color.FromArgb(248, 250, 252), Card = Color.White, Accent = Color.FromArgb(37, 99, 235), Accent2 = Color.FromArgb(14, 165, 233), Text = Color.FromArgb(15, 23, 42), Muted = Color.FromArgb(71, 85, 105), Border = Color.FromArgb(226, 232, 240), OnAccent = Color.White },
            new ThemeDef { Id = "forest-dark", Name = "Orman Yeşil", Bg = Color.FromArgb(6, 18, 14), Card = Color.FromArgb(13, 32, 25), Accent = Color.FromArgb(34, 197, 94), Accent2 = Color.FromArgb(74, 222, 128), Text = Color.White, Muted = Color.FromArgb(134, 239, 172), Border = Color.FromArgb(26, 64, 48), OnAccent = Color.FromArgb(3, 21, 9) },
        };

        /// <summary>
        /// Subjects per category for the timer's subject box and, flattened in order, the planner's
        /// subject box. The keys must equal the category combo's item texts, because
        /// FillSubjectsForCategory looks them up by that text.
        /// </summary>
        private readonly Dictionary<string, string[]> SubjectCategories = new Dictionary<string, string[]> {
            { "TYT", new[] { "TYT Türkçe", "TYT Matematik", "TYT Geometri", "TYT Fizik", "TYT Kimya", "TYT Biyoloji", "TYT Tarih", "TYT Coğrafya", "TYT Felsefe", "TYT Din Kültürü" } },
            { "AYT", new[] { "AYT Matematik", "AYT Geometri", "AYT Fizik", "AYT Kimya", "AYT Biyoloji", "AYT Edebiyat", "AYT Tarih-1", "AYT Coğrafya-1", "AYT Tarih-2", "AYT Coğrafya-2", "AYT Felsefe Grubu", "AYT Din Kültürü" } },
            { "Diğer / Deneme", new[] { "YDT İngilizce", "Genel TYT Denemesi", "Genel AYT Denemesi", "Branş Denemesi", "Paragraf", "Problem", "Konu Tekrarı", "Soru Çözümü" } }
        };

        /// <summary>
        /// Topic lists per exam and subject. A completed topic is stored as "exam:subject:index",
        /// such as "TYT:TYT Fizik:4" for "Isı ve Sıcaklık", so inserting, removing or reordering
        /// topics changes which topics saved keys mark. The topics view maps a list position to
        /// Keys.ElementAt of the same dictionary it enumerated to fill that list.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string[]>> Curriculum = new Dictionary<string, Dictionary<string, string[]>> {
            { "TYT", new Dictionary<string, string[]> {
                { "TYT Türkçe", new[] { "Sözcükte Anlam", "Cümlede Anlam", "Paragraf", "Ses Bilgisi", "Yazım Kuralları", "Noktalama İşaretleri", "Sözcükte Yapı", "Sözcük Türleri", "Cümlenin Ögeleri", "Cümle Türleri", "Anlatım Bozuklukları" } },
                { "TYT Matematik", new[] { "Temel Kavramlar", "Sayı Basamakları", "Bölme ve Bölünebilme", "EBOB-EKOK", "Rasyonel Sayılar", "Basit Eşitsizlikler", "Mutlak Değer", "Üslü Sayılar", "Köklü Sayılar", "Çarpanlara Ayırma", "Oran Orantı", "Problemler", "Kümeler", "Fonksiyonlar", "Polinomlar", "Permütasyon-Kombinasyon-Olasılık", "Veri-İstatistik" } },
                { "TYT Geometri", new[] { "Doğruda ve Üçgende Açılar", "Dik ve Özel Üçgenler", "Üçgende Eşlik ve Benzerlik", "Üçgende Alan", "Çokgenler", "Dörtgenler", "Çember ve Daire", "Katı Cisimler" } },
                { "TYT Fizik", new[] { "Fizik Bilimine Giriş", "Madde ve Özellikleri", "Hareket ve Kuvvet", "İş, Güç ve Enerji", "Isı ve Sıcaklık", "Elektrostatik", "Elektrik ve Manyetizma", "Basınç ve Kaldırma Kuvveti", "Dalgalar", "Optik" } },
                { "TYT Kimya", new[] { "Kimya Bilimi", "Atom ve Periyodik Sistem", "Kimyasal Türler Arası Etkileşimler", "Maddenin Halleri", "Doğa ve Kimya", "Kimyanın Temel Kanunları ve Mol", "Karışımlar", "Asitler, Bazlar ve Tuzlar", "Kimya Her Yerde" } },
                { "TYT Biyoloji", new[] { "Canlıların Ortak Özellikleri", "Canlıların Temel Bileşenleri", "Hücre ve Organelleri", "Canlıların Sınıflandırılması", "Hücre Bölünmeleri", "Kalıtım", "Ekosistem Ekolojisi" } },
                { "TYT Tarih", new[] { "Tarih ve Zaman", "İlk ve Orta Çağda Türk Dünyası", "İslam Tarihi", "Türk-İslam Devletleri", "Osmanlı Kuruluş-Yükselme", "Osmanlı Kültür ve Medeniyet", "Kurtuluş Savaşı", "Atatürk İlke ve İnkılapları" } },
                { "TYT Coğrafya", new[] { "Doğa ve İnsan", "Dünya'nın Şekli ve Hareketleri", "Harita Bilgisi", "İklim Bilgisi", "İç ve Dış Kuvvetler", "Nüfus ve Yerleşme", "Doğal Afetler" } }
            } },
            { "AYT", new Dictionary<string, string[]> {
                { "AYT Matematik", new[] { "Karmaşık Sayılar", "2. Dereceden Denklemler", "Parabol", "Eşitsizlikler", "Trigonometri", "Logaritma", "Diziler", "Limit ve Süreklilik", "Türev", "İntegral" } },
                { "AYT Geometri", new[] { "Analitik Geometri", "Çemberin Analitiği", "Dönüşüm Geometrisi", "Uzay Geometri" } },
                { "AYT Fizik", new[] { "Vektörler ve Bağıl Hareket", "Newton'un Hareket Yasaları", "Atışlar", "İtme ve Momentum", "Tork ve Denge", "Elektrik ve Manyetizma", "Çembersel Hareket", "Basit Harmonik Hareket", "Dalga Mekaniği", "Atom Fiziği ve Modern Fizik" } },
                { "AYT Kimya", new[] { "Modern Atom Teorisi", "Gazlar", "Sıvı Çözeltiler", "Kimyasal Tepkimelerde Enerji", "Tepkime Hızı", "Kimyasal Denge", "Asit-Baz Dengesi", "Kimya ve Elektrik", "Organik Kimya" } },
                { "AYT Biyoloji", new[] { "Sinir Sistemi", "Endokrin Sistem", "Duyu Organları", "Destek ve Hareket", "Sindirim Sistemi", "Dolaşım Sistemi", "Solunum Sistemi", "Üriner Sistem", "Üreme Sistemi", "Genden Proteine", "Fotosentez ve Hücresel Solunum", "Bitki Biyolojisi" } },
                { "AYT Edebiyat", new[] { "Şiir Bilgisi", "İslamiyet Öncesi ve Geçiş Dönemi", "Halk Edebiyatı", "Divan Edebiyatı", "Tanzimat Edebiyatı", "Servetifünun ve Fecriati", "Milli Edebiyat", "Cumhuriyet Dönemi Edebiyatı" } }
            } }
        };

        /// <summary>
        /// Day names with Monday at index 0. Planner rows store this index in "day", and the grid
        /// and CSV export clamp it to 0–6 before indexing.
        /// </summary>
        private readonly string[] DayNames = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

        private ThemeDef CurTheme;
        /// <summary>
        /// An empty AuthToken means guest mode: every upload path checks it first and skips the
        /// network entirely.
        /// </summary>
        private string AuthToken = "", AuthUser = "", AuthTrack = "SAY";
        /// <summary>
        /// Daily goal in minutes. LoadStore raises stored values below 30 to 30, and the goal
        /// dialog keeps the value between 30 and 960.
        /// </summary>
        private int DailyGoalMin = 240;
        /// <summary>
        /// Id of the announcement last put in the banner. FetchAnnouncementsAsync sets it when it
        /// shows one, and it skips an announcement with this id on later fetches once the value has
        /// been saved.
        /// </summary>
        private string DismissedAnnId = "";

        /// <summary>
        /// Sessions and exams are kept newest first, because new entries are inserted at index 0,
        /// while planner rows are appended. SaveStore writes at most 300, 150 and 120 of them
        /// respectively.
        /// </summary>
        private List<Dictionary<string, object>> LocalSessions = new List<Dictionary<string, object>>();
        private List<Dictionary<string, object>> LocalExams = new List<Dictionary<string, object>>();
        private List<Dictionary<string, object>> LocalPlanner = new List<Dictionary<string, object>>();
        /// <summary>
        /// Completed topics as "exam:subject:index" keys. Because this is a set, checking an
        /// already stored topic adds no duplicate.
        /// </summary>
        private HashSet<string> CompletedTopics = new HashSet<string>();

        /// <summary>
        /// TimerStatus is "idle", "running", "paused" or "break". TimerMode is "stopwatch",
        /// "pomodoro" or "exam", and it is also written as each session's "mode", which the history
        /// filter matches against.
        /// </summary>
        private string TimerStatus = "idle", TimerMode = "stopwatch";
        private bool IsBreakPhase = false;
        /// <summary>
        /// Elapsed time is AccumulatedMs plus the UTC time since StartUtc while running or on
        /// break; pausing folds the live part into AccumulatedMs. Using UTC keeps local clock
        /// shifts such as daylight saving from changing the count.
        /// </summary>
        private DateTime StartUtc = DateTime.UtcNow;
        private long AccumulatedMs = 0;
        /// <summary>
        /// Phase lengths in minutes; ApplySelectedPreset overwrites them from the preset box.
        /// </summary>
        private int WorkMin = 50, BreakMin = 10, ExamMin = 165;
        private bool IsFullscreen = false;

        private Panel TopBar, AnnBanner, ContentPanel, BottomNav;
        /// <summary>
        /// Only one of these view panels is visible at a time; SwitchView toggles them by key.
        /// </summary>
        private Panel ViewTimer, ViewHistory, ViewTopics, ViewPlanner, ViewExams, ViewLeaderboard, ViewAccount;
        private ComboBox CmbHistMode;
        private ListBox LstHistory;
        private Label LblBrand, LblYks, LblAnnText, LblPhase, LblClock, LblGoalSummary;
        private ProgressBar PbGoal;
        private ComboBox CmbMode, CmbPreset, CmbCat, CmbSubject;
        private Button BtnStartPause, BtnBreak, BtnEndBreak, BtnFinish, BtnReset, BtnFullscreen, BtnShareCard, BtnTheme, BtnEditGoal;
        private Button BtnFsClose;
        private Dictionary<string, Button> NavBtns = new Dictionary<string, Button>();

        private NotifyIcon TrayIcon;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so TickUi can touch controls
        /// directly.
        /// </summary>
        private System.Windows.Forms.Timer UiTimer;

        private ComboBox CmbTopicExam;
        private ListBox LstTopicSubjects;
        private CheckedListBox ChkTopics;
        private Label LblTopicSummary;
        /// <summary>
        /// Set while LoadSelectedSubjectTopics refills the checklist, so any ItemCheck raised by
        /// that refill is not taken as a user change.
        /// </summary>
        private bool UpdatingTopicsUi = false;

        private ComboBox CmbPlanDay, CmbPlanSubject;
        private DateTimePicker DtpPlanStart, DtpPlanEnd;
        private TextBox TxtPlanNote;
        private DataGridView DgvPlan;

        private ComboBox CmbExamType, CmbExamTrack;
        private TextBox TxtExamTitle;
        private Panel PnlExamInputs;
        private Label LblExamLiveNet;
        private ListBox LstExams, LstExamDetails;
        /// <summary>
        /// One entry per exam input row: section name, question count, correct box and wrong box.
        /// RebuildExamInputs replaces the list, and UpdateExamTotalNet and SaveCurrentExam read it
        /// in row order.
        /// </summary>
        private List<Tuple<string, int, NumericUpDown, NumericUpDown>> ExamRowCtrls = new List<Tuple<string, int, NumericUpDown, NumericUpDown>>();

        private ComboBox CmbLbPeriod, CmbLbTrack;
        private ListBox LstLeaderboard;

        private TextBox TxtUser, TxtEmail, TxtPass, TxtPass2;
        private ComboBox CmbTrack;
        private CheckBox ChkRegister;
        private Label LblAuthStatus;
        private Button BtnAuthSubmit, BtnLogout;

        public MainForm()
        {
            // HttpWebRequest uses this process-wide setting. Assigning it replaces any other
            // enabled protocols with TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Store folder under the user's local application data; SaveStore creates it when it
            // is missing.
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OdakYKS");
            CurTheme = Themes[0];
            // Runs before BuildUi so that the loaded theme, lists and goal are in place when the
            // first refreshes draw.
            LoadStore();

            Text = "OdakYKS — Masaüstü"; Size = new Size(1020, 690); MinimumSize = new Size(860, 580);
            StartPosition = FormStartPosition.CenterScreen; DoubleBuffered = true;
            // If the icon cannot be read, the form keeps its default; BuildTray falls back to the
            // system application icon when Icon is null.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Order matters here. The controls must exist before ApplyTheme and the refresh calls
            // touch them, and SwitchView colors the navigation buttons from the CurTheme that
            // LoadStore set.
            BuildUi(); BuildTray(); ApplyTheme(CurTheme); SwitchView("timer"); UpdateYksCountdown(); RefreshGoalSummary(); RefreshHistoryUi(); RefreshTopicsUi(); RefreshPlannerGrid(); RefreshExamListUi();
            // The fetches answer through BeginInvoke, which needs the window handle: they start once the form loads.
            Load += (s, e) => { FetchAnnouncementsAsync(); FetchLeaderboardAsync(); };

            // At 400 ms the displayed second changes within a fraction of a second of the real
            // one, and TickUi ends an expired phase within about that delay.
            UiTimer = new System.Windows.Forms.Timer { Interval = 400 };
            UiTimer.Tick += (s, e) => TickUi();
            UiTimer.Start();

            FormClosing += (s, e) => {
                // While the timer runs or is on break, a user's close only hides the window to the tray
                // and the timer keeps ticking. A real close, or any close that Windows or the program
                // starts (such as a shutdown), clears the keep-display-on request, removes the tray
                // icon and saves the store.
                if (e.CloseReason == CloseReason.UserClosing && (TimerStatus == "running" || TimerStatus == "break")) { e.Cancel = true; Hide(); TrayIcon.ShowBalloonTip(1500, "OdakYKS", "Kronometre arka planda çalışmaya devam ediyor.", ToolTipIcon.Info); }
                else { SetThreadExecutionState(ES_CONTINUOUS); TrayIcon.Visible = false; SaveStore(); }
            };
        }

        /// <summary>
        /// Builds the top bar, the announcement banner, the bottom navigation and the content panel
        /// that holds all seven views.
        /// </summary>
        private void BuildUi()
        {
            TopBar = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(14, 8, 14, 8) };
            LblBrand = new Label { Text = "OdakYKS", Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoSize = true, Location = new Point(14, 12) };
            LblYks = new Label { Text = "YKS 2027", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), AutoSize = true, Location = new Point(118, 17) };
            BtnShareCard = MakeBtn("Paylaş (PNG)", 104, 32); BtnShareCard.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The location is computed from the panel's width before docking resizes it; the right
            // anchor then keeps that distance to the right edge as the bar grows.
            BtnShareCard.Location = new Point(TopBar.Width - 220, 10);
            BtnShareCard.Click += (s, e) => ExportShareCardPng();
            BtnTheme = MakeBtn("Tema", 84, 32); BtnTheme.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            BtnTheme.Location = new Point(TopBar.Width - 106, 10);
            BtnTheme.Click += (s, e) => ShowThemeDialog();
            TopBar.Controls.AddRange(new Control[] { LblBrand, LblYks, BtnShareCard, BtnTheme });

            // Hidden until FetchAnnouncementsAsync finds an announcement to show.
            AnnBanner = new Panel { Dock = DockStyle.Top, Height = 38, Visible = false, Padding = new Padding(14, 6, 14, 6) };
            LblAnnText = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            var btnClose = MakeBtn("✕", 30, 24); btnClose.Dock = DockStyle.Right;
            // Closing only hides the banner. Its announcement id was already stored in
            // DismissedAnnId when it was shown, and SaveStore here persists it.
            btnClose.Click += (s, e) => { AnnBanner.Visible = false; SaveStore(); };
            AnnBanner.Controls.Add(LblAnnText); AnnBanner.Controls.Add(btnClose);

            BottomNav = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(14, 8, 14, 8) };
            var navRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            // The first item of each pair is the key that SwitchView compares, and the second is
            // the button caption.
            string[][] navItems = new string[][] { new[] { "timer", "Sayaç" }, new[] { "history", "Geçmiş" }, new[] { "topics", "Konular" }, new[] { "planner", "Plan" }, new[] { "exams", "Deneme" }, new[] { "leaderboard", "Sıra" }, new[] { "account", "Hesap" } };
            foreach (var itm in navItems) {
                var b = MakeBtn(itm[1], 102, 36); b.Margin = new Padding(4, 2, 4, 2);
                // Each handler captures its own copy of the key, and NavBtns keeps each button by
                // key so SwitchView can highlight the active one.
                string key = itm[0]; b.Click += (s, e) => SwitchView(key); NavBtns[key] = b; navRow.Controls.Add(b);
            }
            BottomNav.Controls.Add(navRow);

            ContentPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12) };
            BuildTimerView(); BuildHistoryView(); BuildTopicsView(); BuildPlannerView(); BuildExamsView(); BuildLeaderboardView(); BuildAccountView();

            // Docked controls are laid out from the last added to the first. The bottom bar and
            // top bar claim their edges, the banner sits under the top bar, and the fill panel,
            // added first, takes the remaining space.
            Controls.Add(ContentPanel); Controls.Add(AnnBanner); Controls.Add(TopBar); Controls.Add(BottomNav);
        }

        private void BuildTimerView()
        {
            ViewTimer = new Panel { Dock = DockStyle.Fill };
            // Hidden until fullscreen. The text is white at alpha 90 of 255, so it is
            // semi-transparent; the right anchor keeps the button near the corner as the view
            // grows.
            BtnFsClose = new Button { Text = "✕", Size = new Size(30, 30), FlatStyle = FlatStyle.Flat, Visible = false, Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(90, 255, 255, 255), BackColor = Color.Transparent, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ViewTimer.Width - 44, 14), Cursor = Cursors.Hand };
            BtnFsClose.FlatAppearance.BorderSize = 0; BtnFsClose.Click += (s, e) => ToggleFullscreen();

            var flow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.LeftToRight };
            CmbMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145, Font = new Font("Segoe UI", 9.5f) };
            CmbMode.Items.AddRange(new object[] { "Serbest", "Ders / Teneffüs", "Deneme" }); CmbMode.SelectedIndex = 0;
            CmbMode.SelectedIndexChanged += (s, e) => OnModeChanged();
            CmbPreset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145, Font = new Font("Segoe UI", 9.5f), Visible = false };
            CmbPreset.SelectedIndexChanged += (s, e) => ApplySelectedPreset();
            CmbCat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 135, Font = new Font("Segoe UI", 9.5f) };
            CmbCat.Items.AddRange(new object[] { "TYT", "AYT", "Diğer / Deneme" }); CmbCat.SelectedIndex = 0;
            CmbSubject = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 185, Font = new Font("Segoe UI", 9.5f) };
            CmbCat.SelectedIndexChanged += (s, e) => FillSubjectsForCategory();
            // Fills the subject box once so that CmbSubject.Text holds a subject before any
            // session is recorded.
            FillSubjectsForCategory();
            BtnFullscreen = MakeBtn("Tam Ekran", 96, 30); BtnFullscreen.Click += (s, e) => ToggleFullscreen();
            flow.Controls.AddRange(new Control[] { CmbMode, CmbPreset, CmbCat, CmbSubject, BtnFullscreen });

            LblPhase = new Label { Text = "HAZIR", Font = new Font("Segoe UI", 11f, FontStyle.Bold), Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.BottomCenter };
            // A monospaced font keeps the digits from shifting width as the clock changes.
            LblClock = new Label { Text = "00:00:00", Font = new Font("Consolas", 64f, FontStyle.Bold), Dock = DockStyle.Top, Height = 126, TextAlign = ContentAlignment.MiddleCenter };

            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(140, 6, 0, 0) };
            BtnStartPause = MakeBtn("Başlat", 125, 42); BtnStartPause.Click += (s, e) => ToggleStartPause();
            BtnBreak = MakeBtn("Teneffüs", 105, 42); BtnBreak.Click += (s, e) => StartBreak();
            BtnEndBreak = MakeBtn("Teneffüsü Bitir", 130, 42); BtnEndBreak.Visible = false; BtnEndBreak.Click += (s, e) => EndBreak();
            // Disabled until TickUi sees at least 10 seconds of work, the same threshold below
            // which sessions are not recorded.
            BtnFinish = MakeBtn("Bitir & Kaydet", 130, 42); BtnFinish.Enabled = false; BtnFinish.Click += (s, e) => FinishSession();
            BtnReset = MakeBtn("Sıfırla", 82, 42); BtnReset.Click += (s, e) => ResetTimer();
            btnRow.Controls.AddRange(new Control[] { BtnStartPause, BtnBreak, BtnEndBreak, BtnFinish, BtnReset });

            var goalWrap = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(14) };
            LblGoalSummary = new Label { Text = "Bugünkü Hedef: 0 dk / 4 sa", Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Location = new Point(14, 14), AutoSize = true };
            BtnEditGoal = MakeBtn("Hedef Düzenle", 112, 28); BtnEditGoal.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            BtnEditGoal.Location = new Point(goalWrap.Width - 130, 10); BtnEditGoal.Click += (s, e) => EditDailyGoalDialog();
            // Maximum 100 matches the whole-number percent that RefreshGoalSummary assigns.
            PbGoal = new ProgressBar { Location = new Point(14, 48), Size = new Size(760, 16), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Maximum = 100 };
            goalWrap.Controls.AddRange(new Control[] { LblGoalSummary, BtnEditGoal, PbGoal });

            // Top-docked controls added later sit higher, so from the top the view shows the mode
            // row, phase label, clock, buttons and goal panel.
            ViewTimer.Controls.Add(goalWrap); ViewTimer.Controls.Add(btnRow); ViewTimer.Controls.Add(LblClock); ViewTimer.Controls.Add(LblPhase); ViewTimer.Controls.Add(flow); ViewTimer.Controls.Add(BtnFsClose);
            // BringToFront keeps the fullscreen close button drawn above the docked content it
            // overlaps.
            BtnFsClose.BringToFront(); ContentPanel.Controls.Add(ViewTimer);
        }

        private void BuildHistoryView()
        {
            ViewHistory = new Panel { Dock = DockStyle.Fill, Visible = false };
            var filterRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            CmbHistMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 }; CmbHistMode.Items.AddRange(new object[] { "Tümü", "Serbest", "Ders / Teneffüs", "Deneme" }); CmbHistMode.SelectedIndex = 0;
            CmbHistMode.SelectedIndexChanged += (s,e)=>RefreshHistoryUi();
            filterRow.Controls.Add(CmbHistMode);
            LstHistory = new ListBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.FixedSingle };
            ViewHistory.Controls.Add(LstHistory); ViewHistory.Controls.Add(filterRow); ContentPanel.Controls.Add(ViewHistory);
        }

        /// <summary>
        /// Rebuilds the history list from LocalSessions, newest first, keeping only entries whose
        /// mode matches the filter.
        /// </summary>
        private void RefreshHistoryUi()
        {
            if (LstHistory == null) return; LstHistory.Items.Clear();
            int fMode = CmbHistMode != null ? CmbHistMode.SelectedIndex : 0;
            foreach (var s in LocalSessions) {
                string m = Str(s, "mode").ToLower();
                // Filter index 0 keeps everything; 1, 2 and 3 keep stopwatch, pomodoro and exam
                // sessions, in the order of the filter box items. Mode strings are lower-cased
                // first, so the stored case does not matter.
                if (fMode == 1 && m != "stopwatch") continue; if (fMode == 2 && m != "pomodoro") continue; if (fMode == 3 && m != "exam") continue;
                // Any mode other than pomodoro or exam, including a missing one, is labelled as
                // the free mode.
                string mLbl = m == "pomodoro" ? "Ders/Teneffüs" : m == "exam" ? "Deneme" : "Serbest";
                // Negative alignment widths pad fields on the right, so the columns line up in the
                // monospaced font. A session of 4500 seconds shows as "1 sa 15 dk".
                LstHistory.Items.Add($"{Str(s, "dayKey")}  |  {mLbl,-14}  |  {Str(s, "subject"),-22}  |  {FormatShort(Long(s, "durationSec"))}");
            }
            // A notice line is shown when no session passes the filter.
            if (LstHistory.Items.Count == 0) LstHistory.Items.Add("Henüz çalışma kaydı yok.");
        }

        private void BuildTopicsView()
        {
            ViewTopics = new Panel { Dock = DockStyle.Fill, Visible = false };
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42 };
            CmbTopicExam = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Font = new Font("Segoe UI", 10f) };
            CmbTopicExam.Items.AddRange(new object[] { "TYT", "AYT" }); CmbTopicExam.SelectedIndex = 0; CmbTopicExam.SelectedIndexChanged += (s, e) => RefreshTopicsUi();
            LblTopicSummary = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Padding = new Padding(12, 6, 0, 0) };
            top.Controls.AddRange(new Control[] { CmbTopicExam, LblTopicSummary });

            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 260 };
            LstTopicSubjects = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), BorderStyle = BorderStyle.FixedSingle };
            LstTopicSubjects.SelectedIndexChanged += (s, e) => LoadSelectedSubjectTopics();
            ChkTopics = new CheckedListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle };
            // ItemCheck fires before the item's check state changes, so reading the states at once
            // would miss the click. BeginInvoke defers SaveTopicCheckState until after the change.
            // Events raised while UpdatingTopicsUi is set come from refilling the list and are
            // ignored.
            ChkTopics.ItemCheck += (s, e) => { if (!UpdatingTopicsUi) this.BeginInvoke(new Action(SaveTopicCheckState)); };
            split.Panel1.Controls.Add(LstTopicSubjects); split.Panel2.Controls.Add(ChkTopics);
            ViewTopics.Controls.Add(split); ViewTopics.Controls.Add(top); ContentPanel.Controls.Add(ViewTopics);
        }

        private void BuildPlannerView()
        {
            ViewPlanner = new Panel { Dock = DockStyle.Fill, Visible = false };
            var inForm = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44 };
            CmbPlanDay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 }; CmbPlanDay.Items.AddRange(DayNames); CmbPlanDay.SelectedIndex = 0;
            // Only the time of day is used; the values are saved as "HH:mm" text.
            DtpPlanStart = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 72, Value = DateTime.Today.AddHours(16) };
            DtpPlanEnd = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 72, Value = DateTime.Today.AddHours(17).AddMinutes(30) };
            CmbPlanSubject = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155 };
            // Offers every subject of every category, in dictionary order.
            foreach (var lst in SubjectCategories.Values) CmbPlanSubject.Items.AddRange(lst); CmbPlanSubject.SelectedIndex = 0;
            TxtPlanNote = new TextBox { Width = 140, Text = "" };

            var btnAdd = MakeBtn("+ Ekle", 76, 30);
            btnAdd.Click += (s, e) => {
                // A new row gets an id from the current Unix time in milliseconds, the day index,
                // start and end as "HH:mm" text, and done=false.
                LocalPlanner.Add(new Dictionary<string, object>{ {"id","pl_"+DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}, {"day",CmbPlanDay.SelectedIndex}, {"start",DtpPlanStart.Value.ToString("HH:mm")}, {"end",DtpPlanEnd.Value.ToString("HH:mm")}, {"subject",CmbPlanSubject.SelectedItem.ToString()}, {"note",TxtPlanNote.Text.Trim()}, {"done",false} });
                // Every planner change follows the same order: save locally, send the whole list
                // when signed in, then redraw the grid.
                TxtPlanNote.Text = ""; SaveStore(); SyncPlannerToServerAsync(); RefreshPlannerGrid();
            };
            var btnDel = MakeBtn("Sil", 56, 30);
            // Each row carries its planner id in Tag, so deletion removes by id and is not
            // affected by the grid's sorting.
            btnDel.Click += (s, e) => { if (DgvPlan.SelectedRows.Count > 0) { var id = DgvPlan.SelectedRows[0].Tag as string; LocalPlanner.RemoveAll(x=> Str(x,"id")==id); SaveStore(); SyncPlannerToServerAsync(); RefreshPlannerGrid(); } };
            var btnCsv = MakeBtn("Excel (.csv)", 96, 30); btnCsv.Click += (s, e) => ExportPlannerCsv();
            inForm.Controls.AddRange(new Control[] { CmbPlanDay, DtpPlanStart, DtpPlanEnd, CmbPlanSubject, TxtPlanNote, btnAdd, btnDel, btnCsv });

            DgvPlan = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, BorderStyle = BorderStyle.FixedSingle };
            DgvPlan.Columns.Add("Day", "Gün"); DgvPlan.Columns.Add("Time", "Saat"); DgvPlan.Columns.Add("Subject", "Ders"); DgvPlan.Columns.Add("Note", "Not"); DgvPlan.Columns.Add("Done", "Durum");
            // A double-click toggles the row's done flag. RowIndex is -1 for the header row, which
            // is ignored.
            DgvPlan.CellDoubleClick += (s, e) => { if (e.RowIndex < 0) return; string id = DgvPlan.Rows[e.RowIndex].Tag as string; var target = LocalPlanner.FirstOrDefault(x=>Str(x,"id")==id); if (target!=null) { target["done"] = !Bool(target,"done"); SaveStore(); SyncPlannerToServerAsync(); RefreshPlannerGrid(); } };
            ViewPlanner.Controls.Add(DgvPlan); ViewPlanner.Controls.Add(inForm); ContentPanel.Controls.Add(ViewPlanner);
        }

        /// <summary>
        /// The left side takes correct and wrong counts per section with a live net total. The
        /// right side lists saved exams and the sections of the selected one.
        /// </summary>
        private void BuildExamsView()
        {
            ViewExams = new Panel { Dock = DockStyle.Fill, Visible = false };
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 470 };
            var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };
            var head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            CmbExamType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 86 }; CmbExamType.Items.AddRange(new object[] { "TYT", "AYT", "YDT", "BRANS" }); CmbExamType.SelectedIndex = 0;
            CmbExamTrack = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 78, Visible = false }; CmbExamTrack.Items.AddRange(new object[] { "SAY", "EA", "SOZ" }); CmbExamTrack.SelectedIndex = 0;
            TxtExamTitle = new TextBox { Width = 155, Text = "" };
            LblExamLiveNet = new Label { Text = "0.00 Net", Font = new Font("Consolas", 10.5f, FontStyle.Bold), AutoSize = true, Padding = new Padding(6, 5, 0, 0) };
            // The track choice changes only the AYT sections, so its box is shown just for AYT;
            // each change rebuilds the input rows.
            CmbExamType.SelectedIndexChanged += (s, e) => { CmbExamTrack.Visible = CmbExamType.SelectedItem.ToString() == "AYT"; RebuildExamInputs(); };
            CmbExamTrack.SelectedIndexChanged += (s, e) => RebuildExamInputs();
            head.Controls.AddRange(new Control[] { CmbExamType, CmbExamTrack, TxtExamTitle, LblExamLiveNet });

            // Declared as Panel but created as a FlowLayoutPanel. The top-down flow stacks one row
            // per section and scrolls when the rows exceed the height.
            PnlExamInputs = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            var btnSaveEx = MakeBtn("Denemeyi Kaydet (Yerel + Bulut)", 240, 38); btnSaveEx.Dock = DockStyle.Bottom; btnSaveEx.Click += (s, e) => SaveCurrentExam();
            left.Controls.Add(PnlExamInputs); left.Controls.Add(head); left.Controls.Add(btnSaveEx);

            var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 240 };
            LstExams = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f), BorderStyle = BorderStyle.FixedSingle };
            LstExams.SelectedIndexChanged += (s, e) => ShowSelectedExamDetails();
            LstExamDetails = new ListBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f), BorderStyle = BorderStyle.FixedSingle };
            right.Panel1.Controls.Add(LstExams); right.Panel2.Controls.Add(LstExamDetails);
            split.Panel1.Controls.Add(left); split.Panel2.Controls.Add(right); ViewExams.Controls.Add(split); ContentPanel.Controls.Add(ViewExams);
            // Called last because it reads CmbExamType, CmbExamTrack and LblExamLiveNet, which are
            // all created above.
            RebuildExamInputs();
        }

        private void BuildLeaderboardView()
        {
            ViewLeaderboard = new Panel { Dock = DockStyle.Fill, Visible = false };
            var filter = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            // FetchLeaderboardAsync sends the item texts as-is as the period and track query
            // values.
            CmbLbPeriod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 }; CmbLbPeriod.Items.AddRange(new object[] { "daily", "weekly", "monthly" }); CmbLbPeriod.SelectedIndex = 0;
            CmbLbTrack = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 }; CmbLbTrack.Items.AddRange(new object[] { "ALL", "SAY", "EA", "SOZ", "DIL" }); CmbLbTrack.SelectedIndex = 0;
            var btnReload = MakeBtn("Yenile", 88, 30); btnReload.Click += (s, e) => FetchLeaderboardAsync();
            filter.Controls.AddRange(new Control[] { CmbLbPeriod, CmbLbTrack, btnReload });
            LstLeaderboard = new ListBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 10.5f), BorderStyle = BorderStyle.FixedSingle };
            ViewLeaderboard.Controls.Add(LstLeaderboard); ViewLeaderboard.Controls.Add(filter); ContentPanel.Controls.Add(ViewLeaderboard);
        }

        private void BuildAccountView()
        {
            ViewAccount = new Panel { Dock = DockStyle.Fill, Visible = false };
            var form = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
            LblAuthStatus = new Label { AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Text = "Misafir Modu — Tüm veriler yerel kaydedilir, giriş yapınca eşitlenir." };
            ChkRegister = new CheckBox { Text = "Yeni Hesap Oluştur (Kayıt Ol)", AutoSize = true, Font = new Font("Segoe UI", 9.5f) };
            TxtUser = new TextBox { Width = 320, Font = new Font("Segoe UI", 10f) };
            TxtEmail = new TextBox { Width = 320, Font = new Font("Segoe UI", 10f), Visible = false };
            TxtPass = new TextBox { Width = 320, Font = new Font("Segoe UI", 10f), UseSystemPasswordChar = true };
            TxtPass2 = new TextBox { Width = 320, Font = new Font("Segoe UI", 10f), UseSystemPasswordChar = true, Visible = false };
            CmbTrack = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Visible = false }; CmbTrack.Items.AddRange(new object[] { "SAY", "EA", "SOZ", "DIL" }); CmbTrack.SelectedIndex = 0;
            var lblU = new Label { Text = "Kullanıcı Adı", AutoSize = true }; var lblE = new Label { Text = "E-posta", AutoSize = true, Visible = false };
            var lblP = new Label { Text = "Şifre (en az 8 karakter, harf + rakam)", AutoSize = true }; var lblP2 = new Label { Text = "Şifre Tekrar", AutoSize = true, Visible = false };

            ChkRegister.CheckedChanged += (s, e) => {
                // Registration mode shows the e-mail, password repeat and track fields; login mode
                // hides them.
                bool reg = ChkRegister.Checked; lblE.Visible = TxtEmail.Visible = lblP2.Visible = TxtPass2.Visible = CmbTrack.Visible = reg;
                BtnAuthSubmit.Text = reg ? "Hesap Oluştur & Verileri Eşitle" : "Giriş Yap & Verileri Eşitle";
            };

            BtnAuthSubmit = MakeBtn("Giriş Yap & Verileri Eşitle", 260, 40); BtnAuthSubmit.Click += (s, e) => DoAuthSubmit();
            // Visible only while a token is stored; UpdateAuthUi keeps it in step after sign-in
            // and sign-out.
            BtnLogout = MakeBtn("Çıkış Yap (Misafir Moda Dön)", 220, 34); BtnLogout.Visible = !string.IsNullOrEmpty(AuthToken);
            // Signing out clears only the token and user name. Local sessions, exams, planner rows
            // and topics stay.
            BtnLogout.Click += (s, e) => { AuthToken = ""; AuthUser = ""; SaveStore(); UpdateAuthUi(); };

            form.Controls.AddRange(new Control[] { LblAuthStatus, ChkRegister, lblU, TxtUser, lblE, TxtEmail, lblP, TxtPass, lblP2, TxtPass2, CmbTrack, BtnAuthSubmit, BtnLogout });
            ViewAccount.Controls.Add(form); ContentPanel.Controls.Add(ViewAccount);
            UpdateAuthUi();
        }

        /// <summary>
        /// Reloads the subject box for the chosen category and selects its first subject; with
        /// nothing selected, TYT is used.
        /// </summary>
        private void FillSubjectsForCategory()
        {
            string c = CmbCat.SelectedItem != null ? CmbCat.SelectedItem.ToString() : "TYT";
            CmbSubject.Items.Clear(); CmbSubject.Items.AddRange(SubjectCategories[c]); if (CmbSubject.Items.Count > 0) CmbSubject.SelectedIndex = 0;
        }

        /// <summary>
        /// Switches the timer mode only while idle or paused. During a run or a break the call
        /// returns, and TimerMode, the preset and the phase lengths stay unchanged.
        /// </summary>
        private void OnModeChanged()
        {
            if (TimerStatus == "running" || TimerStatus == "break") return;
            // Mode box indexes 0, 1 and 2 map to stopwatch, pomodoro and exam.
            TimerMode = CmbMode.SelectedIndex == 0 ? "stopwatch" : (CmbMode.SelectedIndex == 1 ? "pomodoro" : "exam");
            CmbPreset.Items.Clear();
            // The preset captions are listed in the same order as the minute arrays in
            // ApplySelectedPreset, which maps them by index.
            if (TimerMode == "pomodoro") { CmbPreset.Items.AddRange(new object[] { "50 / 10 dk", "40 / 10 dk", "25 / 5 dk", "90 / 15 dk" }); CmbPreset.SelectedIndex = 0; CmbPreset.Visible = true; }
            else if (TimerMode == "exam") { CmbPreset.Items.AddRange(new object[] { "TYT 165 dk", "AYT 180 dk", "YDT 120 dk", "Branş 40 dk" }); CmbPreset.SelectedIndex = 0; CmbPreset.Visible = true; }
            else CmbPreset.Visible = false; ApplySelectedPreset();
        }

        /// <summary>
        /// Copies the selected preset's minutes into the phase lengths; for example, index 2 in
        /// pomodoro mode sets 25 minutes of work and 5 of break. Out-of-range indexes, such as -1
        /// when the box is empty, leave the values unchanged.
        /// </summary>
        private void ApplySelectedPreset()
        {
            if (TimerMode == "pomodoro") { int v = CmbPreset.SelectedIndex; int[] w = { 50, 40, 25, 90 }, b = { 10, 10, 5, 15 }; if (v >= 0 && v < w.Length) { WorkMin = w[v]; BreakMin = b[v]; } }
            else if (TimerMode == "exam") { int v = CmbPreset.SelectedIndex; int[] d = { 165, 180, 120, 40 }; if (v >= 0 && v < d.Length) ExamMin = d[v]; }
            // Redraws so that an idle countdown shows the new length at once.
            TickUi();
        }

        /// <summary>
        /// Example: 90,000 ms accumulated before a pause, then resumed 30 s ago and running, gives
        /// 120,000 ms. When paused or idle, only AccumulatedMs counts.
        /// </summary>
        private long CurrentElapsedMs() => (TimerStatus == "running" || TimerStatus == "break") ? AccumulatedMs + (long)(DateTime.UtcNow - StartUtc).TotalMilliseconds : AccumulatedMs;
        /// <summary>
        /// Zero means no target, so the clock counts up. Pomodoro uses the break or work length
        /// depending on the phase, while exam mode uses ExamMin for both phases.
        /// </summary>
        private long TargetMs() => TimerMode == "pomodoro" ? (IsBreakPhase ? BreakMin : WorkMin) * 60000L : (TimerMode == "exam" ? ExamMin * 60000L : 0L);

        /// <summary>
        /// Called by the UI timer and after each state change. It draws the clock and phase label,
        /// enables finishing, and ends a phase whose target has passed.
        /// </summary>
        private void TickUi()
        {
            long elapsed = CurrentElapsedMs(), target = TargetMs();
            // With a target the clock counts down and stops at zero; otherwise it counts up.
            // Example: a 165-minute exam (9,900,000 ms) after 600,500 ms elapsed leaves 9,299 s,
            // shown as 02:34:59.
            long sec = target > 0 ? Math.Max(0, (target - elapsed) / 1000) : (elapsed / 1000);
            LblClock.Text = $"{sec / 3600:00}:{(sec % 3600) / 60:00}:{sec % 60:00}";
            // The break phase takes priority over the status; while running, the label shows the
            // chosen subject in upper case.
            LblPhase.Text = IsBreakPhase ? "TENEFFÜS" : (TimerStatus == "running" ? (CmbSubject.Text ?? "").ToUpper() : (TimerStatus == "paused" ? "DURAKLATILDI" : "HAZIR"));
            BtnFinish.Enabled = (elapsed >= 10000 && !IsBreakPhase);
            // Only a live timer with a target reaches here. Pomodoro work ends in a break, which
            // records the work. A finished break resets to idle, so the next work phase must be
            // started by hand. An exam ends through FinishSession. A stopwatch has no target and
            // never ends by itself.
            if (target > 0 && elapsed >= target && (TimerStatus == "running" || TimerStatus == "break")) {
                if (!IsBreakPhase && TimerMode == "pomodoro") { StartBreak(); }
                else if (IsBreakPhase) EndBreak(); else FinishSession();
            }
        }

        /// <summary>
        /// Pauses a running timer or break by folding the elapsed time into AccumulatedMs.
        /// Otherwise it starts or resumes from a fresh StartUtc, returning to "break" when it was
        /// paused inside a break.
        /// </summary>
        private void ToggleStartPause()
        {
            if (TimerStatus == "running" || TimerStatus == "break") { AccumulatedMs = CurrentElapsedMs(); TimerStatus = "paused"; BtnStartPause.Text = "Devam Et"; }
            else { StartUtc = DateTime.UtcNow; TimerStatus = IsBreakPhase ? "break" : "running"; BtnStartPause.Text = "Duraklat"; }
            TickUi();
        }

        /// <summary>
        /// Records the work time first if it reaches 10 seconds and the timer is not already in a
        /// break, then starts the break counting from zero. Outside pomodoro mode TargetMs ignores
        /// the phase, so a stopwatch break counts up until it is ended by hand, and an exam-mode
        /// break runs for ExamMin.
        /// </summary>
        private void StartBreak() { long sec = CurrentElapsedMs() / 1000; if (!IsBreakPhase && sec >= 10) RecordSessionLocalAndServer(sec);
            IsBreakPhase = true; AccumulatedMs = 0; StartUtc = DateTime.UtcNow; TimerStatus = "break"; BtnBreak.Visible = false; BtnEndBreak.Visible = true; BtnStartPause.Text = "Duraklat"; TickUi(); }

        /// <summary>
        /// Ending a break resets the timer to idle in the work phase; the break time itself is
        /// never recorded.
        /// </summary>
        private void EndBreak() { ResetTimer(); }
        /// <summary>
        /// Records the elapsed work time when it is at least 10 seconds and the timer is not in a
        /// break, then resets; shorter runs are dropped.
        /// </summary>
        private void FinishSession() { long sec = CurrentElapsedMs() / 1000; if (!IsBreakPhase && sec >= 10) RecordSessionLocalAndServer(sec); ResetTimer(); }

        /// <summary>
        /// Discards any unrecorded time. StartUtc is left as it is, because elapsed time ignores it
        /// unless the status is running or break.
        /// </summary>
        private void ResetTimer() { TimerStatus = "idle"; IsBreakPhase = false; AccumulatedMs = 0; BtnStartPause.Text = "Başlat"; BtnBreak.Visible = true; BtnEndBreak.Visible = false; TickUi(); }

        /// <summary>
        /// Saves a finished work period as a session and, when signed in, sends it to the server.
        /// </summary>
        private void RecordSessionLocalAndServer(long sec)
        {
            // The subject is read when the period ends, not when it started. The day key is the
            // local date at that moment, so a session crossing midnight counts for the later day.
            // The id is the Unix time in milliseconds with a prefix.
            var ses = new Dictionary<string, object> { {"id","pc_"+DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}, {"subject",CmbSubject.Text}, {"mode",TimerMode}, {"durationSec",sec}, {"dayKey",DateTime.Now.ToString("yyyy-MM-dd")} };
            // Inserted at index 0 so the newest session comes first; the history list and
            // SaveStore's 300-entry cut rely on that order.
            LocalSessions.Insert(0, ses); SaveStore(); RefreshGoalSummary(); RefreshHistoryUi();
            // The upload sends a copy of the session with a clientId equal to its id. A failure is
            // ignored here, and the session is sent again only through SyncAllGuestDataToServer at
            // the next sign-in.
            if (!string.IsNullOrEmpty(AuthToken)) ThreadPool.QueueUserWorkItem(_ => { try { ApiRequest("POST", "/api/sessions", new Dictionary<string, object>(ses) { { "clientId", ses["id"] } }); } catch { } });
        }

        /// <summary>
        /// Entering fullscreen hides the bars and banner, removes the border, maximizes the window,
        /// enlarges the clock on a near-black background and asks Windows to keep the display on.
        /// Leaving restores the layout, reapplies the theme to undo the fixed colors and clears the
        /// display request.
        /// </summary>
        private void ToggleFullscreen()
        {
            // Entering fullscreen hides the banner; leaving does not show it again.
            IsFullscreen = !IsFullscreen; TopBar.Visible = !IsFullscreen; BottomNav.Visible = !IsFullscreen; if (IsFullscreen)AnnBanner.Visible = false;
            BtnFsClose.Visible = IsFullscreen;
            if (IsFullscreen) { FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized; ViewTimer.BackColor = Color.FromArgb(3, 5, 8); LblClock.Font = new Font("Consolas", 96f, FontStyle.Bold); LblClock.Height = 200; LblClock.ForeColor = Color.FromArgb(220, 241, 245, 249); SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED); }
            else { FormBorderStyle = FormBorderStyle.Sizable; WindowState = FormWindowState.Normal; LblClock.Font = new Font("Consolas", 64f, FontStyle.Bold); LblClock.Height = 126; ApplyTheme(CurTheme); SetThreadExecutionState(ES_CONTINUOUS); }
        }

        /// <summary>
        /// Modal dialog for the daily goal, in 30-minute steps between 30 and 960 minutes.
        /// </summary>
        private void EditDailyGoalDialog()
        {
            using (var dlg = new Form { Text = "Günlük Çalışma Hedefi", Size = new Size(340, 175), StartPosition = FormStartPosition.CenterParent, BackColor = CurTheme.Card, ForeColor = CurTheme.Text, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                // The value is clamped into the box's range first, because NumericUpDown throws
                // when Value lies outside Minimum..Maximum.
                var nud = new NumericUpDown { Minimum = 30, Maximum = 960, Increment = 30, Value = Math.Max(30, Math.Min(960, DailyGoalMin)), Location = new Point(24, 30), Width = 140, Font = new Font("Consolas", 13f, FontStyle.Bold) };
                var lbl = new Label { Text = "dakika (örn: 240 = 4 saat)", Location = new Point(174, 35), AutoSize = true };
                var btnSet = MakeBtn("Kaydet", 100, 34); btnSet.Location = new Point(210, 86);
                // Saving stores the goal, persists it and redraws the summary before closing the
                // dialog.
                btnSet.Click += (s, e) => { DailyGoalMin = (int)nud.Value; SaveStore(); RefreshGoalSummary(); dlg.Close(); };
                dlg.Controls.AddRange(new Control[] { nud, lbl, btnSet }); dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Sums the seconds of today's recorded sessions, matched by the local "yyyy-MM-dd" day
        /// key, and shows them against the goal as text and as a 0–100 bar.
        /// </summary>
        private void RefreshGoalSummary()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            long sumSec = LocalSessions.Where(x => Str(x, "dayKey") == today).Sum(x => Long(x, "durationSec"));
            // Max(1, ...) avoids division by zero, and Min(100) keeps the value within the bar's
            // Maximum. Example: 8,100 s against a 270-minute goal (16,200 s) gives 50%.
            int pct = (int)Math.Min(100, (sumSec * 100) / Math.Max(1, (long)DailyGoalMin * 60));
            // Whole hours print as "4 sa"; otherwise the text shows hours and minutes, so 270
            // becomes "4s 30dk".
            string gStr = (DailyGoalMin % 60 == 0) ? (DailyGoalMin / 60) + " sa" : (DailyGoalMin / 60) + "s " + (DailyGoalMin % 60) + "dk";
            LblGoalSummary.Text = $"Bugünkü Hedef: {FormatShort(sumSec)} / {gStr} (%{pct})";
            PbGoal.Value = pct;
        }

        /// <summary>
        /// Rebuilds the subject list for the chosen exam with each subject's completed share, keeps
        /// the previous selection index where possible, and refreshes the TYT and AYT totals.
        /// </summary>
        private void RefreshTopicsUi()
        {
            string ex = CmbTopicExam.SelectedItem != null ? CmbTopicExam.SelectedItem.ToString() : "TYT"; int idx = LstTopicSubjects.SelectedIndex; LstTopicSubjects.Items.Clear();
            // Percentages use integer division, so 4 of 11 topics shows 36%.
            foreach (var kv in Curriculum[ex]) { int c=0; for (int i=0;i<kv.Value.Length;i++) if (CompletedTopics.Contains($"{ex}:{kv.Key}:{i}")) c++; int p = kv.Value.Length>0?(c*100/kv.Value.Length):0; LstTopicSubjects.Items.Add($"{kv.Key} (%{p} · {c}/{kv.Value.Length})"); }
            // Setting SelectedIndex reloads the checklist through LoadSelectedSubjectTopics. An
            // earlier index of -1 becomes 0, and an index that is too large becomes the last item.
            if (LstTopicSubjects.Items.Count > 0) LstTopicSubjects.SelectedIndex = Math.Max(0, Math.Min(idx, LstTopicSubjects.Items.Count-1));
            int tytPct = CalcExamPct("TYT"), aytPct = CalcExamPct("AYT"); LblTopicSummary.Text = $"TYT: %{tytPct}   |   AYT: %{aytPct}";
        }

        /// <summary>
        /// Percent of all of one exam's topics that are completed, as a whole number; 0 when the
        /// exam has no topics.
        /// </summary>
        private int CalcExamPct(string ex) { int tot=0, done=0; foreach (var k in Curriculum[ex]) { tot += k.Value.Length; for(int i=0;i<k.Value.Length;i++) if(CompletedTopics.Contains($"{ex}:{k.Key}:{i}")) done++; } return tot > 0 ? (done*100/tot) : 0; }

        /// <summary>
        /// Fills the checklist with the selected subject's topics, checking those whose key is in
        /// CompletedTopics.
        /// </summary>
        private void LoadSelectedSubjectTopics()
        {
            if (LstTopicSubjects.SelectedIndex < 0) return; string ex = CmbTopicExam.SelectedItem.ToString(); string sub = Curriculum[ex].Keys.ElementAt(LstTopicSubjects.SelectedIndex);
            // UpdatingTopicsUi stays set for the whole refill, so adding items with a checked
            // state is not saved back.
            UpdatingTopicsUi = true; ChkTopics.Items.Clear(); string[] topics = Curriculum[ex][sub];
            for (int i=0;i<topics.Length;i++) ChkTopics.Items.Add(topics[i], CompletedTopics.Contains($"{ex}:{sub}:{i}")); UpdatingTopicsUi = false;
        }

        /// <summary>
        /// Writes the check state of every topic of the current subject into CompletedTopics:
        /// checked keys are added and unchecked ones removed. It therefore relies on the checklist
        /// showing that subject.
        /// </summary>
        private void SaveTopicCheckState()
        {
            if (LstTopicSubjects.SelectedIndex < 0) return; string ex = CmbTopicExam.SelectedItem.ToString(); string sub = Curriculum[ex].Keys.ElementAt(LstTopicSubjects.SelectedIndex);
            for (int i=0;i<ChkTopics.Items.Count;i++) { string k = $"{ex}:{sub}:{i}"; if (ChkTopics.GetItemChecked(i)) CompletedTopics.Add(k); else CompletedTopics.Remove(k); }
            // After saving and redrawing, the whole completed set is sent as a map of key to true.
            // The map is built on the UI thread before the worker thread uploads it.
            SaveStore(); RefreshTopicsUi(); if (!string.IsNullOrEmpty(AuthToken)) { var d = new Dictionary<string, bool>(); foreach(var x in CompletedTopics) { d[x]=true; } ThreadPool.QueueUserWorkItem(_ => { try { ApiRequest("PUT", "/api/topics", new Dictionary<string, object> { { "completed", d } }); } catch {} }); }
        }

        /// <summary>
        /// Redraws the planner grid sorted by day and then by start time. "HH:mm" text is
        /// zero-padded 24-hour time, so string order equals time order.
        /// </summary>
        private void RefreshPlannerGrid()
        {
            // Each row's Tag holds the planner id that delete and double-click use; the done flag
            // shows as completed or pending text.
            DgvPlan.Rows.Clear(); foreach (var p in LocalPlanner.OrderBy(x=>Int(x,"day")).ThenBy(x=>Str(x,"start"))) { int d = Math.Max(0, Math.Min(6, Int(p,"day"))); int r = DgvPlan.Rows.Add(DayNames[d], Str(p,"start")+" - "+Str(p,"end"), Str(p,"subject"), Str(p,"note"), Bool(p,"done")?"Tamamlandı":"Bekliyor"); DgvPlan.Rows[r].Tag = Str(p,"id"); }
        }

        /// <summary>
        /// After the user picks a file, writes the planner as semicolon-separated text in the same
        /// order as the grid.
        /// </summary>
        private void ExportPlannerCsv()
        {
            using (var sfd = new SaveFileDialog { Filter = "Excel CSV|*.csv", FileName = "OdakYKS-Ders-Programi.csv" })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return; var sb = new StringBuilder("Gün;Başlangıç;Bitiş;Ders;Not;Durum\r\n");
                // Semicolons in notes become commas so that a note cannot add columns. The other
                // fields come from fixed lists or "HH:mm" text.
                foreach (var p in LocalPlanner.OrderBy(x=>Int(x,"day")).ThenBy(x=>Str(x,"start"))) { int d = Math.Max(0, Math.Min(6, Int(p,"day"))); sb.AppendFormat("{0};{1};{2};{3};{4};{5}\r\n", DayNames[d], Str(p,"start"), Str(p,"end"), Str(p,"subject"), Str(p,"note").Replace(";", ","), Bool(p,"done")?"Tamamlandı":"Bekliyor"); }
                // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs
                // read the Turkish characters as UTF-8.
                File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); MessageBox.Show("Ders programı Excel (.csv) olarak kaydedildi.", "OdakYKS");
            }
        }

        /// <summary>
        /// Replaces the exam input rows with one row per section of the chosen exam type and track.
        /// Each row has correct and wrong boxes limited to the section's question count.
        /// </summary>
        private void RebuildExamInputs()
        {
            // The old rows are disposed as well as removed, because Controls.Clear alone does not
            // dispose them; the row list is cleared to match.
            foreach (var c in PnlExamInputs.Controls.Cast<Control>().ToList()) c.Dispose(); PnlExamInputs.Controls.Clear(); ExamRowCtrls.Clear();
            string ex = CmbExamType.SelectedItem.ToString(); string tr = CmbExamTrack.SelectedItem != null ? CmbExamTrack.SelectedItem.ToString() : "SAY";
            var subs = new List<Tuple<string, int>>();
            // Sections and question counts per type. AYT depends on the track, YDT has one
            // 80-question section, and any other type has one 40-question section.
            if (ex == "TYT") { subs.Add(Tuple.Create("Türkçe", 40)); subs.Add(Tuple.Create("Sosyal", 20)); subs.Add(Tuple.Create("Matematik", 40)); subs.Add(Tuple.Create("Fen", 20)); }
            else if (ex == "AYT" && tr == "SAY") { subs.Add(Tuple.Create("AYT Mat", 40)); subs.Add(Tuple.Create("Fizik", 14)); subs.Add(Tuple.Create("Kimya", 13)); subs.Add(Tuple.Create("Biyoloji", 13)); }
            else if (ex == "AYT" && tr == "EA") { subs.Add(Tuple.Create("AYT Mat", 40)); subs.Add(Tuple.Create("Edebiyat", 24)); subs.Add(Tuple.Create("Tarih-1", 10)); subs.Add(Tuple.Create("Coğrafya-1", 6)); }
            else if (ex == "AYT" && tr == "SOZ") { subs.Add(Tuple.Create("Edebiyat", 24)); subs.Add(Tuple.Create("Tarih-1", 10)); subs.Add(Tuple.Create("Coğrafya-1", 6)); subs.Add(Tuple.Create("Tarih-2", 11)); subs.Add(Tuple.Create("Coğrafya-2", 11)); subs.Add(Tuple.Create("Felsefe", 12)); subs.Add(Tuple.Create("Din", 6)); }
            else if (ex == "YDT") subs.Add(Tuple.Create("YDT Dil", 80)); else subs.Add(Tuple.Create("Branş Dersi", 40));

            foreach (var s in subs) {
                var row = new FlowLayoutPanel { Width = 430, Height = 34, FlowDirection = FlowDirection.LeftToRight }; var lbl = new Label { Text = $"{s.Item1} ({s.Item2})", Width = 140, Padding = new Padding(0, 6, 0, 0), ForeColor = CurTheme.Text };
                var nC = new NumericUpDown { Minimum = 0, Maximum = s.Item2, Width = 68 }; var nW = new NumericUpDown { Minimum = 0, Maximum = s.Item2, Width = 68 };
                var lN = new Label { Text = "0.00 Net", Width = 86, Padding = new Padding(6, 6, 0, 0), ForeColor = CurTheme.Accent, Font = new Font("Consolas", 9f, FontStyle.Bold) };
                // Each wrong answer costs a quarter point: 30 correct and 10 wrong give 30 - 2.5 =
                // 27.50 net.
                int mq = s.Item2; Action up = () => { lN.Text=((double)nC.Value-(double)nW.Value/4).ToString("0.00")+" Net"; UpdateExamTotalNet(); };
                // When correct plus wrong would exceed the question count, the box just changed is
                // lowered to fit. Example: with 40 questions and 10 wrong, entering 35 correct
                // sets it to 30. That assignment raises ValueChanged again, and since the sum now
                // fits, it only updates the labels.
                nC.ValueChanged += (s2, e) => { if (nC.Value + nW.Value > mq) nC.Value = Math.Max(0, mq - nW.Value); up(); }; nW.ValueChanged += (s2, e) => { if (nC.Value + nW.Value > mq) nW.Value = Math.Max(0, mq - nC.Value); up(); };
                // The tuple keeps the boxes, so the totals and the save step read them later
                // without walking the control tree.
                row.Controls.AddRange(new Control[] { lbl, nC, nW, lN }); PnlExamInputs.Controls.Add(row); ExamRowCtrls.Add(Tuple.Create(s.Item1, s.Item2, nC, nW));
            }
            UpdateExamTotalNet();
        }

        /// <summary>
        /// Total net over all rows by the same quarter-point rule, shown with two decimals.
        /// </summary>
        private void UpdateExamTotalNet() { double t = ExamRowCtrls.Sum(r => (double)r.Item3.Value - ((double)r.Item4.Value / 4)); LblExamLiveNet.Text = t.ToString("0.00") + " Net"; }

        /// <summary>
        /// Builds an exam record from the current rows and stores it first in LocalExams. It then
        /// persists the store, redraws the list, clears the inputs and uploads the record when
        /// signed in.
        /// </summary>
        private void SaveCurrentExam()
        {
            // Only AYT keeps a track; every other type is saved with the track "GENEL".
            string ex = CmbExamType.SelectedItem.ToString(); string tr = ex == "AYT" ? CmbExamTrack.SelectedItem.ToString() : "GENEL";
            var details = new List<Dictionary<string, object>>(); int tc = 0, tw = 0;
            // Each section stores its own counts and a net rounded to two decimals. Dividing by
            // 4.0 gives floating-point division, since w/4 on ints would drop the fraction.
            foreach (var r in ExamRowCtrls) { int c = (int)r.Item3.Value, w = (int)r.Item4.Value; tc += c; tw += w; details.Add(new Dictionary<string, object> { {"name",r.Item1},{"correct",c},{"wrong",w},{"net",Math.Round(c-w/4.0,2)} }); }
            // An empty title becomes the type plus a default suffix. durationMin is 165 for TYT
            // and 180 for every other type.
            var exam = new Dictionary<string, object> { {"id","ex_"+DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}, {"type",ex}, {"track",tr}, {"title",string.IsNullOrWhiteSpace(TxtExamTitle.Text)?ex+" Denemesi":TxtExamTitle.Text.Trim()}, {"correct",tc}, {"wrong",tw}, {"net",Math.Round(tc-tw/4.0,2)}, {"durationMin",ex=="TYT"?165:180}, {"date",DateTime.Now.ToString("yyyy-MM-dd")}, {"details",details} };
            // Rebuilding the inputs after saving resets every box to zero for the next entry.
            LocalExams.Insert(0, exam); SaveStore(); RefreshExamListUi(); TxtExamTitle.Text = ""; RebuildExamInputs();
            // The upload serializes the same dictionary object that LocalExams holds; failures are
            // ignored.
            if (!string.IsNullOrEmpty(AuthToken)) ThreadPool.QueueUserWorkItem(_ => { try { ApiRequest("POST", "/api/exams", exam); } catch { } });
            MessageBox.Show("Deneme kaydedildi.", "OdakYKS");
        }

        /// <summary>
        /// List positions equal LocalExams indexes, and ShowSelectedExamDetails relies on that.
        /// </summary>
        private void RefreshExamListUi() { LstExams.Items.Clear(); foreach (var d in LocalExams) LstExams.Items.Add($"{Str(d,"type")} · {Str(d,"title")} ({Str(d,"date")}) — {Dbl(d,"net"):0.00} Net"); }

        /// <summary>
        /// Shows the selected exam's totals and per-section lines; an out-of-range selection only
        /// clears the details.
        /// </summary>
        private void ShowSelectedExamDetails()
        {
            LstExamDetails.Items.Clear(); if (LstExams.SelectedIndex < 0 || LstExams.SelectedIndex >= LocalExams.Count) return;
            var ex = LocalExams[LstExams.SelectedIndex];
            LstExamDetails.Items.Add($"{Str(ex,"type")} · {Str(ex,"title")} ({Int(ex,"correct")}D / {Int(ex,"wrong")}Y · {Dbl(ex,"net"):0.00} Net)");
            LstExamDetails.Items.Add("--------------------------------------------");
            // The details are read through IEnumerable, so both the List built by SaveCurrentExam
            // and the collection the serializer produces after a reload work; entries that are not
            // dictionaries are skipped.
            var subsObj = ex.ContainsKey("details") ? ex["details"] as System.Collections.IEnumerable : null;
            if (subsObj != null) { foreach(var s in subsObj){ var d=s as Dictionary<string,object>; if(d!=null) LstExamDetails.Items.Add($"{Str(d,"name"),-15} {Int(d,"correct"),3}D  {Int(d,"wrong"),3}Y   {Dbl(d,"net"),6:0.00} Net"); } }
        }

        /// <summary>
        /// Draws a 1080×1350 summary image in the current theme's colors and saves it as PNG. It
        /// shows the days left to the exam, today's total study time, the longest session, the
        /// session count and the curriculum percentages.
        /// </summary>
        private void ExportShareCardPng()
        {
            using (var sfd = new SaveFileDialog { Filter = "PNG Görsel|*.png", FileName = "OdakYKS-Ozet.png" })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return;
                string today = DateTime.Now.ToString("yyyy-MM-dd"); var todayList = LocalSessions.Where(x => Str(x, "dayKey") == today).ToList();
                // Max is called only on a non-empty list, because Max throws on an empty sequence.
                // The days left use the same fixed exam date as UpdateYksCountdown and stop at
                // zero.
                long totalSec = todayList.Sum(x => Long(x, "durationSec")); long longestSec = todayList.Count > 0 ? todayList.Max(x => Long(x, "durationSec")) : 0; int daysLeft = Math.Max(0, (int)(new DateTime(2027, 6, 19) - DateTime.Today).TotalDays);
                using (Bitmap bmp = new Bitmap(1080, 1350)) using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.Clear(CurTheme.Bg);
                    using (var bCard = new SolidBrush(CurTheme.Card)) using (var bText = new SolidBrush(CurTheme.Text)) using (var bAcc = new SolidBrush(CurTheme.Accent)) using (var bMute = new SolidBrush(CurTheme.Muted))
                    {
                        g.DrawString("OdakYKS", new Font("Segoe UI", 42f, FontStyle.Bold), bText, 72, 70); g.DrawString($"YKS 2027 · {daysLeft} GÜN KALDI", new Font("Segoe UI", 22f, FontStyle.Bold), bAcc, 72, 145);
                        g.FillRectangle(bCard, 72, 230, 936, 300); g.DrawString("BUGÜNKÜ TOPLAM ÇALIŞMA", new Font("Segoe UI", 20f, FontStyle.Bold), bMute, 110, 270); g.DrawString(FormatShort(totalSec), new Font("Consolas", 74f, FontStyle.Bold), bAcc, 110, 330);
                        g.FillRectangle(bCard, 72, 570, 448, 200); g.DrawString("EN UZUN OTURUM", new Font("Segoe UI", 18f, FontStyle.Bold), bMute, 105, 605); g.DrawString(FormatShort(longestSec), new Font("Consolas", 42f, FontStyle.Bold), bText, 105, 660);
                        g.FillRectangle(bCard, 560, 570, 448, 200); g.DrawString("OTURUM SAYISI", new Font("Segoe UI", 18f, FontStyle.Bold), bMute, 595, 605); g.DrawString(todayList.Count.ToString(), new Font("Consolas", 42f, FontStyle.Bold), bText, 595, 660);
                        g.FillRectangle(bCard, 72, 810, 936, 200); g.DrawString($"TYT MÜFREDAT: %{CalcExamPct("TYT")}    |    AYT MÜFREDAT: %{CalcExamPct("AYT")}", new Font("Segoe UI", 26f, FontStyle.Bold), bText, 110, 885);
                        g.DrawString("yks.focusapp.example", new Font("Segoe UI", 20f, FontStyle.Bold), bMute, 72, 1240);
                    }
                    // Saved inside the using block, before the bitmap and graphics are disposed.
                    bmp.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Png);
                }
                MessageBox.Show("Paylaşım kartı PNG olarak kaydedildi.", "OdakYKS");
            }
        }

        /// <summary>
        /// Validates the inputs, then logs in or registers on a worker thread. It stores the
        /// returned token and user, uploads local data and reports the result on the UI thread.
        /// </summary>
        private void DoAuthSubmit()
        {
            string u = TxtUser.Text.Trim(), p = TxtPass.Text;
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p)) { MessageBox.Show("Kullanıcı adı ve şifre gir."); return; }
            if (ChkRegister.Checked)
            {
                // The password rules apply only to registration: at least 8 characters, with at
                // least one letter and one digit. Login sends the password unchecked.
                if (p.Length < 8 || !p.Any(char.IsLetter) || !p.Any(char.IsDigit)) { MessageBox.Show("Şifre en az 8 karakter, 1 harf ve 1 rakam içermeli."); return; }
                if (p != TxtPass2.Text) { MessageBox.Show("Şifreler eşleşmiyor."); return; }
            }
            // Disabled until the worker finishes, on both success and failure, so the request is
            // not sent twice.
            BtnAuthSubmit.Enabled = false;
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    var req = new Dictionary<string, object> { { "username", u }, { "password", p } };
                    // Registration also sends a display name equal to the username, the e-mail,
                    // the chosen track and the current daily goal.
                    if (ChkRegister.Checked) { req["displayName"] = u; req["email"] = TxtEmail.Text.Trim(); req["track"] = CmbTrack.SelectedItem != null ? CmbTrack.SelectedItem.ToString() : "SAY"; req["dailyGoalMin"] = DailyGoalMin; }
                    var res = ApiRequest("POST", ChkRegister.Checked ? "/api/auth/register" : "/api/auth/login", req);
                    // Str returns "" for a missing token or name. A response without "user" makes
                    // the indexer throw, and the catch below reports that.
                    AuthToken = Str(res, "token"); var usr = res["user"] as Dictionary<string, object>; AuthUser = Str(usr, "displayName"); AuthTrack = Str(usr, "track");
                    // The uploads run before the UI update, so the success message appears only
                    // after the sync has finished; SaveStore then persists the token.
                    SyncAllGuestDataToServer(); this.BeginInvoke(new Action(() => { SaveStore(); UpdateAuthUi(); BtnAuthSubmit.Enabled = true; MessageBox.Show("Giriş yapıldı ve tüm yerel verilerin sunucuyla eşitlendi!", "OdakYKS"); }));
                } catch (Exception ex) { this.BeginInvoke(new Action(() => { BtnAuthSubmit.Enabled = true; MessageBox.Show("Hata: " + ex.Message, "OdakYKS"); })); }
            });
        }

        /// <summary>
        /// Runs on the worker thread after sign-in and sends local data: up to the 100 newest
        /// sessions, the 50 newest exams, the completed topics and the whole planner. Each upload
        /// fails on its own without stopping the rest.
        /// </summary>
        private void SyncAllGuestDataToServer()
        {
            if (string.IsNullOrEmpty(AuthToken)) return;
            // The lists are copied on the UI thread, the only one that changes them, so no upload
            // below enumerates a list while it changes.
            List<Dictionary<string, object>> sessions = null, exams = null, planner = null; List<string> topics = null;
            // Invoke blocks this worker until the copies exist. Planner rows are copied item by
            // item, while for sessions and exams only the list is copied and the dictionaries are
            // shared.
            this.Invoke(new Action(() => { sessions = LocalSessions.Take(100).ToList(); exams = LocalExams.Take(50).ToList(); planner = LocalPlanner.Select(x => new Dictionary<string, object>(x)).ToList(); topics = CompletedTopics.ToList(); }));
            // Each session carries a clientId equal to its local id, as in
            // RecordSessionLocalAndServer.
            foreach (var s in sessions) { try { ApiRequest("POST", "/api/sessions", new Dictionary<string, object>(s){ {"clientId",Str(s,"id")} }); } catch {} }
            foreach (var e in exams) { try { ApiRequest("POST", "/api/exams", e); } catch {} }
            // Topics go in one request as a map of key to true; an empty topic set or an empty
            // planner sends nothing.
            if (topics.Count>0) { var d = new Dictionary<string,bool>(); foreach(var x in topics){d[x]=true;} try { ApiRequest("PUT", "/api/topics", new Dictionary<string,object>{{"completed",d}}); } catch {} }
            if (planner.Count>0) { try { ApiRequest("PUT", "/api/planner", new Dictionary<string,object>{{"items",planner}}); } catch {} }
        }

        /// <summary>
        /// Sends the whole planner as one PUT, with every row copied on the UI thread before the
        /// worker runs. It does nothing in guest mode, and failures are ignored.
        /// </summary>
        private void SyncPlannerToServerAsync() { if(string.IsNullOrEmpty(AuthToken)) return; var items = LocalPlanner.Select(x => new Dictionary<string,object>(x)).ToList(); ThreadPool.QueueUserWorkItem(_ => { try { ApiRequest("PUT", "/api/planner", new Dictionary<string,object>{{"items",items}}); } catch {} }); }

        /// <summary>
        /// Fetches the active announcements on a worker thread and shows the first one whose id
        /// differs from DismissedAnnId. Any error, including a missing key, leaves the banner as it
        /// was.
        /// </summary>
        private void FetchAnnouncementsAsync()
        {
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    var d = ApiRequest("GET", "/api/announcements/active", null); var l = d["announcements"] as System.Collections.IEnumerable; if (l==null) return;
                    // Only the first new announcement is shown, then the loop ends. Its id becomes
                    // DismissedAnnId at once, and once that is persisted, the same announcement is
                    // skipped on later fetches.
                    foreach (var a in l) { var ann = a as Dictionary<string,object>; if (ann==null) continue; string id = Str(ann,"id"); if (id!=DismissedAnnId) { this.BeginInvoke(new Action(() => { DismissedAnnId = id; LblAnnText.Text = $"{Str(ann,"title")} — {Str(ann,"message")}"; AnnBanner.Visible=true; })); break; } }
                } catch {}
            });
        }

        /// <summary>
        /// Reads the filters on the UI thread, fetches the ranking on a worker thread and fills the
        /// list back on the UI thread; on any error the previous list stays.
        /// </summary>
        private void FetchLeaderboardAsync()
        {
            string p = CmbLbPeriod.SelectedItem != null ? CmbLbPeriod.SelectedItem.ToString() : "daily", t = CmbLbTrack.SelectedItem != null ? CmbLbTrack.SelectedItem.ToString() : "ALL";
            ThreadPool.QueueUserWorkItem(_ => {
                // Each line shows the rank, name, track and total time, so 5400 s reads as "1 sa
                // 30 dk". An empty result gets a notice line.
                try { var d = ApiRequest("GET", "/api/leaderboard?period="+p+"&track="+t, null); var l = d["leaderboard"] as System.Collections.IEnumerable; this.BeginInvoke(new Action(() => { LstLeaderboard.Items.Clear(); if(l!=null) foreach(var r in l) { var row=r as Dictionary<string,object>; if(row==null) continue; LstLeaderboard.Items.Add($"#{Int(row,"rank"),-3} {Str(row,"displayName"),-22} ({Str(row,"track")})   {FormatShort(Long(row,"totalSec"))}"); } if(LstLeaderboard.Items.Count==0)LstLeaderboard.Items.Add("Henüz kayıt yok."); })); } catch {}
            });
        }

        /// <summary>
        /// Shows guest mode or the signed-in name and track, and shows the sign-out button only
        /// while a token is held.
        /// </summary>
        private void UpdateAuthUi() { LblAuthStatus.Text = string.IsNullOrEmpty(AuthToken) ? "Misafir Modu — Tüm özellikler açık, giriş yapınca veriler eşitlenir." : "Bağlı Hesap: " + AuthUser + " (" + AuthTrack + ")"; BtnLogout.Visible = !string.IsNullOrEmpty(AuthToken); }

        /// <summary>
        /// Lists every theme as a clickable swatch; a click applies the theme, saves it and closes
        /// the dialog.
        /// </summary>
        private void ShowThemeDialog()
        {
            using (var dlg = new Form { Text = "Tema Seç (10 Tema)", Size = new Size(340, 460), StartPosition = FormStartPosition.CenterParent, BackColor = CurTheme.Card, ForeColor = CurTheme.Text, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
                foreach (var th in Themes) { var p = new Panel { Width = 285, Height = 38, Margin = new Padding(2, 3, 2, 3), Cursor = Cursors.Hand, BackColor = th.Bg };
                    // Each swatch draws a square split diagonally into the theme's background and
                    // accent colors, then writes the theme name in the theme's text color.
                    p.Paint += (s, pe) => { using (var bg=new SolidBrush(th.Bg)) using (var acc=new SolidBrush(th.Accent)) { pe.Graphics.FillPolygon(bg, new[] {new Point(6,5),new Point(34,5),new Point(6,33)}); pe.Graphics.FillPolygon(acc, new[] {new Point(34,5),new Point(34,33),new Point(6,33)}); } using (var bt=new SolidBrush(th.Text)) pe.Graphics.DrawString(th.Name, new Font("Segoe UI", 10f, FontStyle.Bold), bt, 46, 9); };
                    p.Click += (s, e) => { CurTheme = th; ApplyTheme(th); SaveStore(); dlg.Close(); };
                    flow.Controls.Add(p);
                }
                dlg.Controls.Add(flow); dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Shows only the view that matches key, highlights its navigation button in the current
        /// accent color and dims the others; an unknown key hides all views.
        /// </summary>
        private void SwitchView(string key) { ViewTimer.Visible = (key == "timer"); ViewHistory.Visible = (key == "history"); ViewTopics.Visible = (key == "topics"); ViewPlanner.Visible = (key == "planner"); ViewExams.Visible = (key == "exams"); ViewLeaderboard.Visible = (key == "leaderboard"); ViewAccount.Visible = (key == "account");
            foreach (var kv in NavBtns) { kv.Value.BackColor = kv.Key == key ? CurTheme.Accent : CurTheme.Card; kv.Value.ForeColor = kv.Key == key ? CurTheme.OnAccent : CurTheme.Muted; }
            // The leaderboard reloads on every visit.
            if (key == "leaderboard") FetchLeaderboardAsync(); }

        /// <summary>
        /// Colors only the controls listed here. Navigation buttons are colored by SwitchView, and
        /// exam input rows take their colors when RebuildExamInputs creates them.
        /// </summary>
        private void ApplyTheme(ThemeDef t)
        {
            BackColor = t.Bg; ForeColor = t.Text; TopBar.BackColor = t.Card; BottomNav.BackColor = t.Card; AnnBanner.BackColor = t.Card; ContentPanel.BackColor = t.Bg;
            ViewTimer.BackColor = t.Bg; ViewHistory.BackColor = t.Bg; ViewTopics.BackColor = t.Bg; LstHistory.BackColor = t.Card; LstHistory.ForeColor = t.Text;
            ViewPlanner.BackColor = t.Bg; ViewExams.BackColor = t.Bg; ViewLeaderboard.BackColor = t.Bg; ViewAccount.BackColor = t.Bg;
            LblBrand.ForeColor = t.Text; LblYks.ForeColor = t.Accent; LblAnnText.ForeColor = t.Accent; LblPhase.ForeColor = t.Accent; LblClock.ForeColor = t.Text; LblGoalSummary.ForeColor = t.Text; LblTopicSummary.ForeColor = t.Accent; LblExamLiveNet.ForeColor = t.Accent;
            BtnStartPause.BackColor = t.Accent; BtnStartPause.ForeColor = t.OnAccent; BtnShareCard.BackColor = t.Bg; BtnShareCard.ForeColor = t.Accent; BtnTheme.BackColor = t.Bg; BtnTheme.ForeColor = t.Text; BtnEditGoal.BackColor = t.Card; BtnEditGoal.ForeColor = t.Accent2;
            LstTopicSubjects.BackColor = t.Card; LstTopicSubjects.ForeColor = t.Text; ChkTopics.BackColor = t.Card; ChkTopics.ForeColor = t.Text; LstExams.BackColor = t.Card; LstExams.ForeColor = t.Text; LstExamDetails.BackColor = t.Card; LstExamDetails.ForeColor = t.Text; LstLeaderboard.BackColor = t.Card; LstLeaderboard.ForeColor = t.Text;
            DgvPlan.BackgroundColor = t.Card; DgvPlan.DefaultCellStyle.BackColor = t.Card; DgvPlan.DefaultCellStyle.ForeColor = t.Text; DgvPlan.ColumnHeadersDefaultCellStyle.BackColor = t.Bg; DgvPlan.ColumnHeadersDefaultCellStyle.ForeColor = t.Accent;
        }

        /// <summary>
        /// Whole days from today to a fixed exam date, never below zero; computed once at start-up.
        /// </summary>
        private void UpdateYksCountdown() { int d = Math.Max(0, (int)(new DateTime(2027, 6, 19) - DateTime.Today).TotalDays); LblYks.Text = "YKS 2027: " + d + " gün"; }
        /// <summary>
        /// The tray icon is visible from the start. Double-clicking it shows the window again after
        /// a close has hidden it to the tray.
        /// </summary>
        private void BuildTray() { TrayIcon = new NotifyIcon { Text = "OdakYKS", Icon = this.Icon != null ? this.Icon : SystemIcons.Application, Visible = true }; TrayIcon.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); }; }
        /// <summary>
        /// Flat bold button of the given size with a one-pixel border; its colors come from
        /// ApplyTheme or SwitchView.
        /// </summary>
        private Button MakeBtn(string text, int w, int h)
        {
            var b = new Button { Text = text, Size = new Size(w, h), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 1; return b;
        }

        /// <summary>
        /// Sends one synchronous JSON request and returns the parsed object. Every caller in this
        /// class runs it on a thread pool thread. A non-success status or a network failure throws
        /// WebException, and a response body of JSON null yields an empty dictionary.
        /// </summary>
        private Dictionary<string, object> ApiRequest(string method, string path, object body)
        {
            // The 10-second timeout applies to getting the request stream and the response.
            var req = (HttpWebRequest)WebRequest.Create(ApiBase + path); req.Method = method; req.Timeout = 10000; req.ContentType = "application/json; charset=utf-8";
            // The token is read when the request is built, so a sign-in that finished just before
            // is already used.
            if (!string.IsNullOrEmpty(AuthToken)) req.Headers["Authorization"] = "Bearer " + AuthToken;
            // ContentLength is set before the request stream is opened, and the body is written in
            // one call.
            if (body != null) { var bytes = Encoding.UTF8.GetBytes(Json.Serialize(body)); req.ContentLength = bytes.Length; using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length); }
            using (var resp = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return Json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd()) ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Restores the theme, account, goal, last announcement id and all lists from the store;
        /// with no file, everything keeps its defaults.
        /// </summary>
        private void LoadStore()
        {
            try {
                if (!File.Exists(StorePath)) return;
                var dict = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(StorePath, Encoding.UTF8)); if (dict == null) return;
                // An unknown or missing theme id falls back to the first theme.
                string tid = Str(dict, "themeId"); CurTheme = Themes.FirstOrDefault(x => x.Id == tid) ?? Themes[0];
                // A missing goal defaults to 240 minutes, and values under 30 are raised to 30.
                AuthToken = Str(dict, "token"); AuthUser = Str(dict, "user"); AuthTrack = Str(dict, "track"); DailyGoalMin = Math.Max(30, Int(dict, "dailyGoalMin", 240)); DismissedAnnId = Str(dict, "dismissedAnnId");
                LocalSessions = ReadList(dict, "sessions"); LocalExams = ReadList(dict, "exams"); LocalPlanner = ReadList(dict, "planner");
                // Topics are added to the existing set, each entry converted to its string form.
                var t = dict.ContainsKey("topics") ? dict["topics"] as System.Collections.IEnumerable : null; if (t != null) foreach (var x in t) CompletedTopics.Add(Convert.ToString(x));
                // A store that cannot be read is kept as .bak, so the next save does not destroy it.
            } catch { try { File.Copy(StorePath, StorePath + ".bak", true); } catch {} }
        }

        /// <summary>
        /// Rewrites the whole store after every change. Any failure, such as a locked file, is
        /// ignored so the UI keeps working.
        /// </summary>
        private void SaveStore()
        {
            try {
                // Creates the folder on the first save and does nothing when it already exists.
                Directory.CreateDirectory(DataDir);
                // Sessions and exams keep their newest entries, since they are stored newest
                // first. Planner rows are appended, so Take(120) keeps the earliest 120.
                var dict = new Dictionary<string, object> { { "themeId", CurTheme.Id }, { "token", AuthToken }, { "user", AuthUser }, { "track", AuthTrack }, { "dailyGoalMin", DailyGoalMin }, { "dismissedAnnId", DismissedAnnId },
                    { "sessions", LocalSessions.Take(300).ToList() }, { "exams", LocalExams.Take(150).ToList() }, { "planner", LocalPlanner.Take(120).ToList() }, { "topics", CompletedTopics.ToList() } };
                File.WriteAllText(StorePath, Json.Serialize(dict), Encoding.UTF8);
            } catch {}
        }

        /// <summary>
        /// Reads one stored array as a list of dictionaries. A missing key gives an empty list, and
        /// entries that are not dictionaries are skipped.
        /// </summary>
        private static List<Dictionary<string, object>> ReadList(Dictionary<string, object> d, string k) { var l = new List<Dictionary<string, object>>(); if (!d.ContainsKey(k)) return l; var arr = d[k] as System.Collections.IEnumerable; if (arr!=null) foreach(var o in arr) if(o is Dictionary<string,object> dd) l.Add(dd); return l; }
        /// <summary>
        /// A missing key, a null value or a null dictionary all read as "".
        /// </summary>
        private static string Str(Dictionary<string,object> d, string k) => (d!=null && d.ContainsKey(k) && d[k]!=null) ? Convert.ToString(d[k]) : "";
        /// <summary>
        /// Missing or null values give def, and so do values Convert cannot turn into an int, such
        /// as "abc" or a number above int.MaxValue.
        /// </summary>
        private static int Int(Dictionary<string,object> d, string k, int def=0) { try { return (d!=null && d.ContainsKey(k) && d[k]!=null) ? Convert.ToInt32(d[k]) : def; } catch { return def; } }
        /// <summary>
        /// Same pattern as Int for 64-bit values, with 0 as the fallback.
        /// </summary>
        private static long Long(Dictionary<string,object> d, string k) { try { return (d!=null && d.ContainsKey(k) && d[k]!=null) ? Convert.ToInt64(d[k]) : 0L; } catch { return 0L; } }
        /// <summary>
        /// Same pattern for doubles; a value that cannot be converted reads as 0.0.
        /// </summary>
        private static double Dbl(Dictionary<string,object> d, string k) { try { return (d!=null && d.ContainsKey(k) && d[k]!=null) ? Convert.ToDouble(d[k]) : 0.0; } catch { return 0.0; } }
        /// <summary>
        /// A value Convert.ToBoolean cannot handle, such as the string "yes", reads as false, and
        /// so does a missing one.
        /// </summary>
        private static bool Bool(Dictionary<string,object> d, string k) { try { return d!=null && d.ContainsKey(k) && d[k]!=null && Convert.ToBoolean(d[k]); } catch { return false; } }
        /// <summary>
        /// Drops seconds and shows hours only when they are non-zero: 3725 becomes "1 sa 2 dk", and
        /// 59 becomes "0 dk".
        /// </summary>
        private static string FormatShort(long sec) { long h = sec / 3600, m = (sec % 3600) / 60; return h > 0 ? (h + " sa " + m + " dk") : (m + " dk"); }
        /// <summary>
        /// Windows Forms needs the single-threaded apartment attribute on Main, and the file
        /// dialogs rely on it.
        /// </summary>
        [STAThread] public static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm()); }
    }
}
