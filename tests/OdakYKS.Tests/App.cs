using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OdakYKSDesktop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdakYKS.Tests
{
    /// <summary>
    /// The real MainForm, shown on a thread of its own, with its data folder in a fresh temporary directory. Modal
    /// dialogs are answered from a timer: by the next queued answer, else a message box is recorded and closed.
    /// </summary>
    public sealed class App : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        public readonly string DataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "odakyks-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly string Api;
        readonly bool Online;
        public MainForm Form;
        public readonly List<string> Messages = new List<string>();
        public readonly Queue<Action<Form>> Answers = new Queue<Action<Form>>();
        readonly System.Windows.Forms.Timer DialogTimer = new System.Windows.Forms.Timer { Interval = 100 };

        App(string api) { Online = api != null; Api = api ?? "http://127.0.0.1:" + FreePort(); DialogTimer.Tick += (s, e) => AnswerDialogs(); DialogTimer.Start(); Start(); }

        public static void Run(Action<App> body, string api = null)
        {
            Exception error = null;
            var t = new Thread(() => { try { using (var app = new App(api)) body(app); } catch (Exception e) { error = e; } });
            t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
            if (error != null) throw new Exception(error.Message, error);
        }

        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

        void Start()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome); Environment.SetEnvironmentVariable("ODAKYKS_API", Api);
            // As at a cold start, a service on this machine may answer before the window is shown.
            Form = new MainForm(); Thread.Sleep(Online ? 1500 : 0); Form.Show(); Pump(300);
        }

        /// <summary>A real close of the window (timer idle), then the next start on the same data folder, after the given change to it.</summary>
        public void Restart(Action between = null) { Call("ResetTimer"); Form.Close(); Form.Dispose(); between?.Invoke(); Start(); }

        void AnswerDialogs()
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToList()) {
                if (Answers.Count > 0) Answers.Dequeue()(f);
                else { Messages.Add(string.Join(" ", f.GetType().GetFields(Any).Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f)))); f.Close(); }
            }
        }

        /// <summary>Answers a file dialog with the given path.</summary>
        public void SaveAs(string path) => Answers.Enqueue(f => { f.Controls.OfType<ComboBox>().Last(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; f.AcceptButton.PerformClick(); });

        public T Get<T>(string name) => (T)typeof(MainForm).GetField(name, Any).GetValue(Form);
        public void Set(string name, object value) => typeof(MainForm).GetField(name, Any).SetValue(Form, value);
        public object Call(string name) => typeof(MainForm).GetMethod(name, Any).Invoke(Form, null);
        public void Click(string name) => Get<Button>(name).PerformClick();
        public void Nav(string key) => Get<Dictionary<string, Button>>("NavBtns")[key].PerformClick();
        /// <summary>The button with this text under the named panel, for buttons that the form keeps in no field.</summary>
        public Button Button(string panel, string text) => All(Get<Control>(panel)).OfType<Button>().First(b => b.Text == text);
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        public static void Raise(object target, string method, object args) => target.GetType().GetMethod(method, Any).Invoke(target, new[] { args });

        public void AddPlan(int day, int hour, string note)
        {
            Get<ComboBox>("CmbPlanDay").SelectedIndex = day; Get<DateTimePicker>("DtpPlanStart").Value = DateTime.Today.AddHours(hour);
            Get<TextBox>("TxtPlanNote").Text = note; Button("ViewPlanner", "+ Ekle").PerformClick(); Pump(20);
        }

        public string StoreFile => Path.Combine(DataHome, "OdakYKS", "desktop_store_v2.json");
        public Dictionary<string, object> Store() => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(StoreFile));
        public List<Dictionary<string, object>> Sessions => Get<List<Dictionary<string, object>>>("LocalSessions");

        public static void Pump(int ms) { var sw = Stopwatch.StartNew(); do { Application.DoEvents(); Thread.Sleep(10); } while (sw.ElapsedMilliseconds < ms); }
        public static void Until(Func<bool> done, int ms = 15000) { var sw = Stopwatch.StartNew(); while (!done() && sw.ElapsedMilliseconds < ms) Pump(20); Assert.True(done(), "timed out"); }

        /// <summary>Runs the timer in the current mode with the banked time set to the given seconds, then ticks as the UI timer does.</summary>
        public void RunFor(int sec) { if (Get<string>("TimerStatus") != "running" && Get<string>("TimerStatus") != "break") Click("BtnStartPause"); Set("AccumulatedMs", sec * 1000L); Call("TickUi"); }

        public void Dispose()
        {
            DialogTimer.Stop(); Call("ResetTimer"); Form.Close(); Form.Dispose();
            try { Directory.Delete(DataHome, true); } catch { }
        }
    }
}
