using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The real launcher window, built from a launcher.json in the test's base directory, with the
// game client stand-in in its Client folder and the stand-in servers on loopback.
public class WindowTests
{
    static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
    static readonly int Port = PatchTests.FreePort();
    static readonly System.Net.HttpListener Patches = StandInServers.Patches(Path.Combine(Home, "release"), Port);

    static LauncherConfig Config()
    {
        return new LauncherConfig
        {
            clientDirectory = "Client", manifestUrl = "http://127.0.0.1:" + Port + "/manifest.json", websiteUrl = "http://127.0.0.1:" + Port + "/",
            launchGateName = "Local\\BradaNexFantaLaunchPrimary1", gameHost = "127.0.0.1",
            clientExeSha256 = PatchEngine.Hash(Path.Combine(Home, "Client", "FantaTennis.exe"))
        };
    }

    static BradanexLauncher Open(LauncherConfig config)
    {
        File.WriteAllText(Path.Combine(Home, "launcher.json"), PatchEngine.Json.Serialize(config));
        // The form installs its own synchronization context, as under Application.Run.
        SynchronizationContext.SetSynchronizationContext(null);
        var form = new BradanexLauncher();
        form.Show();
        return form;
    }

    static Control Find(Form form, Func<string, bool> text)
    {
        var deadline = DateTime.Now.AddSeconds(20);
        while (true)
        {
            var found = form.Controls.Cast<Control>().FirstOrDefault(c => text(c.Text));
            if (found != null) return found;
            Assert.True(DateTime.Now < deadline, "the window never showed the expected text");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void OpensWithItsBanner()
    {
        using (var form = Open(Config()))
        {
            Assert.True(form.Visible);
            Assert.Contains(form.Controls.Cast<Control>(), c => c is PictureBox);
        }
    }

    [Theory]
    [InlineData("gate")]
    [InlineData("manifest")]
    [InlineData("website")]
    [InlineData("host")]
    public void RefusesSettingsOutsideTheAllowedSet(string setting)
    {
        var config = Config();
        if (setting == "gate") config.launchGateName = "Local\\OtherGate";
        if (setting == "manifest") config.manifestUrl = "http://patch.example/manifest.json";
        if (setting == "website") config.websiteUrl = "http://www.example/";
        if (setting == "host") config.gameHost = "10.0.0.1";
        var error = Record.Exception(() => Open(config).Dispose());
        Assert.True(error is IOException || error is InvalidDataException, "not refused: " + error);
    }

    [Fact]
    public void PatchCheckReachesReadyToPlay()
    {
        using (var form = Open(Config()))
        {
            Find(form, t => t == "แพตช์เวอร์ชัน 1.0.1 · พร้อมเล่น");
            Assert.True(Find(form, t => t.StartsWith("เข้าเกม")).Enabled);
        }
    }

    [Fact]
    public void ClientWithAnotherHashIsNotPlayable()
    {
        var config = Config();
        config.clientExeSha256 = new string('0', 64);
        using (var form = Open(config))
        {
            Find(form, t => t == "ยังไม่พร้อมเข้าเกม: โฟลเดอร์ Client ไม่ตรงกับชุดที่ตั้งไว้ใน launcher.json");
            Assert.False(Find(form, t => t.StartsWith("เข้าเกม")).Enabled);
        }
    }

    [Fact]
    public void FailedCheckEndsQuietlyWhenTheErrorLogCannotBeWritten()
    {
        var config = Config();
        config.clientExeSha256 = new string('0', 64);
        // A folder in the log's place makes the log write fail, as in an install folder the user cannot write.
        var log = Path.Combine(Home, "launcher-last-error.log");
        File.Delete(log);
        Directory.CreateDirectory(log);
        try
        {
            using (var form = Open(config))
            {
                Find(form, t => t == "ตรวจแพตช์ไม่สำเร็จ");
                var check = (Task)typeof(BradanexLauncher).GetMethod("UpdatePatch", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                while (!check.IsCompleted) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.Null(check.Exception);
            }
        }
        finally { Directory.Delete(log); }
    }

    [Fact]
    public void ServerLabelFollowsTheGameServer()
    {
        var game = StandInServers.Game(5894);
        using (var form = Open(Config()))
        {
            Find(form, t => t == "● เซิร์ฟเวอร์พร้อมใช้งาน");
            game.Stop();
            Find(form, t => t == "○ เซิร์ฟเวอร์ยังไม่เปิด");
        }
    }

    [Fact]
    public void PlayStartsOneGameClient()
    {
        var game = StandInServers.Game(5894);
        try
        {
            using (var form = Open(Config()))
            {
                var play = (Button)Find(form, t => t.StartsWith("เข้าเกม"));
                Find(form, t => t.EndsWith("พร้อมเล่น"));
                play.PerformClick();
                Find(form, t => t.StartsWith("เรียกเปิดเกมแล้ว"));
                Thread.Sleep(1000);
                Assert.Single(Process.GetProcessesByName("FantaTennis"));
            }
        }
        finally
        {
            game.Stop();
            foreach (var process in Process.GetProcessesByName("FantaTennis")) process.Kill();
        }
    }

    [Fact]
    public void WebsiteButtonHandsTheUrlToShellExecute()
    {
        using (var form = Open(Config()))
        {
            // Mono cannot open a URL with shell-execute and says so; Windows opens the browser.
            Assert.Throws<Win32Exception>(() => ((Button)Find(form, t => t == "สมัครไอดี / เว็บไซต์")).PerformClick());
        }
    }
}
