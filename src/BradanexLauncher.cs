/*
 * A fixed-size Windows Forms launcher window that reads launcher.json beside the executable,
 * checks it against allowed values, and builds its controls in code. On first show, and from the
 * re-check button, it verifies the client executable's hash, reads and applies a patch manifest on
 * a worker thread, and enables Play only after that succeeds. A five-second timer probes the game
 * host over TCP and updates the server label. Launching re-verifies the client, counts running
 * game processes, probes the server again, and holds a named event handle so that a second
 * launcher using the same gate name is refused meanwhile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

public class BradanexLauncher : Form {
    string home, client;
    LauncherConfig config;
    Label status, version, server;
    ProgressBar progress;
    Button play, check;
    Image banner;
    /// <summary>
    /// busy is set while UpdatePatch runs and blocks closing; ready is set only after a successful
    /// patch and drives play.Enabled; polling skips overlapping server probes; launching blocks
    /// patching and repeat launches until the launch sequence ends.
    /// </summary>
    bool busy, ready, polling, launching;
    Color dark = Color.FromArgb(13,30,42), accent = Color.FromArgb(239,205,133), muted = Color.FromArgb(157,183,187);
    public BradanexLauncher(){
        home = AppDomain.CurrentDomain.BaseDirectory;
        Text="Fanta Tennis by BradaNex | Launcher 1.0"; ClientSize=new Size(940,650); FormBorderStyle=FormBorderStyle.FixedSingle;
        MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; BackColor=dark; ForeColor=Color.White; ShowIcon=false; Font=new Font("Leelawadee UI",11); DoubleBuffered=true;
        // Any missing file, bad JSON or rejected value throws here, so the form is never created;
        // the gate name must be one of two fixed names, and an empty game host becomes loopback.
        config = PatchEngine.Json.Deserialize<LauncherConfig>(File.ReadAllText(Path.Combine(home,"launcher.json"), System.Text.Encoding.UTF8));
        if(config.launchGateName!="Local\\BradaNexFantaLaunchPrimary1" && config.launchGateName!="Local\\BradaNexFantaLaunchSecond1") throw new IOException("การตั้งค่า Launcher ไม่ตรงกับ Client ชุดนี้");
        // Resolved against the launcher folder, e.g. home C:\L\ with clientDirectory Game gives
        // C:\L\Game.
        client = Path.GetFullPath(Path.Combine(home, config.clientDirectory));
        PatchEngine.ValidateEndpoint(new Uri(config.manifestUrl));
        PatchEngine.ValidateWebsiteEndpoint(new Uri(config.websiteUrl));
        if(string.IsNullOrEmpty(config.gameHost)) config.gameHost="127.0.0.1";
        if(config.gameHost!="127.0.0.1" && config.gameHost!="gameserver.example") throw new IOException("ปลายทางเกมไม่ตรงกับชุดที่อนุญาต");

        var head = LabelAt("FANTA TENNIS  by BradaNex",24,14,540,35,18,accent);
        head.Font=new Font("Leelawadee UI",18,FontStyle.Bold);
        LabelAt("PATCH & PLAY  /  VERSION 1.0",660,22,255,25,9,muted);
        string p=Path.Combine(home,"banner.jpg");
        // Kept in a field so Dispose can release it, since Image.FromFile keeps the file open
        // while the image lives.
        if(File.Exists(p)){ banner=Image.FromFile(p); var box=new PictureBox{Image=banner,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(8,44,53),Bounds=new Rectangle(0,62,940,330)}; Controls.Add(box); }
        version=LabelAt("กำลังตรวจเวอร์ชันแพตช์…",26,410,575,28,13,accent);
        server=LabelAt("กำลังตรวจเซิร์ฟเวอร์…",650,411,264,28,10,muted); server.TextAlign=ContentAlignment.MiddleRight;
        status=LabelAt("เตรียมตรวจสอบไฟล์เกม",26,451,882,47,11,Color.White);
        progress=new ProgressBar(); progress.SetBounds(26,505,888,12); progress.Maximum=100; Controls.Add(progress);
        LabelAt(config.allowSecondClient ? "CLIENT หน้าต่างที่สอง · ตรวจแพตช์ก่อนเปิดเกม" : "CLIENT หลัก · ตรวจแพตช์ก่อนเปิดเกม",26,530,550,23,9,muted);
        check=ButtonAt("ตรวจแพตช์ใหม่",26,577,155,44,Color.FromArgb(37,63,75),Color.White);
        var website=ButtonAt("สมัครไอดี / เว็บไซต์",192,577,175,44,Color.FromArgb(37,63,75),Color.White);
        play=ButtonAt("เข้าเกม  →",662,568,252,57,accent,dark); play.Font=new Font("Leelawadee UI",17,FontStyle.Bold); play.Enabled=false;
        check.Click += async(s,e)=>await UpdatePatch();
        website.Click += (s,e)=>Process.Start(new ProcessStartInfo(config.websiteUrl){UseShellExecute=true});
        play.Click += (s,e)=>LaunchGame();
        // The first patch check starts once the window is visible; the busy and launching guards
        // in UpdatePatch stop it overlapping a button click.
        Shown += async(s,e)=>await UpdatePatch();
        FormClosing += (s,e)=>{ if(busy){ e.Cancel=true; MessageBox.Show("รอให้อัปเดตเสร็จก่อนปิด Launcher ครับ"); } };
        // Ticks run on the UI thread; if a probe is still running, PollServer returns at once.
        var heartbeat=new System.Windows.Forms.Timer{Interval=5000}; heartbeat.Tick+=async(s,e)=>await PollServer(); heartbeat.Start();
    }
    Label LabelAt(string text,int x,int y,int w,int h,int size,Color color){ var l=new Label{Text=text,Bounds=new Rectangle(x,y,w,h),ForeColor=color,Font=new Font("Leelawadee UI",size)}; Controls.Add(l); return l; }
    Button ButtonAt(string text,int x,int y,int w,int h,Color bg,Color fg){ var b=new Button{Text=text,Bounds=new Rectangle(x,y,w,h),BackColor=bg,ForeColor=fg,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand}; b.FlatAppearance.BorderSize=0; Controls.Add(b); return b; }
    /// <summary>
    /// Requires the exe to exist, the configured digest to pass IsDigest, and the computed hash to
    /// equal it, then runs NoLinks on the client folder; called before both patching and launching.
    /// </summary>
    void VerifyClient(){ string exe=Path.Combine(client,"FantaTennis.exe"); if(!File.Exists(exe) || !PatchEngine.IsDigest(config.clientExeSha256) || PatchEngine.Hash(exe)!=config.clientExeSha256) throw new IOException("โฟลเดอร์ Client ไม่ตรงกับชุดที่ตั้งไว้ใน launcher.json"); PatchEngine.NoLinks(client); }
    async Task UpdatePatch(){
        if(busy || launching) return;
        busy=true; ready=false; play.Enabled=false; check.Enabled=false; progress.Value=0; status.Text="กำลังเชื่อมต่อเซิร์ฟเวอร์แพตช์…";
        try {
            VerifyClient();
            // Created on the UI thread, so reports are marshalled back and may touch controls;
            // percent is clamped because ProgressBar throws outside 0..100, e.g. 105 shows as 100.
            var notify=new Progress<PatchProgress>(p=>{ progress.Value=Math.Min(100,Math.Max(0,p.percent)); status.Text=p.text; });
            // The cast is needed because Progress<T> implements Report explicitly.
            var result=await Task.Run(()=>{ var u=new Uri(config.manifestUrl); var m=PatchEngine.ReadManifest(u); return PatchEngine.Apply(client,u,m,p=>((IProgress<PatchProgress>)notify).Report(p),null); });
            ready=true; version.Text="แพตช์เวอร์ชัน "+result.version+" · พร้อมเล่น"; progress.Value=100;
            status.Text=result.changed==0?"ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว ไม่ต้องดาวน์โหลดเพิ่ม":"อัปเดตเรียบร้อย "+result.changed+" ไฟล์ · สำรองของเดิมไว้แล้ว";
        } catch(Exception e){ status.Text="ยังไม่พร้อมเข้าเกม: "+e.Message; version.Text="ตรวจแพตช์ไม่สำเร็จ"; try { File.WriteAllText(Path.Combine(home,"launcher-last-error.log"),e.Message,System.Text.Encoding.UTF8); } catch { } } finally { busy=false; check.Enabled=true; play.Enabled=ready; }
        await PollServer();
    }
    /// <summary>
    /// Waits at most 1.5 seconds for a connection; a timeout or any exception counts as down. Uses
    /// the same port as the launch check.
    /// </summary>
    async Task PollServer(){ if(polling) return; polling=true; bool up=await Task.Run(()=>{ try { using(var t=new TcpClient()){ var r=t.BeginConnect(config.gameHost,5894,null,null); if(!r.AsyncWaitHandle.WaitOne(1500)) return false; t.EndConnect(r); return true; } } catch { return false; } }); server.Text=up?"● เซิร์ฟเวอร์พร้อมใช้งาน":"○ เซิร์ฟเวอร์ยังไม่เปิด"; server.ForeColor=up?Color.FromArgb(111,214,166):muted; polling=false; }
    async void LaunchGame(){
        try{
            if(!ready || busy || launching) return;
            VerifyClient(); int running=Process.GetProcessesByName("FantaTennis").Length;
            // With allowSecondClient false, no game process may be running; with it true, exactly
            // one must be, so two running is refused.
            if((!config.allowSecondClient && running!=0) || (config.allowSecondClient && running!=1)) throw new IOException(config.allowSecondClient ? "เปิดเกมหลักหนึ่งหน้าต่างก่อน แล้วจึงเปิดตัวที่สองครับ" : "เกมเปิดอยู่แล้ว เปิดตัวที่สองผ่าน Launcher ในโฟลเดอร์ตัวที่สองได้ครับ");
            // A 4-second connection test that stops the launch before the gate is taken.
            using(var tcp=new TcpClient()){ var wait=tcp.BeginConnect(config.gameHost,5894,null,null); if(!wait.AsyncWaitHandle.WaitOne(4000)) throw new IOException("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ กรุณาตรวจพอร์ตหรือรอเซิร์ฟเวอร์เปิด"); tcp.EndConnect(wait); }
            // owner is false when a handle with this name already exists in the session, meaning
            // another launch is pending; the handle stays open through the 45-second delay,
            // blocking others for that window.
            launching=true; play.Enabled=false; check.Enabled=false; bool owner; using(var gate=new EventWaitHandle(true,EventResetMode.AutoReset,config.launchGateName,out owner)){ if(!owner) throw new IOException("มีคำขอเปิดเกมอยู่แล้ว กรุณารอสักครู่");
            var startInfo=new ProcessStartInfo(Path.Combine(client,"FantaTennis.exe")); startInfo.WorkingDirectory=client; startInfo.UseShellExecute=true; Process.Start(startInfo);
            status.Text="เรียกเปิดเกมแล้ว · สิทธิ์เปิดใช้ได้หนึ่งครั้ง หาก Windows ขออนุญาตให้จัดการตามปกติครับ"; await Task.Delay(45000); }
        }catch(Exception e){ MessageBox.Show(e.Message,"Fanta Tennis by BradaNex",MessageBoxButtons.OK,MessageBoxIcon.Asterisk); } finally { launching=false; if(!IsDisposed){ play.Enabled=ready; check.Enabled=true; } }
    }
    protected override void Dispose(bool disposing){ if(disposing && banner!=null) banner.Dispose(); base.Dispose(disposing); }
}
