using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NotificationServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroLix.Tests
{
    /// <summary>
    /// Reaches the program's parts the way a user does: forms through Application.OpenForms,
    /// private controls and events through reflection, and the message loop pumped on the test
    /// thread, which is the program's UI thread.
    /// </summary>
    public static class Ui
    {
        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Raise(object target, string method, EventArgs args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { args });
        }

        public static bool Pump(Func<bool> done, int milliseconds = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>Acts once on the first visible open form that matches, from whatever loop runs next, a modal one too.</summary>
        public static void OnForm(Func<Form, bool> match, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null) return;
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        public static Button Button(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                var found = control.Text == text && control is Button ? (Button)control : Button(control, text);
                if (found != null) return found;
            }
            return null;
        }

        public static List<NotificationItem> Cards(NotificationStackForm window)
        {
            return Field<FlowLayoutPanel>(window, "listPanel").Controls.Cast<Control>().Select(c => (NotificationItem)c.Tag).ToList();
        }
    }

    /// <summary>
    /// Starts TrayApplicationContext as Program.Main does, against the notification API stand-in
    /// from stubs/ (one per run, on a free loopback port, with a fresh copy of its data file for
    /// each test) and with ApplicationData in a new temp folder.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected static readonly string DataPath = Path.Combine(Path.GetTempPath(), "norvetor-" + Guid.NewGuid().ToString("N") + ".json");
        protected static readonly string BaseUrl = StartServer(DataPath);
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "norvetor-" + Guid.NewGuid().ToString("N"));
        protected TrayApplicationContext App;

        protected AppTest()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), DataPath, true);
        }

        protected string ConfigPath { get { return Path.Combine(ConfigDir, "PelveviaMetal", "Bildirim", "config.json"); } }
        protected NotifyIcon Tray { get { return Ui.Field<NotifyIcon>(App, "tray"); } }
        protected NotificationStackForm Window { get { return Ui.Field<NotificationStackForm>(App, "notificationForm"); } }

        private static string StartServer(string dataPath)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(() => Program.Main(new[] { port.ToString(), dataPath })) { IsBackground = true }.Start();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return "http://127.0.0.1:" + port + "/pelvevia-metal";
        }

        /// <summary>Starts the program; a settings dialog it opens at once is answered by <paramref name="settings"/>.</summary>
        protected void Start(Action<SettingsForm> settings = null)
        {
            if (settings != null) Ui.OnForm(f => f is SettingsForm, f => settings((SettingsForm)f));
            App = new TrayApplicationContext();
        }

        /// <summary>A first start, logged in from the settings dialog, until the first poll answers.</summary>
        protected void StartLoggedIn(string user = "ahmet")
        {
            Start(f => Fill(f, BaseUrl, user, "ahmet123"));
            Assert.True(Ui.Pump(() => Item("Durum:").StartsWith("Durum: Bağlı - ")), Item("Durum:"));
        }

        /// <summary>Types into the settings dialog, chooses "Silent" and presses "Kaydet".</summary>
        protected static void Fill(SettingsForm form, string url, string user, string password)
        {
            var boxes = form.Controls.OfType<TextBox>().ToList();
            boxes[0].Text = url;
            boxes[1].Text = user;
            boxes[2].Text = password;
            // On a machine without a sound card, Mono's sound player spins a core for each sound.
            form.Controls.OfType<ComboBox>().Single().SelectedItem = "Silent";
            Ui.Button(form, "Kaydet").PerformClick();
        }

        protected ToolStripItem MenuItem(string prefix)
        {
            return Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(prefix));
        }

        protected string Item(string prefix) { return MenuItem(prefix).Text; }

        protected void Click(string prefix) { MenuItem(prefix).PerformClick(); }

        protected Config SavedConfig() { return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(ConfigPath)); }

        protected void SaveConfig(Config config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(config));
        }

        protected static Data ReadData() { return new JavaScriptSerializer().Deserialize<Data>(File.ReadAllText(DataPath)); }

        /// <summary>Edits the stand-in's data file while both run, as a tester would.</summary>
        protected static void EditData(Action<Data> edit)
        {
            var data = ReadData();
            edit(data);
            File.WriteAllText(DataPath, new JavaScriptSerializer().Serialize(data));
        }

        /// <summary>Whether the stand-in has notification <paramref name="id"/> read; false while it is writing the file.</summary>
        protected static bool IsRead(int id)
        {
            try { return ReadData().notifications.Find(n => n.id == id).read; }
            catch (Exception) { return false; }
        }

        /// <summary>The newest balloon window, once the tray shows <paramref name="title"/>.</summary>
        protected Form Balloon(string title)
        {
            Func<Form> last = () => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "BalloonWindow");
            Assert.True(Ui.Pump(() => Tray.BalloonTipTitle == title && last() != null), Tray.BalloonTipTitle);
            return last();
        }

        public void Dispose()
        {
            if (App != null && Tray.Visible) Click("Çıkış");
            Ui.Pump(() => false, 100);
        }
    }
}
