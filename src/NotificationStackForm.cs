/*
 * Shows a topmost tool window that holds a vertical stack of notification cards, placed 12 px
 * inside the bottom-right corner of the primary screen's working area. AddNotifications only
 * appends cards for ids not yet shown, while SyncNotifications makes the stack match a given set
 * exactly and re-sorts it so the highest id is on top. The displayedIds set and the cards in
 * listPanel are kept in step: every path here that adds or removes a card also updates the set.
 * Clicking any part of a card raises NotificationClicked with that card's item. A user close only
 * hides the form, and ShowNearTray can start a 60-second timer that hides it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PriroLix
{
    public class NotificationStackForm : Form
    {
        /// <summary>
        /// Raised with this form as sender, from the card and label Click handlers, so it fires on
        /// the UI thread.
        /// </summary>
        public event EventHandler<NotificationClickedEventArgs> NotificationClicked;

        private readonly Label countLabel;
        private readonly FlowLayoutPanel listPanel;
        /// <summary>
        /// Ids of the cards now in listPanel; AddNotifications checks it to skip ids that already
        /// have a card.
        /// </summary>
        private readonly HashSet<int> displayedIds;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so its handler can call Hide directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer autoHideTimer;

        public NotificationStackForm()
        {
            displayedIds = new HashSet<int>();

            Text = "Çözsan Metal Bildirimleri";
            Width = 410;
            Height = 520;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(245, 248, 252);
            Font = new Font("Segoe UI", 9f);

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Width = ClientSize.Width,
                Height = 64,
                BackColor = Color.FromArgb(17, 58, 86)
            };

            var title = new Label
            {
                Left = 16,
                Top = 9,
                Width = 285,
                Height = 25,
                Text = "Çözsan Metal Bildirimleri",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                AutoEllipsis = true
            };

            countLabel = new Label
            {
                Left = 16,
                Top = 36,
                Width = 285,
                Height = 19,
                Text = "Okunmamış: 0",
                ForeColor = Color.FromArgb(210, 226, 238),
                BackColor = Color.Transparent
            };

            var closeButton = new Button
            {
                Text = "×",
                Width = 34,
                Height = 30,
                Left = 350,
                Top = 16,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(17, 58, 86),
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += (s, e) => Hide();

            header.Controls.Add(title);
            header.Controls.Add(countLabel);
            header.Controls.Add(closeButton);

            listPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(10),
                BackColor = Color.FromArgb(245, 248, 252)
            };

            // The header is added after the Fill panel so that it docks first and takes the top 64
            // px; the list then fills only the space below it. Swapping these two lines would let
            // the list run under the header.
            Controls.Add(listPanel);
            Controls.Add(header);

            autoHideTimer = new System.Windows.Forms.Timer();
            autoHideTimer.Interval = 60000;
            // Stopping in the tick makes the hide happen once; the timer only starts again through
            // ShowNearTray.
            autoHideTimer.Tick += (s, e) => { autoHideTimer.Stop(); Hide(); };

            // When the user closes the window, the close is cancelled and the form is hidden, so
            // the instance and its cards stay for the next ShowNearTray. Other close reasons, such
            // as application exit, go through.
            FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        public void SetUnreadCount(int count)
        {
            // Negative counts are clamped, so -3 is shown as 0.
            countLabel.Text = "Okunmamış: " + Math.Max(0, count);
        }

        /// <summary>
        /// Drops null entries, sorts by id descending and appends one card per unseen id. New cards
        /// go after the existing ones, so a newer id added later sits below older cards until
        /// SyncNotifications re-sorts. If an id is repeated in items, only its first occurrence
        /// gets a card.
        /// </summary>
        public void AddNotifications(IEnumerable<NotificationItem> items)
        {
            var ordered = new List<NotificationItem>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item != null) ordered.Add(item);
                }
            }

            ordered.Sort((a, b) => b.id.CompareTo(a.id));

            foreach (var item in ordered)
            {
                if (displayedIds.Contains(item.id))
                    continue;

                displayedIds.Add(item.id);
                listPanel.Controls.Add(CreateCard(item));
            }
        }

        /// <summary>
        /// Removes cards whose id is missing from items, adds cards for new ids, then reorders
        /// every card. Repeated ids in items keep the last one. A card that already exists keeps
        /// its old text even if the incoming item for that id differs.
        /// </summary>
        public void SyncNotifications(IEnumerable<NotificationItem> items)
        {
            var incoming = new Dictionary<int, NotificationItem>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item != null) incoming[item.id] = item;
                }
            }

            // Cards are collected first and removed afterwards, because removing from Controls
            // while enumerating it would change the collection mid-loop.
            var removable = new List<Control>();
            foreach (Control control in listPanel.Controls)
            {
                var item = control.Tag as NotificationItem;
                if (item == null || !incoming.ContainsKey(item.id))
                    removable.Add(control);
            }

            foreach (var control in removable)
            {
                var item = control.Tag as NotificationItem;
                listPanel.Controls.Remove(control);
                // Remove only detaches the card; Dispose then frees it together with its child
                // labels.
                control.Dispose();
                if (item != null)
                    displayedIds.Remove(item.id);
            }

            // Ids that already have a card are skipped here, so only new cards are appended before
            // the sort below.
            AddNotifications(incoming.Values);

            var cards = new List<Control>();
            foreach (Control control in listPanel.Controls)
                cards.Add(control);

            cards.Sort((a, b) =>
            {
                var left = a.Tag as NotificationItem;
                var right = b.Tag as NotificationItem;
                // Descending by id, for example 5, 9, 7 becomes 9, 7, 5. A card without an item
                // would count as id 0, but the removal pass above has already taken such cards
                // out.
                return (right != null ? right.id : 0).CompareTo(left != null ? left.id : 0);
            });

            // In a top-down FlowLayoutPanel, child index 0 is drawn first, so the highest id ends
            // up at the top.
            for (int i = 0; i < cards.Count; i++)
                listPanel.Controls.SetChildIndex(cards[i], i);
        }

        /// <summary>
        /// Builds a fixed 360 by 108 card. The item goes into the Tag of the card and of each
        /// label, so the click handler, SyncNotifications and RemoveNotification can find it.
        /// </summary>
        private Control CreateCard(NotificationItem item)
        {
            var card = new Panel
            {
                Width = 360,
                Height = 108,
                Margin = new Padding(0, 0, 0, 9),
                BackColor = Color.White,
                Cursor = Cursors.Hand,
                Tag = item
            };

            card.Paint += (sender, e) =>
            {
                // Width - 1 and Height - 1 keep the right and bottom border lines inside the
                // drawable area.
                e.Graphics.DrawRectangle(Pens.LightGray, 0, 0, card.Width - 1, card.Height - 1);
            };

            // A null or whitespace-only title is replaced by a fixed heading; the message label
            // below does the same with its own default text.
            var titleLabel = new Label
            {
                Left = 12,
                Top = 10,
                Width = 326,
                Height = 21,
                Text = string.IsNullOrWhiteSpace(item.title) ? "Çözsan Metal" : item.title,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 45, 72),
                AutoEllipsis = true,
                Cursor = Cursors.Hand,
                Tag = item
            };

            var messageLabel = new Label
            {
                Left = 12,
                Top = 34,
                Width = 326,
                Height = 44,
                Text = string.IsNullOrWhiteSpace(item.message) ? "Yeni bildirim" : item.message,
                ForeColor = Color.FromArgb(50, 61, 75),
                AutoEllipsis = true,
                Cursor = Cursors.Hand,
                Tag = item
            };

            // created_at is shown as the raw text, without parsing; null becomes an empty string.
            var dateLabel = new Label
            {
                Left = 12,
                Top = 80,
                Width = 326,
                Height = 16,
                Text = item.created_at ?? "",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8f),
                Cursor = Cursors.Hand,
                Tag = item
            };

            // One handler is shared by the panel and its three labels, because a click on a label
            // does not reach the parent panel. It reads the item from the sender's Tag and falls
            // back to the captured item when the sender is not a Control.
            EventHandler raiseClick = (sender, e) =>
            {
                var source = sender as Control;
                var selected = source != null ? source.Tag as NotificationItem : item;
                if (selected != null && NotificationClicked != null)
                    NotificationClicked(this, new NotificationClickedEventArgs(selected));
            };

            card.Click += raiseClick;
            titleLabel.Click += raiseClick;
            messageLabel.Click += raiseClick;
            dateLabel.Click += raiseClick;

            card.Controls.Add(titleLabel);
            card.Controls.Add(messageLabel);
            card.Controls.Add(dateLabel);

            return card;
        }

        /// <summary>
        /// Removes the card with this id if there is one. The form is hidden whenever the stack is
        /// then empty, even when no card matched.
        /// </summary>
        public void RemoveNotification(int id)
        {
            Control target = null;
            foreach (Control control in listPanel.Controls)
            {
                var item = control.Tag as NotificationItem;
                if (item != null && item.id == id)
                {
                    target = control;
                    break;
                }
            }

            if (target != null)
            {
                listPanel.Controls.Remove(target);
                target.Dispose();
                displayedIds.Remove(id);
            }

            if (listPanel.Controls.Count == 0)
                Hide();
        }

        public void ShowNearTray(bool restartAutoHide)
        {
            // WorkingArea leaves out the taskbar. With a 1920 by 1040 working area, Location is
            // (1920 - 410 - 12, 1040 - 520 - 12) = (1498, 508).
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            // Stopping first means a restart gets the full 60 s; with restartAutoHide false, any
            // earlier countdown is cancelled and the form stays until it is closed or hidden.
            autoHideTimer.Stop();
            if (!Visible) Show();
            BringToFront();
            Activate();
            if (restartAutoHide)
                autoHideTimer.Start();
        }
    }
}
