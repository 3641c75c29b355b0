/*
 * Shows a modal settings dialog prefilled from a Config. The caller reads the entered values
 * through the read-only properties once ShowDialog returns. The password box is never prefilled,
 * so Password is empty unless the user types one. A fixed list of sound names feeds a picker, and
 * a test button plays the selected one at once. Nothing in this form writes back to the Config.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace PriroLix
{
    public class SettingsForm : Form
    {
        private TextBox txtUrl;
        private TextBox txtUser;
        private TextBox txtPassword;
        private CheckBox chkAuto;
        private ComboBox cmbSound;

        /// <summary>
        /// These properties read the controls directly, so they must be read before the form is
        /// disposed.
        /// </summary>
        public string BaseUrl { get { return txtUrl.Text; } }
        public string Username { get { return txtUser.Text; } }
        public string Password { get { return txtPassword.Text; } }
        public bool AutoStart { get { return chkAuto.Checked; } }
        /// <summary>
        /// The constructor always selects an entry, so the "Asterisk" fallback applies only if the
        /// selection is cleared elsewhere.
        /// </summary>
        public string NotificationSound { get { return cmbSound.SelectedItem == null ? "Asterisk" : cmbSound.SelectedItem.ToString(); } }

        public SettingsForm(Config config)
        {
            Text = "Çözsan Metal Bildirim Ayarları";
            Width = 520;
            Height = 405;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 10);

            Controls.Add(new Label { Left = 24, Top = 18, Width = 455, Height = 42, Text = "Sunucu adresini ve kendi sistem hesabınızı girin. Şifre yalnızca ilk bağlantıda kullanılır; bilgisayarda saklanmaz." });

            Controls.Add(new Label { Left = 24, Top = 72, Width = 140, Text = "Sistem adresi" });
            txtUrl = new TextBox { Left = 165, Top = 68, Width = 310, Text = config.BaseUrl ?? "" };
            Controls.Add(txtUrl);

            Controls.Add(new Label { Left = 24, Top = 112, Width = 140, Text = "Kullanıcı adı" });
            txtUser = new TextBox { Left = 165, Top = 108, Width = 310, Text = config.Username ?? "" };
            Controls.Add(txtUser);

            Controls.Add(new Label { Left = 24, Top = 152, Width = 140, Text = "Şifre" });
            // This box is left empty on purpose; no password is taken from the config.
            txtPassword = new TextBox { Left = 165, Top = 148, Width = 310, UseSystemPasswordChar = true };
            Controls.Add(txtPassword);

            Controls.Add(new Label { Left = 24, Top = 192, Width = 140, Text = "Bildirim sesi" });
            cmbSound = new ComboBox { Left = 165, Top = 188, Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };
            // These names must match the case labels in the test handler. "Asterisk" and any name
            // that is not matched there fall to the default case.
            cmbSound.Items.AddRange(new object[] { "Asterisk", "Exclamation", "Hand", "Question", "Beep", "Double Beep", "Soft Chime", "Triple Chime", "Rising", "Gentle", "Urgent", "Doorbell", "Success", "Short Pulse", "Low Alert", "Silent" });
            var selectedSound = string.IsNullOrWhiteSpace(config.NotificationSound) ? "Asterisk" : config.NotificationSound;
            // Setting SelectedItem to a string that is not in the list leaves SelectedIndex at -1.
            // For example, an unknown saved name falls back to index 0, which is "Asterisk".
            cmbSound.SelectedItem = selectedSound;
            if (cmbSound.SelectedIndex < 0) cmbSound.SelectedIndex = 0;
            Controls.Add(cmbSound);

            var testSoundButton = new Button { Left = 385, Top = 186, Width = 90, Height = 29, Text = "Sesi Dene" };
            // The test plays the choice at once on the UI thread: Console.Beep and Thread.Sleep
            // block, so the dialog stops responding until the tones end, about 0.55 s at most for
            // "Doorbell" or "Urgent".
            testSoundButton.Click += (s, e) =>
            {
                // Any exception from playback is swallowed by the empty catch, so a failed preview
                // leaves the dialog open and unchanged.
                try
                {
                    string sound = cmbSound.SelectedItem != null ? cmbSound.SelectedItem.ToString() : "Asterisk";
                    switch (sound)
                    {
                        case "Exclamation": System.Media.SystemSounds.Exclamation.Play(); break;
                        case "Hand": System.Media.SystemSounds.Hand.Play(); break;
                        case "Question": System.Media.SystemSounds.Question.Play(); break;
                        case "Beep": System.Media.SystemSounds.Beep.Play(); break;
                        // Console.Beep takes a frequency in Hz and a duration in ms, and Sleep
                        // adds a gap between the tones. This case lasts 130 + 70 + 160 = 360 ms.
                        case "Double Beep": Console.Beep(1050, 130); System.Threading.Thread.Sleep(70); Console.Beep(1250, 160); break;
                        case "Soft Chime": Console.Beep(880, 110); System.Threading.Thread.Sleep(45); Console.Beep(1175, 140); break;
                        case "Triple Chime": Console.Beep(740, 100); System.Threading.Thread.Sleep(45); Console.Beep(988, 110); System.Threading.Thread.Sleep(45); Console.Beep(1319, 150); break;
                        case "Rising": Console.Beep(650, 90); System.Threading.Thread.Sleep(35); Console.Beep(850, 90); System.Threading.Thread.Sleep(35); Console.Beep(1100, 130); break;
                        case "Gentle": Console.Beep(784, 120); System.Threading.Thread.Sleep(80); Console.Beep(988, 160); break;
                        case "Urgent": Console.Beep(1200, 120); System.Threading.Thread.Sleep(55); Console.Beep(1200, 120); System.Threading.Thread.Sleep(55); Console.Beep(1450, 180); break;
                        case "Doorbell": Console.Beep(988, 180); System.Threading.Thread.Sleep(100); Console.Beep(659, 260); break;
                        case "Success": Console.Beep(523, 90); System.Threading.Thread.Sleep(35); Console.Beep(659, 90); System.Threading.Thread.Sleep(35); Console.Beep(784, 160); break;
                        case "Short Pulse": Console.Beep(1000, 80); System.Threading.Thread.Sleep(45); Console.Beep(1000, 80); break;
                        case "Low Alert": Console.Beep(520, 180); System.Threading.Thread.Sleep(70); Console.Beep(620, 180); break;
                        // "Silent" plays nothing on purpose, and does not fall through to the
                        // default sound.
                        case "Silent": break;
                        default: System.Media.SystemSounds.Asterisk.Play(); break;
                    }
                }
                catch { }
            };
            Controls.Add(testSoundButton);

            chkAuto = new CheckBox { Left = 165, Top = 230, Width = 310, Text = "Windows açılışında otomatik çalıştır", Checked = config.AutoStart };
            Controls.Add(chkAuto);

            // This text is only displayed; nothing in this form sets or reads a check interval.
            Controls.Add(new Label { Left = 165, Top = 260, Width = 310, Height = 22, Text = "Kontrol aralığı: 3 saniye" });

            // A DialogResult on a button closes the modal dialog with that result without any
            // Click handler. AcceptButton and CancelButton map Enter and Esc to these two buttons.
            var save = new Button { Left = 270, Top = 305, Width = 98, Height = 34, Text = "Kaydet", DialogResult = DialogResult.OK };
            var cancel = new Button { Left = 377, Top = 305, Width = 98, Height = 34, Text = "İptal", DialogResult = DialogResult.Cancel };
            Controls.Add(save);
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
        }
    }
}
