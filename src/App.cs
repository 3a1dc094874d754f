/*
 * Keeps the program's settings and a per-day shift record, saves both as JSON through Store, and
 * talks to the accounting server over HTTP. A client first enrolls to get a token and then records
 * consent. After that, Shift stamps arrival and departure times on today's record while Tracker
 * adds worked seconds. Sync posts the days not yet sent along with the token, and it moves
 * Usage.Sent forward only after the post returns. Usage is shared between threads and is guarded
 * by locking the Usage object itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Prohodnaya
{
    class Config
    {
        public string Server;
        public string Token;
        public bool ConsentOk;
    }

    class Day
    {
        public string Start = "";
        public string End = "";
        /// <summary>
        /// Seconds counted while on shift, one per Tracker tick, and shown through
        /// TimeSpan.FromSeconds.
        /// </summary>
        public int Worked;
    }

    class Usage
    {
        public bool OnShift;
        /// <summary>
        /// Date key of the last successful sync; while empty, the ordinal comparison in Sync
        /// includes every stored day.
        /// </summary>
        public string Sent = "";
        public Dictionary<string, Day> Days = new Dictionary<string, Day>();
    }

    // Usage меняется и сохраняется под lock (App.Usage)
    static class App
    {
        public static Config Cfg = new Config();
        /// <summary>
        /// Locks are taken on this instance, so replacing it (as Load and the tests do) also
        /// replaces the lock object.
        /// </summary>
        public static Usage Usage = new Usage();

        public static bool NeedEnroll { get { return string.IsNullOrEmpty(Cfg.Token); } }

        public static Day Today
        {
            get
            {
                // The local date in yyyy-MM-dd form sorts as a string in date order, which Sync's
                // ordinal comparison relies on.
                string key = DateTime.Now.ToString("yyyy-MM-dd");
                Day d;
                // Reading creates and stores an empty Day for a new date, so even a read changes
                // Days; callers hold lock(Usage).
                if (!Usage.Days.TryGetValue(key, out d)) Usage.Days[key] = d = new Day();
                return d;
            }
        }

        public static void Load()
        {
            // A missing file yields a fresh default object from Store.Load.
            Cfg = Store.Load<Config>("config.json");
            Usage = Store.Load<Usage>("usage.json");
        }

        public static void SaveUsage()
        {
            // Monitor locks are reentrant, so Shift and Sync can call this while already holding
            // the same lock.
            lock (Usage) Store.Save("usage.json", Usage);
        }

        public static void Enroll(string server)
        {
            if (!server.StartsWith("http")) throw new ArgumentException("адрес должен начинаться с http://");
            if (!server.EndsWith("/")) server += "/";
            Dictionary<string, object> answer = Post(server + "enroll", new Dictionary<string, object> {
                { "user", WindowsIdentity.GetCurrent().Name }, { "pc", Environment.MachineName },
                { "os", Program.OsName() }, { "version", Program.Version } });
            // Server and token are stored only after Post returns, so a failed request leaves
            // NeedEnroll true.
            Cfg.Server = server;
            Cfg.Token = (string)answer["token"];
            Store.Save("config.json", Cfg);
        }

        public static void Consent()
        {
            Cfg.ConsentOk = true;
            Store.Save("config.json", Cfg);
        }

        public static void Shift(bool on)
        {
            lock (Usage)
            {
                Day d = Today;
                string now = DateTime.Now.ToString("HH:mm");
                // Start keeps the day's first arrival across restarts, while End is overwritten by
                // every shift end.
                if (on && d.Start == "") d.Start = now;
                if (!on) d.End = now;
                Usage.OnShift = on;
                SaveUsage();
            }
        }

        public static void Sync()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Dictionary<string, Day> days = new Dictionary<string, Day>();
            lock (Usage)
                foreach (KeyValuePair<string, Day> p in Usage.Days)
                    if (string.CompareOrdinal(p.Key, Usage.Sent) >= 0) days[p.Key] = p.Value;
            // The network call runs outside the lock so Tracker ticks and the window are not held
            // up while waiting.
            Post(Cfg.Server + "usage", new Dictionary<string, object> { { "token", Cfg.Token }, { "days", days } });
            lock (Usage)
            {
                // Uses the date taken before the post, so a sync that crosses midnight still
                // resends the previous day next time.
                Usage.Sent = today;
                SaveUsage();
            }
        }

        public static void SyncLoop()
        {
            while (true)
            {
                // Errors are swallowed and retried a minute later; nothing is sent until a token
                // exists.
                try { if (!NeedEnroll) Sync(); }
                catch { }
                Thread.Sleep(60000);
            }
        }

        static Dictionary<string, object> Post(string url, object body)
        {
            using (WebClient wc = new WebClient())
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The reply must be a JSON object, because Enroll reads its "token" entry.
                return js.Deserialize<Dictionary<string, object>>(wc.UploadString(url, js.Serialize(body)));
            }
        }
    }
}
