/*
 * Adds one second to today's Worked for each tick while on shift, with consent given and the
 * session not Locked, and saves once a minute.
 */
using System.Threading;

namespace Prohodnaya
{
    static class Tracker
    {
        public static volatile bool Locked;

        public static void Run()
        {
            while (true)
            {
                Thread.Sleep(1000);
                Tick();
            }
        }

        public static void Tick()
        {
            if (Locked || !App.Cfg.ConsentOk) return;
            lock (App.Usage)
            {
                if (!App.Usage.OnShift) return;
                Day d = App.Today;
                d.Worked++;
                // Saves at 60, 120 and so on, so at most 59 counted seconds exist only in memory.
                if (d.Worked % 60 == 0) App.SaveUsage();
            }
        }
    }
}
