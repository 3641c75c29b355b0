using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using NotificationServer;
using Xunit;

namespace PriroLix.Tests
{
    public class TrayJobTests : AppTest
    {
        [Fact]
        public void FirstStartOpensSettings()
        {
            string shownUrl = null;
            // Pressing "İptal" on the first-start dialog is expected to leave the default URL
            // unsaved, write no config file and keep the status at its starting text.
            Start(f => { shownUrl = f.BaseUrl; Ui.Button(f, "İptal").PerformClick(); });

            Assert.Equal("http://192.168.1.10/pelvevia-metal", shownUrl);
            Assert.False(File.Exists(ConfigPath));
            Assert.Equal("Durum: Başlatılıyor", Item("Durum:"));
        }

        [Theory]
        [InlineData("ahmet", "Çözsan Metal - ahmet | Okunmamış: 3")]
        // The tray's text takes at most 63 characters.
        [InlineData("ahmet.yilmaz.uretim-planlama@pelvevia-metal-sanayi.com.tr", "Çözsan Metal - ahmet.yilmaz.uretim-planlama@pelvevia-metal-sana")]
        public void LoginFromSettingsSavesTokenAndPolls(string user, string trayText)
        {
            EditData(d =>
            {
                d.users.Add(new User { username = user, password = "ahmet123" });
                d.notifications.ForEach(n => { if (n.username == "ahmet") n.username = user; });
            });
            StartLoggedIn(user);

            var saved = SavedConfig();
            Assert.Equal(BaseUrl, saved.BaseUrl);
            Assert.Equal(user, saved.Username);
            Assert.False(string.IsNullOrEmpty(saved.Token));
            // While anything is unread the tray icon is expected to differ from baseTrayIcon.
            Assert.True(Ui.Pump(() => Tray.Text == trayText && Tray.Icon != Ui.Field<Icon>(App, "baseTrayIcon")), Tray.Text);
        }

        [Theory]
        [InlineData(true, "", "Eksik Bilgi", "İlk kurulumda kullanıcı adı ve şifre gereklidir.")]
        [InlineData(true, "yanlis", "Giriş Hatası", "Kullanıcı adı veya şifre hatalı.")]
        [InlineData(false, "ahmet123", "Bağlantı Hatası", null)]
        public void LoginErrorsShowMessageAndSaveNothing(bool serverUp, string password, string title, string text)
        {
            Form box = null;
            string boxText = null;
            // Registered before Start so its timer catches the message box even while it runs
            // modally inside the login from the settings dialog.
            Ui.OnForm(f => f.GetType().Name == "MessageBoxForm", f => { box = f; boxText = Ui.Field<string>(f, "msgbox_text"); f.Close(); });
            // Port 1 on loopback has nothing listening, which gives the connection-error case; a
            // null expected text skips the message check.
            Start(f => Fill(f, serverUp ? BaseUrl : "http://127.0.0.1:1/pelvevia-metal", "ahmet", password));

            Assert.Equal(title, box.Text);
            if (text != null) Assert.Equal(text, boxText);
            Assert.False(File.Exists(ConfigPath));
        }

        [Fact]
        public void PollingShowsUnreadNewestFirstAndEmptiesWhenRead()
        {
            StartLoggedIn();
            // The window may not exist until the first poll answers, hence the null check inside
            // the wait.
            Assert.True(Ui.Pump(() => Window != null && Window.Visible));

            Assert.Equal("Okunmamış: 3", Item("Okunmamış"));
            Assert.Equal("Çözsan Metal - ahmet | Okunmamış: 3", Tray.Text);
            var plainIcon = Ui.Field<Icon>(App, "baseTrayIcon");
            Assert.NotSame(plainIcon, Tray.Icon);
            // The three unread notifications 101 to 103 are expected as cards in descending id
            // order.
            Assert.Equal(new[] { 103, 102, 101 }, Ui.Cards(Window).Select(n => n.id));

            EditData(d => d.notifications.ForEach(n => n.read = true));
            Assert.True(Ui.Pump(() => !Window.Visible));
            Assert.Empty(Ui.Cards(Window));
            Assert.Equal("Okunmamış: 0", Item("Okunmamış"));
            Assert.Same(plainIcon, Tray.Icon);

            // A single new unread notification is expected to bring the window back with only that
            // card.
            EditData(d => d.notifications.Add(new Notification { id = 110, username = "ahmet", title = "Kalite kontrol", url = "kalite.php" }));
            Assert.True(Ui.Pump(() => Window.Visible));
            Assert.Equal("Kalite kontrol", Ui.Cards(Window).Single().title);
        }

        [Fact]
        public void ManualCheckWithNothingUnreadShowsBalloon()
        {
            EditData(d => d.notifications.ForEach(n => n.read = true));
            StartLoggedIn();
            Balloon("Kontrol tamamlandı");
            // Clearing the title makes the next Balloon wait pass only for a balloon raised by the
            // manual check, not the one left from the first poll.
            Tray.BalloonTipTitle = "";

            Click("Şimdi Kontrol Et");

            var balloon = Balloon("Kontrol tamamlandı");
            Assert.Equal("Yeni bildirim bulunamadı.", Tray.BalloonTipText);
            // Made on the UI thread, the balloon paints and closes itself.
            Assert.False(balloon.InvokeRequired);
        }

        [Theory]
        [InlineData(false, "Sunucu bağlantı hatası", "eski")]
        [InlineData(true, "Oturum geçersiz", "")]
        public void PollErrorsShowStatusAndBalloon(bool serverUp, string title, string tokenAfter)
        {
            SaveConfig(new Config { BaseUrl = serverUp ? BaseUrl : "http://127.0.0.1:1/pelvevia-metal", Token = "eski", Username = "ahmet" });
            Start();

            Assert.False(Balloon(title).InvokeRequired);
            Assert.Equal("Durum: Bağlantı hatası", Item("Durum:"));
            Assert.Equal(tokenAfter, SavedConfig().Token);
        }

        [Fact]
        public void WindowShowsFromTrayAndMenuAndOnlyHidesOnClose()
        {
            StartLoggedIn();
            Assert.True(Ui.Pump(() => Window != null && Window.Visible));
            var window = Window;

            // The "×" button is expected to lie within its parent's width and to hide the window,
            // which tray click, double-click and the menu item then show again as the same
            // instance.
            var close = Ui.Button(window, "×");
            Assert.InRange(close.Right, 0, close.Parent.ClientSize.Width);
            close.PerformClick();
            Assert.False(window.Visible);
            Ui.Raise(Tray, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.True(window.Visible);

            window.Close();
            Assert.False(window.Visible);
            Ui.Raise(Tray, "OnDoubleClick", EventArgs.Empty);
            Assert.True(window.Visible);

            window.Hide();
            Click("Bildirimleri Göster");
            Assert.True(window.Visible);
            Assert.Same(window, Window);
        }

        [Fact]
        public void ClickedCardOpensItMarksItReadAndLeaves()
        {
            StartLoggedIn();
            Assert.True(Ui.Pump(() => Window != null && Window.Visible));
            var card = Ui.Field<FlowLayoutPanel>(Window, "listPanel").Controls[0];

            Ui.Raise(card.Controls[1], "OnClick", EventArgs.Empty);

            Assert.Equal(BaseUrl + "/sevkiyat.php?id=388", Ui.Field<string>(App, "lastUrl"));
            Assert.True(Ui.Pump(() => IsRead(103) && Ui.Cards(Window).Count == 2 && Item("Okunmamış") == "Okunmamış: 2"));

            // After 103 is made unread again, clicking the balloon is expected to mark it read
            // once more.
            EditData(d => d.notifications.Find(n => n.id == 103).read = false);
            Ui.Raise(Tray, "OnBalloonTipClicked", EventArgs.Empty);
            Assert.True(Ui.Pump(() => IsRead(103)));
        }

        [Fact]
        public void OpenSystemLeavesTheProgramRunning()
        {
            // The browser is the user's desktop; under Mono it can't be started, and TryOpen swallows that.
            StartLoggedIn();
            Click("Sistemi Aç");
            Assert.True(Tray.Visible);
        }

        [Fact]
        public void TestNotificationShowsBalloon()
        {
            // The Silent sound is saved ahead so the test balloon plays no sound; the assertions
            // right after the click expect the balloon to be set without pumping.
            SaveConfig(new Config { NotificationSound = "Silent" });
            Start(f => Ui.Button(f, "İptal").PerformClick());

            Click("Test Bildirimi");

            Assert.Equal("Çözsan Metal Test", Tray.BalloonTipTitle);
            Assert.Equal("Windows bildirim programı çalışıyor.", Tray.BalloonTipText);
        }

        [Fact]
        public void AutoStartWritesAndDeletesRunValue()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // The Run key is created first so it can be opened and read even on a fresh registry.
            Registry.CurrentUser.CreateSubKey(run).Dispose();
            StartLoggedIn();
            // After login the value "NorveTor" is expected to hold the quoted executable path;
            // unchecking the box in settings is expected to delete it and save AutoStart as false.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.CurrentUser.OpenSubKey(run).GetValue("NorveTor"));

            Ui.OnForm(f => f is SettingsForm, f => { f.Controls.OfType<CheckBox>().Single().Checked = false; Ui.Button(f, "Kaydet").PerformClick(); });
            Click("Ayarlar");

            Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("NorveTor"));
            Assert.False(SavedConfig().AutoStart);
        }

        [Fact]
        public void ExitRemovesTrayIconAndEndsTheProgram()
        {
            StartLoggedIn();
            var tray = Tray;
            // The timer fires only once Application.Run's loop is running, so "Çıkış" must end
            // that loop for Run to return, after which the tray icon is expected to be hidden.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => { timer.Dispose(); Click("Çıkış"); };
            timer.Start();

            Application.Run(App);

            Assert.False(tray.Visible);
        }
    }
}
