/*
 * Runs xUnit tests against a Python stub server. Stub starts server.py on a free loopback port and
 * passes it a temp file, which the tests read to see what the server stored. It also points
 * XDG_DATA_HOME at a fresh directory. Closed is a port that was claimed and then released, used as
 * an address where nothing listens. Each test resets App.Cfg and App.Usage in its constructor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Prohodnaya;
using Xunit;

// заглушка сервера и пустой каталог данных
public class Stub : IDisposable
{
    public static string Data = Path.GetTempFileName(), Url = Address(), Closed = Address();
    Process server;

    public Stub()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data + "-data");
        server = Run("python3", "server.py " + new Uri(Url).Port + " " + Data);
        // The stub's first output line serves as a ready signal before tests send requests.
        server.StandardOutput.ReadLine();
    }

    static string Address()
    {
        // Port 0 lets the OS pick a free port; once stopped, nothing listens there unless it is
        // reused.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
        l.Stop();
        return url;
    }

    public static Process Run(string program, string args)
    {
        return Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    public void Dispose() { server.Kill(); }
}

public class Tests : IClassFixture<Stub>
{
    public Tests()
    {
        App.Cfg = new Config();
        App.Usage = new Usage();
    }

    [Fact]
    public void WindowEnrollsCountsAndSends()
    {
        MainForm form = new MainForm();
        form.Show();
        Button act = (Button)form.Controls[2];
        form.Controls[1].Text = Stub.Url;
        // The three clicks enroll, consent and start the shift; the two ticks make Worked 2, and
        // the fourth click ends the shift and syncs.
        act.PerformClick();
        act.PerformClick();
        act.PerformClick();
        Tracker.Tick();
        Tracker.Tick();
        act.PerformClick();
        App.Sync();
        form.CloseForGood();
        string held = File.ReadAllText(Stub.Data);
        Prohodnaya.Day d = App.Today;
        Assert.Contains(Environment.MachineName, held);
        // Checks that the server stored today's day exactly as serialized, with Worked 2.
        Assert.Contains("{\"Start\": \"" + d.Start + "\", \"End\": \"" + d.End + "\", \"Worked\": 2}", held);
        Assert.NotEqual("", d.End);
    }

    [Fact]
    public void EnrollFailsOnWrongAddress()
    {
        Assert.ThrowsAny<Exception>(delegate { App.Enroll(""); });
        // Nothing listens at Closed, so the request throws and NeedEnroll stays true.
        Assert.Throws<WebException>(delegate { App.Enroll(Stub.Closed); });
        Assert.True(App.NeedEnroll);
    }

    [Fact]
    public void TickCountsOnlyOnShiftWithConsentUnlocked()
    {
        // Each of the three ticks is stopped by a different condition: no consent, Locked, then
        // off shift.
        App.Usage.OnShift = true;
        Tracker.Tick();
        App.Cfg.ConsentOk = true;
        Tracker.Locked = true;
        Tracker.Tick();
        Tracker.Locked = false;
        App.Usage.OnShift = false;
        Tracker.Tick();
        Assert.Equal(0, App.Today.Worked);
    }

    [Fact]
    public void SyncWithUnknownTokenKeepsSent()
    {
        App.Cfg.Server = Stub.Url;
        App.Cfg.Token = "чужой";
        App.Usage.Sent = "2026-01-01";
        // The stub rejects an unknown token, so Sync throws before Sent is changed.
        Assert.Throws<WebException>(delegate { App.Sync(); });
        Assert.Equal("2026-01-01", App.Usage.Sent);
    }

    [Fact]
    public void LoadGivesBackSavedUsage()
    {
        App.Usage.OnShift = true;
        App.Today.Worked = 5;
        App.SaveUsage();
        App.Usage = new Usage();
        App.Load();
        Assert.True(App.Usage.OnShift);
        Assert.Equal(5, App.Today.Worked);
    }

    [Fact]
    public void ClosingHidesAndCloseForGoodCloses()
    {
        MainForm form = new MainForm();
        form.Show();
        form.Close();
        Assert.False(form.Visible || form.IsDisposed);
        form.CloseForGood();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void SelfTestExitCodeCountsFailures()
    {
        foreach (string server in new string[] { Stub.Url, Stub.Closed })
        {
            // The data-folder check passes, so the exit code is 0 with the stub and 1 with the
            // closed port.
            Process p = Stub.Run("mono", "Prohodnaya.exe /selftest " + server);
            p.WaitForExit();
            Assert.Equal(server == Stub.Url ? 0 : 1, p.ExitCode);
        }
    }
}
