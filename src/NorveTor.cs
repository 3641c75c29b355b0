/*
 * Runs a Windows tray client that polls a web API every three seconds for the signed-in user's
 * unread notifications and shows them as an icon badge, balloon tips and a stacked popup form.
 * Settings come from a JSON file under the roaming application data folder. A login through the
 * settings dialog stores a token, and every later request sends it both as a header and as a query
 * parameter. Polls and mark-read calls run on thread-pool threads and pass UI changes back through
 * RunOnUi, which marshals onto a hidden control created on the UI thread. A busy flag stops polls
 * from overlapping, and a set of known ids decides which incoming items count as new.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Drawing;

namespace PriroLix
{
    /// <summary>
    /// Settings persisted as JSON by LoadConfig and SaveConfig; the property names are the JSON
    /// keys, so renaming one makes a previously saved value load as its default.
    /// </summary>
    public class Config
    {
        public string BaseUrl { get; set; }
        public string Token { get; set; }
        public string Username { get; set; }
        public bool AutoStart { get; set; }
        public string NotificationSound { get; set; }
    }

    /// <summary>
    /// Shape of the login and poll replies; the lower-case names must match the server's JSON keys
    /// because the serializer maps by property name, and fields missing from a reply keep their
    /// defaults (false, null, 0).
    /// </summary>
    public class ApiResponse
    {
        public bool ok { get; set; }
        public string error { get; set; }
        public string token { get; set; }
        public string username { get; set; }
        public List<NotificationItem> notifications { get; set; }
        public int unread_count { get; set; }
    }

    /// <summary>
    /// One notification from the poll action; id drives de-duplication and mark_read, and url is a
    /// path that OpenNotification joins onto BaseUrl.
    /// </summary>
    public class NotificationItem
    {
        public int id { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public string url { get; set; }
        public string created_at { get; set; }
    }

    static class Program
    {
        /// <summary>
        /// The tray context runs on a single-threaded apartment UI thread, and Application.Run
        /// keeps the message loop alive without a main form until ExitApp calls Application.Exit.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApplicationContext());
        }
    }

    /// <summary>
    /// Owns the tray icon, its menu, the three-second poll timer and the lazily created popup form,
    /// and applies each server reply to them.
    /// </summary>
    public class TrayApplicationContext : ApplicationContext
    {
        private readonly NotifyIcon tray;
        private readonly System.Windows.Forms.Timer timer;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private Config config;
        /// <summary>
        /// lastUrl and lastNotificationId are set together by OpenNotification, so a balloon click
        /// can reopen that page and mark the same item read.
        /// </summary>
        private string lastUrl;
        private int lastNotificationId;
        /// <summary>
        /// Time of the last throttled error balloon; MinValue lets the first failure show at once.
        /// </summary>
        private DateTime lastErrorNotice = DateTime.MinValue;
        /// <summary>
        /// Set before a poll is queued and cleared in its finally block, so timer ticks and menu
        /// clicks during a request are dropped rather than queued.
        /// </summary>
        private bool busy;
        private ToolStripMenuItem statusItem;
        private ToolStripMenuItem unreadItem;
        /// <summary>
        /// Ids returned by the latest successful poll; it is locked while rebuilt because polls run
        /// on pool threads.
        /// </summary>
        private readonly HashSet<int> knownNotificationIds = new HashSet<int>();
        private NotificationStackForm notificationForm;
        private readonly Control uiInvoker;
        private readonly Icon baseTrayIcon;
        /// <summary>
        /// Composited icon showing the unread count; SetTrayBadge disposes and replaces it on every
        /// call.
        /// </summary>
        private Icon badgeTrayIcon;
        private bool initialPollCompleted;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        private static string AppDir
        {
            get
            {
                // CreateDirectory does nothing when the folder already exists, so callers can
                // write into the returned path without checking first.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelveviaMetal", "Bildirim");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        private static string ConfigPath { get { return Path.Combine(AppDir, "config.json"); } }

        /// <summary>
        /// Config is loaded first because later steps read it.
        /// </summary>
        public TrayApplicationContext()
        {
            config = LoadConfig();
            // The handle must be created here, on the UI thread, so BeginInvoke calls from pool
            // threads are delivered to this thread.
            uiInvoker = new Control();
            uiInvoker.CreateControl();
            tray = new NotifyIcon();
            // Cloned so that disposing baseTrayIcon in ExitApp does not dispose the shared system
            // icon.
            baseTrayIcon = (Icon)SystemIcons.Information.Clone();
            tray.Icon = baseTrayIcon;
            tray.Text = "Çözsan Metal Bildirim";
            tray.Visible = true;
            tray.BalloonTipClicked += (s, e) => OpenLastNotification();
            // A left click creates the popup form on first use and shows it; right clicks are left
            // to the context menu.
            tray.MouseClick += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                RunOnUi(() =>
                {
                    if (notificationForm == null || notificationForm.IsDisposed)
                    {
                        notificationForm = new NotificationStackForm();
                        notificationForm.NotificationClicked += (s, args) => OpenNotification(args.Item);
                    }

                    notificationForm.ShowNearTray(false);
                });
            };
            // Unlike a left click, a double click and the menu entry only reshow a form that
            // already exists.
            tray.DoubleClick += (s, e) => RunOnUi(() =>
            {
                if (notificationForm != null && !notificationForm.IsDisposed)
                {
                    notificationForm.ShowNearTray(false);
                }
            });

            var menu = new ContextMenuStrip();
            menu.Items.Add("Sistemi Aç", null, (s, e) => OpenSystem());
            menu.Items.Add("Bildirimleri Göster", null, (s, e) => RunOnUi(() =>
            {
                if (notificationForm != null && !notificationForm.IsDisposed)
                {
                    notificationForm.ShowNearTray(false);
                }
            }));
            menu.Items.Add("Ayarlar", null, (s, e) => ShowSettings());
            // Passes true, so a result with no items and any error are reported at once.
            menu.Items.Add("Şimdi Kontrol Et", null, (s, e) => PollAsync(true));
            menu.Items.Add("Test Bildirimi", null, (s, e) => ShowTestNotification());
            unreadItem = new ToolStripMenuItem("Okunmamış: 0");
            unreadItem.Enabled = false;
            menu.Items.Add(unreadItem);
            statusItem = new ToolStripMenuItem("Durum: Başlatılıyor");
            statusItem.Enabled = false;
            menu.Items.Add(statusItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Çıkış", null, (s, e) => ExitApp());
            tray.ContextMenuStrip = menu;

            // A Windows Forms timer raises Tick on the UI thread; PollAsync skips ticks while a
            // request is still running.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 3000;
            timer.Tick += (s, e) => PollAsync(false);
            timer.Start();

            // Without both a URL and a token nothing can be polled, so the settings dialog opens
            // immediately; otherwise one poll runs now instead of after the first three-second
            // tick.
            if (string.IsNullOrWhiteSpace(config.BaseUrl) || string.IsNullOrWhiteSpace(config.Token))
            {
                ShowSettings();
            }
            else
            {
                PollAsync(false);
            }
        }

        /// <summary>
        /// A missing file, a read error or bad JSON all fall through to the defaults below; a file
        /// holding JSON null gives an empty Config without those defaults.
        /// </summary>
        private Config LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    return json.Deserialize<Config>(File.ReadAllText(ConfigPath, Encoding.UTF8)) ?? new Config();
                }
            }
            catch { }

            // These defaults stay in memory until SaveConfig, so AutoStart true here does not
            // write the registry yet.
            return new Config
            {
                BaseUrl = "http://192.168.1.10/pelvevia-metal",
                AutoStart = true,
                NotificationSound = "Asterisk"
            };
        }

        /// <summary>
        /// Writes the whole config and then syncs the Run registry entry; file write errors are not
        /// caught here. It is also called from a pool thread when the server rejects the token.
        /// </summary>
        private void SaveConfig()
        {
            File.WriteAllText(ConfigPath, json.Serialize(config), Encoding.UTF8);
            SetAutoStart(config.AutoStart);
        }

        /// <summary>
        /// Adds or removes a per-user Run value that holds the quoted executable path, so paths
        /// with spaces start correctly; DeleteValue is told not to throw when the value is absent,
        /// and any registry failure is ignored.
        /// </summary>
        private void SetAutoStart(bool enabled)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (enabled)
                    {
                        key.SetValue("NorveTor", "\"" + Application.ExecutablePath + "\"");
                    }
                    else
                    {
                        key.DeleteValue("NorveTor", false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a GET endpoint for one action: the base URL without trailing slashes, then
        /// /api_windows_notifications.php?action= and the escaped action name, so a BaseUrl ending
        /// in a slash still yields one slash.
        /// </summary>
        private string ApiUrl(string action)
        {
            return config.BaseUrl.TrimEnd('/') + "/api_windows_notifications.php?action=" + Uri.EscapeDataString(action);
        }

        /// <summary>
        /// Applies the dialog values only on OK and saves only once a token is available; an early
        /// return leaves the file unchanged, although BaseUrl, AutoStart and the sound are already
        /// updated in memory.
        /// </summary>
        private void ShowSettings()
        {
            using (var form = new SettingsForm(config))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                config.BaseUrl = form.BaseUrl.Trim().TrimEnd('/');
                config.AutoStart = form.AutoStart;
                config.NotificationSound = form.NotificationSound;

                // A typed password forces a fresh login; a blank one keeps the stored token, which
                // is only accepted when a token already exists.
                if (!string.IsNullOrWhiteSpace(form.Password))
                {
                    try
                    {
                        var post = new NameValueCollection();
                        post["action"] = "login";
                        post["username"] = form.Username.Trim();
                        post["password"] = form.Password;
                        post["device"] = Environment.MachineName;

                        using (var wc = new WebClient())
                        {
                            wc.Encoding = Encoding.UTF8;
                            // Login posts to the endpoint without a query string; the action
                            // travels in the form body instead.
                            byte[] bytes = wc.UploadValues(config.BaseUrl + "/api_windows_notifications.php", "POST", post);
                            var res = json.Deserialize<ApiResponse>(Encoding.UTF8.GetString(bytes));
                            // Success needs ok true and a non-blank token; otherwise the server's
                            // error text, or a fixed message for a null reply, is shown by the
                            // generic catch below, which also receives JSON parse errors.
                            if (res == null || !res.ok || string.IsNullOrWhiteSpace(res.token))
                            {
                                throw new Exception(res != null ? res.error : "Sunucudan geçersiz cevap alındı.");
                            }
                            config.Token = res.token;
                            config.Username = res.username;
                        }
                    }
                    catch (WebException ex)
                    {
                        MessageBox.Show(ReadWebError(ex), "Bağlantı Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Giriş Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                else if (string.IsNullOrWhiteSpace(config.Token))
                {
                    MessageBox.Show("İlk kurulumda kullanıcı adı ve şifre gereklidir.", "Eksik Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Reached after a successful login or with a kept token; the tooltip is cut to 63
                // characters because NotifyIcon.Text rejects longer text.
                SaveConfig();
                string text = "Çözsan Metal - " + (config.Username ?? "Bildirim");
                tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
                PollAsync(true);
            }
        }

        /// <summary>
        /// Runs one poll on a pool thread and reports through RunOnUi. It returns at once while a
        /// poll is in flight or when the URL or token is blank, so after a 401 clears the token the
        /// timer keeps ticking but sends nothing until the next login.
        /// </summary>
        private void PollAsync(bool manual)
        {
            if (busy || string.IsNullOrWhiteSpace(config.Token) || string.IsNullOrWhiteSpace(config.BaseUrl))
            {
                return;
            }
            busy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers["X-Notification-Token"] = config.Token;
                        // The token is sent as a header and as a query parameter; limit=100 caps
                        // how many items are requested.
                        string raw = wc.DownloadString(ApiUrl("poll") + "&limit=100&token=" + Uri.EscapeDataString(config.Token));
                        var res = json.Deserialize<ApiResponse>(raw);
                        if (res == null || !res.ok)
                        {
                            throw new Exception(res != null ? res.error : "Sunucudan geçersiz cevap alındı.");
                        }

                        SetStatus("Durum: Bağlı - " + DateTime.Now.ToString("HH:mm:ss"));
                        // The badge uses the server's unread_count, not the list length, so it can
                        // exceed the 100 items fetched.
                        UpdateUnreadCount(res.unread_count);

                        var incoming = res.notifications ?? new List<NotificationItem>();
                        var newCount = 0;
                        // Rebuilds the known set to match this reply. Ids seen for the first time
                        // count as new, and ids no longer returned are dropped. Example: known
                        // {5,7} with reply {7,9} gives newCount 1 and leaves known as {7,9}; a
                        // later reply of {7,9} counts nothing.
                        lock (knownNotificationIds)
                        {
                            var currentUnreadIds = new HashSet<int>();
                            foreach (var n in incoming)
                            {
                                // Null entries in the JSON array are skipped instead of failing
                                // the poll.
                                if (n == null) continue;
                                currentUnreadIds.Add(n.id);
                                if (knownNotificationIds.Add(n.id))
                                {
                                    newCount++;
                                }
                            }

                            knownNotificationIds.RemoveWhere(delegate(int id)
                            {
                                return !currentUnreadIds.Contains(id);
                            });
                        }

                        // The set starts empty, so the first successful poll counts every returned
                        // item as new, and existing unread items pop up once at startup.
                        bool showForNewItems = newCount > 0 && (initialPollCompleted || incoming.Count > 0);
                        SyncNotificationBatch(incoming, res.unread_count, showForNewItems);
                        if (showForNewItems)
                        {
                            PlayNotificationSound();
                        }
                        else if (manual && incoming.Count == 0)
                        {
                            ShowInfo("Kontrol tamamlandı", "Yeni bildirim bulunamadı.");
                        }

                        initialPollCompleted = true;
                    }
                }
                catch (WebException ex)
                {
                    string msg = ReadWebError(ex);
                    SetStatus("Durum: Bağlantı hatası");
                    // HTTP 401 means the token is no longer accepted. It is cleared and saved,
                    // which stops polling until a new login, and this notice is not throttled.
                    if (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        config.Token = "";
                        SaveConfig();
                        ShowError("Oturum geçersiz", "Ayarlar bölümünden tekrar giriş yapın.");
                    }
                    else if (manual || (DateTime.Now - lastErrorNotice).TotalMinutes >= 5)
                    {
                        lastErrorNotice = DateTime.Now;
                        ShowError("Sunucu bağlantı hatası", msg);
                    }
                }
                catch (Exception ex)
                {
                    SetStatus("Durum: Hata");
                    if (manual || (DateTime.Now - lastErrorNotice).TotalMinutes >= 5)
                    {
                        lastErrorNotice = DateTime.Now;
                        ShowError("Bildirim kontrol hatası", ex.Message);
                    }
                }
                finally
                {
                    // Cleared on every path, so one failed request cannot block later polls.
                    busy = false;
                }
            });
        }

        /// <summary>
        /// Runs the action on the UI thread: it is posted with BeginInvoke from other threads and
        /// runs inline when already on it. Null actions and a disposed invoker (after ExitApp) are
        /// ignored. Exceptions from posting or from an inline run are swallowed, but a posted
        /// action runs later, outside this try.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (action == null || uiInvoker == null || uiInvoker.IsDisposed)
            {
                return;
            }

            try
            {
                if (uiInvoker.InvokeRequired)
                {
                    uiInvoker.BeginInvoke(new MethodInvoker(delegate
                    {
                        action();
                    }));
                }
                else
                {
                    action();
                }
            }
            catch
            {
            }
        }

        private void SetStatus(string text)
        {
            RunOnUi(delegate
            {
                if (statusItem != null) statusItem.Text = text;
            });
        }

        /// <summary>
        /// Title, text and icon are shared tray properties, so each balloon replaces the previous
        /// one; info balloons request 6000 ms.
        /// </summary>
        private void ShowInfo(string title, string message)
        {
            RunOnUi(delegate
            {
                tray.BalloonTipTitle = title;
                tray.BalloonTipText = message;
                tray.BalloonTipIcon = ToolTipIcon.Info;
                tray.ShowBalloonTip(6000);
            });
        }

        /// <summary>
        /// Error balloons request a longer 9000 ms and fall back to a generic text when the message
        /// is blank.
        /// </summary>
        private void ShowError(string title, string message)
        {
            RunOnUi(delegate
            {
                tray.BalloonTipTitle = title;
                tray.BalloonTipText = string.IsNullOrWhiteSpace(message) ? "Bilinmeyen hata" : message;
                tray.BalloonTipIcon = ToolTipIcon.Error;
                tray.ShowBalloonTip(9000);
            });
        }

        private void ShowTestNotification()
        {
            ShowInfo("Çözsan Metal Test", "Windows bildirim programı çalışıyor.");
            PlayNotificationSound();
        }

        /// <summary>
        /// Negative counts display as 0. The menu text, tooltip, badge and any open form are
        /// updated in one UI call. The tooltip holds the user and the count and is cut to 63
        /// characters, so a long username can cut off the count.
        /// </summary>
        private void UpdateUnreadCount(int count)
        {
            RunOnUi(delegate
            {
                if (count < 0)
                {
                    count = 0;
                }

                if (unreadItem != null)
                {
                    unreadItem.Text = "Okunmamış: " + count;
                }

                string who = string.IsNullOrWhiteSpace(config.Username) ? "Bildirim" : config.Username;
                string text = "Çözsan Metal - " + who + " | Okunmamış: " + count;
                if (text.Length > 63)
                {
                    text = text.Substring(0, 63);
                }
                tray.Text = text;
                SetTrayBadge(count);
                if (notificationForm != null && !notificationForm.IsDisposed)
                {
                    notificationForm.SetUnreadCount(count);
                }
            });
        }

        /// <summary>
        /// Picks a sound by its stored name, and blank or unknown names play Asterisk. Console.Beep
        /// takes a frequency in hertz and a duration in milliseconds. These sequences and their
        /// Thread.Sleep pauses block the UI thread for their whole length; for example, Triple
        /// Chime takes 100+45+110+45+150 = 450 ms.
        /// </summary>
        private void PlayNotificationSound()
        {
            RunOnUi(delegate
            {
                try
                {
                    var selected = string.IsNullOrWhiteSpace(config.NotificationSound) ? "Asterisk" : config.NotificationSound;
                    switch (selected)
                    {
                        case "Exclamation":
                            SystemSounds.Exclamation.Play();
                            break;
                        case "Hand":
                            SystemSounds.Hand.Play();
                            break;
                        case "Question":
                            SystemSounds.Question.Play();
                            break;
                        case "Beep":
                            SystemSounds.Beep.Play();
                            break;
                        case "Double Beep":
                            Console.Beep(1050, 130);
                            Thread.Sleep(70);
                            Console.Beep(1250, 160);
                            break;
                        case "Soft Chime":
                            Console.Beep(880, 110);
                            Thread.Sleep(45);
                            Console.Beep(1175, 140);
                            break;
                        case "Triple Chime":
                            Console.Beep(740, 100);
                            Thread.Sleep(45);
                            Console.Beep(988, 110);
                            Thread.Sleep(45);
                            Console.Beep(1319, 150);
                            break;
                        case "Rising":
                            Console.Beep(650, 90);
                            Thread.Sleep(35);
                            Console.Beep(850, 90);
                            Thread.Sleep(35);
                            Console.Beep(1100, 130);
                            break;
                        case "Gentle":
                            Console.Beep(784, 120);
                            Thread.Sleep(80);
                            Console.Beep(988, 160);
                            break;
                        case "Urgent":
                            Console.Beep(1200, 120);
                            Thread.Sleep(55);
                            Console.Beep(1200, 120);
                            Thread.Sleep(55);
                            Console.Beep(1450, 180);
                            break;
                        case "Doorbell":
                            Console.Beep(988, 180);
                            Thread.Sleep(100);
                            Console.Beep(659, 260);
                            break;
                        case "Success":
                            Console.Beep(523, 90);
                            Thread.Sleep(35);
                            Console.Beep(659, 90);
                            Thread.Sleep(35);
                            Console.Beep(784, 160);
                            break;
                        case "Short Pulse":
                            Console.Beep(1000, 80);
                            Thread.Sleep(45);
                            Console.Beep(1000, 80);
                            break;
                        case "Low Alert":
                            Console.Beep(520, 180);
                            Thread.Sleep(70);
                            Console.Beep(620, 180);
                            break;
                        case "Silent":
                            break;
                        default:
                            SystemSounds.Asterisk.Play();
                            break;
                    }
                }
                catch
                {
                    // If the chosen sound throws, one plain beep is tried as a last resort.
                    try
                    {
                        Console.Beep(1000, 180);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Draws the count as a red, white-bordered circle in the top-right corner of a 32x32 copy
        /// of the base icon; any drawing failure falls back to the plain base icon.
        /// </summary>
        private void SetTrayBadge(int count)
        {
            try
            {
                // The tray is switched back to the base icon before the old badge is disposed, so
                // it is not left holding a disposed icon.
                if (badgeTrayIcon != null)
                {
                    tray.Icon = baseTrayIcon;
                    badgeTrayIcon.Dispose();
                    badgeTrayIcon = null;
                }

                if (count <= 0)
                {
                    tray.Icon = baseTrayIcon;
                    return;
                }

                using (var bmp = new Bitmap(32, 32))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.DrawIcon(baseTrayIcon, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // Counts above 99 show 99+ with a wider circle and a smaller font: count 150
                    // gives size 20 at x 12, and count 5 gives size 17 at x 15.
                    var label = count > 99 ? "99+" : count.ToString();
                    var size = label.Length >= 3 ? 20 : 17;
                    var x = bmp.Width - size;
                    var y = 0;
                    using (var fill = new SolidBrush(Color.FromArgb(220, 35, 45)))
                    {
                        g.FillEllipse(fill, x, y, size, size);
                    }

                    using (var border = new Pen(Color.White, 1.4f))
                    {
                        g.DrawEllipse(border, x, y, size, size);
                    }

                    using (var font = new Font("Segoe UI", label.Length >= 3 ? 6.2f : 7.5f, FontStyle.Bold, GraphicsUnit.Point))
                    using (var text = new SolidBrush(Color.White))
                    {
                        var format = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        };
                        // Uses the circle's rectangle raised half a pixel, with horizontal and
                        // vertical centering.
                        g.DrawString(label, font, text, new RectangleF(x, y - 0.5f, size, size), format);
                    }

                    // GetHicon returns an unmanaged handle that Icon.FromHandle does not take
                    // ownership of, so a managed clone is kept and the handle is destroyed in
                    // finally to avoid leaking it.
                    var handle = bmp.GetHicon();
                    try
                    {
                        using (var icon = Icon.FromHandle(handle))
                        {
                            badgeTrayIcon = (Icon)icon.Clone();
                        }
                    }
                    finally
                    {
                        DestroyIcon(handle);
                    }
                }

                tray.Icon = badgeTrayIcon;
            }
            catch
            {
                tray.Icon = baseTrayIcon;
            }
        }

        /// <summary>
        /// Creates the form if needed and then mirrors the poll: zero unread empties and hides it.
        /// Otherwise a non-empty list replaces the shown items while an empty list leaves them as
        /// they are, and the form is only raised when new items arrived.
        /// </summary>
        private void SyncNotificationBatch(List<NotificationItem> items, int unreadCount, bool showForNewItems)
        {
            RunOnUi(delegate
            {
                if (notificationForm == null || notificationForm.IsDisposed)
                {
                    notificationForm = new NotificationStackForm();
                    notificationForm.NotificationClicked += (s, e) => OpenNotification(e.Item);
                }

                notificationForm.SetUnreadCount(unreadCount);
                if (unreadCount <= 0)
                {
                    notificationForm.SyncNotifications(new List<NotificationItem>());
                    notificationForm.Hide();
                }
                else
                {
                    if (items != null && items.Count > 0)
                    {
                        notificationForm.SyncNotifications(items);
                    }

                    if (showForNewItems)
                    {
                        notificationForm.ShowNearTray(true);
                    }
                }
            });
        }

        /// <summary>
        /// Joins item.url onto BaseUrl with exactly one slash; a url of /orders.php becomes the
        /// base plus /orders.php, and a null url opens index.php. The page opens first, then the
        /// item is marked read.
        /// </summary>
        private void OpenNotification(NotificationItem item)
        {
            if (item == null) return;
            string baseUrl = config.BaseUrl.TrimEnd('/');
            string url = baseUrl + "/" + (item.url ?? "index.php").TrimStart('/');
            lastUrl = url;
            lastNotificationId = item.id;
            TryOpen(url);
            MarkNotificationRead(item.id);
        }

        /// <summary>
        /// Ids of 0 or below are never sent. Only after the server call succeeds is the item
        /// removed from the form and a follow-up poll started from the UI thread; any failure is
        /// swallowed and the item stays shown.
        /// </summary>
        private void MarkNotificationRead(int notificationId)
        {
            if (notificationId <= 0)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers["X-Notification-Token"] = config.Token;
                        wc.DownloadString(ApiUrl("mark_read") + "&notification_id=" + notificationId + "&token=" + Uri.EscapeDataString(config.Token));
                    }
                    RunOnUi(delegate
                    {
                        if (notificationForm != null && !notificationForm.IsDisposed)
                        {
                            notificationForm.RemoveNotification(notificationId);
                        }
                        PollAsync(false);
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Target of balloon clicks: it reopens the page last opened through OpenNotification, or
        /// the base site when none has been opened yet.
        /// </summary>
        private void OpenLastNotification()
        {
            if (string.IsNullOrWhiteSpace(lastUrl))
            {
                OpenSystem();
                return;
            }

            TryOpen(lastUrl);
            if (lastNotificationId > 0)
            {
                MarkNotificationRead(lastNotificationId);
            }
        }

        private void OpenSystem()
        {
            if (!string.IsNullOrWhiteSpace(config.BaseUrl))
            {
                TryOpen(config.BaseUrl);
            }
        }

        /// <summary>
        /// UseShellExecute lets the shell open a URL in the default browser; launch failures are
        /// ignored.
        /// </summary>
        private static void TryOpen(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Prefers the server's response body; when there is no response, reading it throws and the
        /// exception message is returned instead.
        /// </summary>
        private static string ReadWebError(WebException ex)
        {
            try
            {
                using (var sr = new StreamReader(ex.Response.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Stops the timer first so no new poll starts, and hides the tray icon before disposing it
        /// so it leaves the notification area. Disposing uiInvoker makes RunOnUi ignore callbacks
        /// from a poll still in flight, and Application.Exit then ends the loop started in Main.
        /// </summary>
        private void ExitApp()
        {
            timer.Stop();
            tray.Visible = false;
            tray.Dispose();
            if (badgeTrayIcon != null)
            {
                badgeTrayIcon.Dispose();
            }
            if (baseTrayIcon != null)
            {
                baseTrayIcon.Dispose();
            }
            if (uiInvoker != null && !uiInvoker.IsDisposed)
            {
                uiInvoker.Dispose();
            }
            Application.Exit();
        }
    }

    /// <summary>
    /// Event data for the popup form's NotificationClicked event; the tray context passes Item on
    /// to OpenNotification.
    /// </summary>
    public class NotificationClickedEventArgs : EventArgs
    {
        public NotificationItem Item { get; private set; }

        public NotificationClickedEventArgs(NotificationItem item)
        {
            Item = item;
        }
    }
}
