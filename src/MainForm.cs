/*
 * Shows a window and a tray icon that walk the user through one action button: connect to a server
 * address, accept the tracking notice, then start and end shifts. Act performs the step that
 * matches the current state. ShowState rewrites the label, the button text and the address box's
 * visibility from the same checks, after every action and once a second by timer. A close
 * requested by the user only hides the window, and CloseForGood is the path that actually closes
 * it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prohodnaya
{
    class MainForm : Form
    {
        Label info = new Label();
        TextBox server = new TextBox();
        Button act = new Button();
        NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Set only by CloseForGood, so that OnFormClosing lets the close proceed.
        /// </summary>
        bool forGood;

        public MainForm()
        {
            Text = "Проходная";
            ClientSize = new Size(380, 190);
            info.SetBounds(12, 12, 356, 100);
            server.SetBounds(12, 116, 356, 24);
            act.SetBounds(12, 146, 356, 32);
            // The tests reach the address box and the button as Controls[1] and Controls[2], so
            // this order matters.
            Controls.AddRange(new Control[] { info, server, act });
            act.Click += delegate { Act(); };

            tray.Icon = SystemIcons.Application;
            tray.ContextMenu = new ContextMenu(new MenuItem[] {
                new MenuItem("Открыть", delegate { ShowMe(); }),
                new MenuItem("Выход", delegate { Program.Quit(); }) });
            tray.DoubleClick += delegate { ShowMe(); };
            tray.Visible = true;

            // The Windows Forms timer ticks on the UI thread, so the shown worked time stays
            // current without cross-thread calls.
            Timer timer = new Timer { Interval = 1000, Enabled = true };
            timer.Tick += delegate { ShowState(); };
            ShowState();
        }

        void Act()
        {
            try
            {
                // The checks run in the same order as in ShowState, so the button text always
                // names the step performed here.
                if (App.NeedEnroll) App.Enroll(server.Text.Trim());
                else if (!App.Cfg.ConsentOk) App.Consent();
                else if (!App.Usage.OnShift) App.Shift(true);
                else
                {
                    // The shift ends before syncing, so a failed sync shows the error but leaves
                    // the shift ended and saved locally.
                    App.Shift(false);
                    App.Sync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка связи с сервером: " + ex.Message, "Проходная",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Refreshes after failures too, since a step may have partly succeeded.
            ShowState();
        }

        void ShowState()
        {
            server.Visible = App.NeedEnroll;
            if (App.NeedEnroll)
            {
                info.Text = "Введите адрес сервера учёта:";
                act.Text = "Подключить";
            }
            else if (!App.Cfg.ConsentOk)
            {
                info.Text = "Учитываются приход, уход и время работы за компьютером; данные уходят на сервер учёта.";
                act.Text = "Согласен";
            }
            else
            {
                // Locked because Today may add an entry while Tracker writes Worked on another
                // thread.
                lock (App.Usage)
                {
                    Day d = App.Today;
                    // For example, Worked 3725 is shown as 01:02:05.
                    info.Text = "Сегодня\nприход: " + d.Start + "\nуход: " + d.End
                        + "\nотработано: " + TimeSpan.FromSeconds(d.Worked);
                }
                act.Text = App.Usage.OnShift ? "Закончить смену" : "Начать смену";
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are cancelled, so closes for other reasons, such as
            // Windows shutting down, go through.
            if (!forGood && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        public void ShowMe()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        public void CloseForGood()
        {
            forGood = true;
            // Hides the tray icon before closing so that no stale icon remains.
            tray.Visible = false;
            Close();
        }
    }
}
