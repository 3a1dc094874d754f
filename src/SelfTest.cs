/*
 * Runs command-line diagnostics. It loads the settings, writes and deletes a file in the data
 * folder, prints the OS and program version, and then fetches the server address from the argument
 * or the saved config. Each check prints its outcome and counts 1 if it throws, so the exit code
 * ranges from 0 to 2.
 */
using System;
using System.IO;
using System.Net;

namespace Prohodnaya
{
    // код выхода — число неудачных проверок
    static class SelfTest
    {
        public static void Run(string server)
        {
            App.Load();
            int failed = Check("каталог данных " + Store.Dir, delegate
            {
                Store.Save("selftest.json", Program.Version);
                File.Delete(Path.Combine(Store.Dir, "selftest.json"));
            });
            Console.WriteLine("ОС: " + Program.OsName() + "; версия программы " + Program.Version);
            // An explicit argument wins; null falls back to the saved address.
            server = server ?? App.Cfg.Server;
            if (string.IsNullOrEmpty(server)) Console.WriteLine("сервер учёта: адрес не задан");
            else failed += Check("сервер учёта " + server, delegate
            {
                // A plain GET passes on any successful response; WebClient throws for an error
                // status or an unreachable host.
                using (WebClient wc = new WebClient()) wc.DownloadString(server);
            });
            Environment.ExitCode = failed;
        }

        static int Check(string what, Action check)
        {
            try
            {
                check();
                Console.WriteLine(what + ": в порядке");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(what + ": ОШИБКА: " + ex.Message);
                return 1;
            }
        }
    }
}
