/*
 * Routes command-line switches to uninstall or self-test, and otherwise allows one instance per
 * logon session through a named mutex. A copy started anywhere but InstalledPath copies itself
 * into Store.Dir and relaunches from there. The installed copy re-registers autostart and
 * uninstall entries, loads App state, feeds session lock events into Tracker.Locked, starts the
 * tracking and sync threads, and runs MainForm. A second instance signals a named event instead of
 * starting, and a listener thread turns that signal into form.ShowMe on the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Prohodnaya
{
    static class Program
    {
        public const string Version = "1.0";
        const string Title = "Проходная (учёт рабочего времени)";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProhodnayaWindows";
        /// <summary>
        /// Stays null until Main creates the window, and Quit then exits the process directly.
        /// </summary>
        static MainForm form;
        /// <summary>
        /// Held in a static field so the owned mutex stays reachable for the life of the process.
        /// </summary>
        static Mutex single;

        public static string ExePath { get { return Application.ExecutablePath; } }
        static string InstalledPath { get { return Path.Combine(Store.Dir, "Prohodnaya.exe"); } }

        [STAThread]
        static void Main(string[] args)
        {
            // /uninstall may appear at any position and is checked before the mutex, so it works
            // while another instance is running; /selftest counts only as the first argument.
            if (Array.Exists(args, (string a) => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))) { Uninstall(); return; }
            if (args.Length > 0 && args[0].Equals("/selftest", StringComparison.OrdinalIgnoreCase))
            {
                SelfTest.Run(args.Length > 1 ? args[1] : null);
                return;
            }

            bool created;
            // The Local\ prefix scopes the name to the logon session, and initiallyOwned makes
            // this process the owner at once.
            single = new Mutex(true, @"Local\ProhodnayaWindows", out created);
            if (!created)
            {
                // The first instance creates this event only late in Main, so OpenExisting can
                // throw during its startup and the request is silently dropped.
                try { EventWaitHandle.OpenExisting(@"Local\ProhodnayaWindowsShow").Set(); }
                catch { }
                return;
            }

            // Both paths go through GetFullPath and a case-insensitive compare, so a relative or
            // differently cased launch of the installed copy still counts as installed.
            if (!string.Equals(Path.GetFullPath(ExePath), Path.GetFullPath(InstalledPath), StringComparison.OrdinalIgnoreCase))
            {
                if (Install())
                {
                    // The mutex must be released before starting the copy, or the new process
                    // would see it held, only signal the show event and exit.
                    single.ReleaseMutex();
                    single.Close();
                    Process.Start(InstalledPath);
                    return;
                }
            }
            else
            {
                Register();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            App.Load();
            // Lock and disconnect set Locked, and unlock and connect clear it; other reasons leave
            // it unchanged.
            SystemEvents.SessionSwitch += delegate (object s, SessionSwitchEventArgs e)
            {
                if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.RemoteDisconnect
                    || e.Reason == SessionSwitchReason.ConsoleDisconnect) Tracker.Locked = true;
                if (e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.RemoteConnect
                    || e.Reason == SessionSwitchReason.ConsoleConnect) Tracker.Locked = false;
            };
            new Thread(Tracker.Run) { IsBackground = true, Name = "учёт" }.Start();
            new Thread(App.SyncLoop) { IsBackground = true, Name = "обмен" }.Start();

            form = new MainForm();
            // With auto-reset, each Set by a second instance wakes the WaitOne below exactly once.
            EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ProhodnayaWindowsShow");
            new Thread(delegate ()
            {
                while (true)
                {
                    show.WaitOne();
                    // BeginInvoke throws before the window handle exists or after disposal, and
                    // the exception is swallowed.
                    try { form.BeginInvoke((Action)form.ShowMe); }
                    catch { }
                }
            }) { IsBackground = true }.Start();

            bool auto = Array.Exists(args, (string a) => a.Equals("/autostart", StringComparison.OrdinalIgnoreCase));
            // The window starts hidden only on autostart with no enrollment pending and consent
            // given, and otherwise stays visible for the user to act. Opacity 0 keeps it from
            // flashing before Hide runs in Shown.
            if (auto && !App.NeedEnroll && App.Cfg.ConsentOk)
            {
                form.Opacity = 0; form.Shown += delegate { form.Hide(); form.Opacity = 1; };
            }
            Application.Run(form);
            App.SaveUsage();
        }

        public static void Quit()
        {
            App.SaveUsage();
            if (form != null)
            {
                // If the form can no longer take the call, the process exits at once, and usage
                // has already been saved.
                try { form.BeginInvoke((Action)form.CloseForGood); }
                catch { Environment.Exit(0); }
            }
            else Environment.Exit(0);
        }

        static bool Install()
        {
            try
            {
                Directory.CreateDirectory(Store.Dir);
                // Overwriting lets a newer build replace the installed copy. Any failure is
                // reported and returns false, so Main goes on running from the current location.
                File.Copy(ExePath, InstalledPath, true);
                Register();
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Проходная.lnk"));
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Проходная.lnk"));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось установить программу: " + ex.Message, "Проходная",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        static void Register()
        {
            try
            {
                // The path is quoted so spaces in Store.Dir survive, and /autostart tells Main to
                // start hidden.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    k.SetValue("Prohodnaya", "\"" + InstalledPath + "\" /autostart");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey))
                {
                    k.SetValue("DisplayName", Title);
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", "ООО «Пример»");
                    k.SetValue("DisplayIcon", InstalledPath);
                    k.SetValue("InstallLocation", Store.Dir);
                    k.SetValue("UninstallString", "\"" + InstalledPath + "\" /uninstall");
                    // Stored as DWORD 1, these hide Modify and Repair for the entry in the
                    // installed programs list.
                    k.SetValue("NoModify", 1);
                    k.SetValue("NoRepair", 1);
                }
            }
            catch { }
        }

        static void Shortcut(string lnk)
        {
            try
            {
                // Late-bound COM creates the shortcut, and any failure just leaves that shortcut
                // missing.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(t);
                dynamic shortcut = shell.CreateShortcut(lnk);
                shortcut.TargetPath = InstalledPath;
                shortcut.WorkingDirectory = Store.Dir;
                shortcut.Description = Title;
                shortcut.Save();
            }
            catch { }
        }

        static void Uninstall()
        {
            if (MessageBox.Show("Удалить программу «Проходная»?\n\nЕсли смена идёт, сначала закончите её: после удаления отметить уход с этого компьютера будет нечем.",
                    "Проходная", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                // Passing false to DeleteValue means a missing value causes no exception.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (k != null) k.DeleteValue("Prohodnaya", false);
            }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); }
            catch { }
            foreach (string lnk in new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Проходная.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Проходная.lnk") })
                try { File.Delete(lnk); }
                catch { }

            // программа выполняется из своего каталога — удалить её саму
            try
            {
                // Other running instances are killed so nothing holds files in Store.Dir, and the
                // current process is skipped.
                foreach (Process p in Process.GetProcessesByName("Prohodnaya"))
                    if (p.Id != Process.GetCurrentProcess().Id) { try { p.Kill(); } catch { } }
                MessageBox.Show("Программа удалена.", "Проходная");
                string script = Path.Combine(Path.GetTempPath(), "prohodnaya-uninstall.cmd");
                // The ping with three echoes waits about two seconds so this process can exit. The
                // script then deletes Store.Dir and then itself through %~f0.
                File.WriteAllText(script,
                    "@echo off\r\nping -n 3 127.0.0.1 >nul\r\nrmdir /s /q \"" + Store.Dir + "\"\r\ndel \"%~f0\"\r\n");
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
            }
            catch { }
        }

        public static string OsName()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = Convert.ToString(k.GetValue("ProductName"));
                    // DisplayVersion is preferred, with ReleaseId as the fallback when it is
                    // absent.
                    string ver = Convert.ToString(k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId"));
                    string build = Convert.ToString(k.GetValue("CurrentBuild"));
                    // On builds 22000 and later the ProductName still says Windows 10, so build
                    // 22631 is reported as Windows 11.
                    int b; if (int.TryParse(build, out b) && b >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    // Trim drops the trailing space when ver and build are empty.
                    return (name + " " + ver + " (" + build + ") · " + Environment.MachineName).Trim();
                }
            }
            catch { return Environment.OSVersion.ToString(); }
        }
    }
}
