/*
 * Runs the launcher form as one instance per install folder, keyed by a named mutex built from a
 * hash of the lowercased base directory; later starts show a message and exit.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class LauncherProgram
{
    [STAThread]
    public static void Main()
    {
        string uniqueSource = AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant();
        string hash;
        // The first 20 hex characters of the SHA-256 digest give a short name that differs per
        // folder.
        using (var sha = SHA256.Create()) { hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(uniqueSource))).Replace("-", "").Substring(0, 20); }
        bool created;
        // The Local\ prefix limits the mutex to the current session; the using block holds it
        // until the form closes.
        using (var mutex = new Mutex(true, @"Local\BradaNexFantaLauncher_" + hash, out created))
        {
            if (!created) { MessageBox.Show("Launcher เปิดอยู่แล้วครับ"); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new BradanexLauncher()); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "เปิด Launcher ไม่สำเร็จ"); }
        }
    }
}
