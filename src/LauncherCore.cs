/*
 * Downloads a signed patch manifest, checks it, and brings game data files under a client folder
 * up to the listed hashes. ReadManifest fetches the manifest and its detached ".sig", verifies an
 * RSA signature with an embedded public key, then validates every entry. Apply hashes each target,
 * picks the files that need changing, downloads them by hash into a per-run staging folder and
 * verifies them, then swaps them in with backups and rolls back applied files if a later step
 * throws. ValidateRelative, Under and NoLinks keep each path inside the root and away from reparse
 * points. Fetch is the only network path and enforces the endpoint rules and size caps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public class LauncherConfig
{
    public string clientDirectory;
    public string manifestUrl;
    public string websiteUrl;
    public string clientExeSha256;
    public string launchGateName;
    public bool allowSecondClient;
    public string gameHost;
}

/// <summary>
/// One manifest entry: path is a forward-slash relative path under Res/, sha256 is both the wanted
/// content hash and the download key, and acceptedBeforeSha256 lists the existing-file hashes that
/// may be overwritten.
/// </summary>
public class PatchEntry
{
    public string path;
    public long size;
    public string sha256;
    /// <summary>
    /// An empty array means only a missing file, or one already at sha256, is accepted;
    /// ReadManifest rejects null.
    /// </summary>
    public string[] acceptedBeforeSha256;
}

public class PatchManifest
{
    public string product;
    public string version;
    public PatchEntry[] files;
}

public class PatchProgress
{
    public int percent;
    public string text;
    public PatchProgress(int p, string t) { percent = p; text = t; }
}

/// <summary>
/// changed counts the replaced or created files; backup stays null when nothing needed changing.
/// </summary>
public class PatchResult
{
    public string version;
    public int changed;
    public string backup;
}

public static class PatchEngine
{
    /// <summary>
    /// The 1 MiB JSON limit matches the download cap that ReadManifest passes to Fetch.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

    static PatchEngine()
    {
        // This process-wide setting is made in the static constructor, so TLS 1.2 is chosen before
        // the first Fetch; it replaces any other protocol value for the whole process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    public static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var input = File.OpenRead(path))
        {
            byte[] digest = sha.ComputeHash(input);
            // The hash is returned as lowercase hex to match the format that IsDigest requires.
            return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Needs exactly 64 lowercase hex characters, so uppercase digests in a manifest are rejected
    /// rather than compared against Hash output.
    /// </summary>
    public static bool IsDigest(string text)
    {
        return text != null && Regex.IsMatch(text, "^[0-9a-f]{64}$");
    }

    public static void ValidateEndpoint(Uri url)
    {
        // The host comparison is literal, so other loopback forms such as [::1] fall under the
        // https rule.
        bool loopback = url.Host == "127.0.0.1" || url.Host == "localhost";
        // Plain http passes only for loopback; user info and fragments are refused whatever the
        // scheme.
        if (!url.IsAbsoluteUri || url.UserInfo.Length > 0 || url.Fragment.Length > 0 ||
            (url.Scheme != "https" && !(url.Scheme == "http" && loopback)))
        {
            throw new InvalidDataException("ใช้ปลายทาง HTTPS หรือ HTTP ภายในเครื่องเท่านั้น");
        }
    }

    public static void ValidateWebsiteEndpoint(Uri url)
    {
        ValidateEndpoint(url);
    }

    public static byte[] Fetch(Uri url, long maximum, Action<long, long> progress)
    {
        ValidateEndpoint(url);
        var request = (HttpWebRequest)WebRequest.Create(url);
        // With redirects off, a 3xx answer comes back as a response whose status is not OK, so the
        // check below throws instead of following it.
        request.AllowAutoRedirect = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        request.UserAgent = "BradaNex-FantaTennis-Launcher/1.0";
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            // ContentLength is -1 when the server sends none, which passes here; the read loop
            // still enforces the cap as bytes arrive.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum)
            {
                throw new InvalidDataException("ข้อมูลแพตช์ไม่ถูกต้อง");
            }
            using (Stream source = response.GetResponseStream())
            using (var output = new MemoryStream())
            {
                var buffer = new byte[65536];
                int read;
                long total = 0;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // The total is checked before the chunk is kept, so the result never exceeds
                    // maximum.
                    if (total > maximum) throw new InvalidDataException("ไฟล์เกินขนาดที่กำหนด");
                    output.Write(buffer, 0, read);
                    if (progress != null) progress(total, response.ContentLength);
                }
                return output.ToArray();
            }
        }
    }

    public static PatchManifest ReadManifest(Uri url)
    {
        byte[] data = Fetch(url, 1048576, null);
        // The signature is the manifest URL with ".sig" appended, read as base64 text of at most
        // 4096 bytes.
        byte[] signature = Convert.FromBase64String(Encoding.ASCII.GetString(Fetch(new Uri(url.AbsoluteUri + ".sig"), 4096, null)).Trim());
        // The signature covers the raw bytes and is checked before any JSON parsing.
        VerifySignature(data, signature);
        PatchManifest manifest = Json.Deserialize<PatchManifest>(Encoding.UTF8.GetString(data));
        // Version must be three dot-separated numbers, e.g. "1.4.12", and the entry count must lie
        // between 1 and 2000.
        if (manifest == null || manifest.product != "BradaNex-FantaTennis" || manifest.files == null || manifest.files.Length == 0 || manifest.files.Length > 2000 || manifest.version == null || !Regex.IsMatch(manifest.version, @"^[0-9]+\.[0-9]+\.[0-9]+$"))
        {
            throw new InvalidDataException("รูปแบบรายการแพตช์ไม่ถูกต้อง");
        }
        // Case-insensitive like Windows paths, so "Res/a.dat" and "RES/A.DAT" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (PatchEntry file in manifest.files)
        {
            if (!IsDigest(file.sha256) || file.size <= 0 || file.size > 67108864 ||
                file.acceptedBeforeSha256 == null || file.acceptedBeforeSha256.Any(item => !IsDigest(item)))
            {
                throw new InvalidDataException("รายการไฟล์แพตช์ไม่ถูกต้อง");
            }
            ValidateRelative(file.path);
            if (!seen.Add(file.path)) throw new InvalidDataException("พบชื่อไฟล์แพตช์ซ้ำ");
            total += file.size;
        }
        // Each file may be up to 64 MiB, but the sum is capped at 256 MiB: five 60 MiB files total
        // 300 MiB and are rejected even though each passes.
        if (total > 268435456) throw new InvalidDataException("แพตช์เกินขนาดที่รองรับ");
        return manifest;
    }

    public static void VerifySignature(byte[] data, byte[] signature)
    {
        using (var rsa = new RSACryptoServiceProvider())
        {
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("publickey.xml")))
            {
                rsa.FromXmlString(reader.ReadToEnd());
            }
            // RSACryptoServiceProvider verifies PKCS#1 v1.5 signatures over a SHA-256 hash of the
            // data.
            if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature))
            {
                throw new InvalidDataException("ลายเซ็นแพตช์ไม่ถูกต้อง จึงยังไม่เปลี่ยนไฟล์เกม");
            }
        }
    }

    public static void ValidateRelative(string path)
    {
        // Refusing backslashes and colons keeps paths forward-slash only and rules out drive
        // letters and alternate data streams.
        if (string.IsNullOrEmpty(path) || !path.StartsWith("Res/", StringComparison.Ordinal) || path.Contains("\\") || path.Contains(":"))
        {
            throw new InvalidDataException("พาธไฟล์ไม่ปลอดภัย");
        }
        string[] parts = path.Split('/');
        // A segment must be non-empty, not "." or "..", free of trailing spaces or dots that
        // Windows strips, free of invalid filename characters, and not a device name such as
        // "nul.dat" or "COM1".
        bool badPart = parts.Any(p =>
            p.Length == 0 || p == "." || p == ".." || p.TrimEnd(' ', '.') != p || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Regex.IsMatch(p, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase));
        if (badPart) throw new InvalidDataException("พาธไฟล์ไม่ปลอดภัย");
        // Only these data extensions pass, so "Res/x.exe" or "Res/x.dll" is rejected.
        string[] extensions = { ".res", ".dat", ".jpg", ".png", ".bmp", ".ini", ".set", ".tex", ".emg" };
        if (!extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
        {
            throw new InvalidDataException("แพตช์นี้ไม่ใช่ไฟล์ข้อมูลเกมที่รองรับ");
        }
    }

    /// <summary>
    /// Walks from the path up to the drive root and throws at the first existing element that is a
    /// reparse point such as a symlink or junction; missing elements are skipped, so a file not yet
    /// created can be checked.
    /// </summary>
    public static void NoLinks(string path)
    {
        string item = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(item))
        {
            if ((File.Exists(item) || Directory.Exists(item)) &&
                (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("พบลิงก์โฟลเดอร์ กรุณาใช้โฟลเดอร์ Client จริง");
            }
            string parent = Path.GetDirectoryName(item);
            if (parent == item) return;
            item = parent;
        }
    }

    public static string Under(string root, string relative)
    {
        // The trailing separator stops a sibling such as C:\Game2 from matching root C:\Game.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ไฟล์อยู่นอกโฟลเดอร์เกม");
        }
        NoLinks(full);
        return full;
    }

    public static bool GameRunning()
    {
        return Process.GetProcessesByName("FantaTennis").Length > 0;
    }

    public static PatchResult Apply(string root, Uri url, PatchManifest manifest, Action<PatchProgress> report, Func<bool> gameRunning = null)
    {
        // The running check can be injected and defaults to a lookup by process name.
        Func<bool> isGameRunning = gameRunning ?? GameRunning;
        NoLinks(root);
        var changed = new List<PatchEntry>();
        var before = new Dictionary<string, string>();
        int done = 0;
        foreach (PatchEntry file in manifest.files)
        {
            ValidateRelative(file.path);
            string target = Under(root, file.path);
            if (Directory.Exists(target)) throw new IOException("ตำแหน่งไฟล์เป็นโฟลเดอร์: " + file.path);
            // A null hash means the file is absent, and an absent file is always queued for
            // creation.
            string current = File.Exists(target) ? Hash(target) : null;
            // The pre-patch hash is kept so the swap phase can detect edits made during download.
            before[file.path] = current;
            if (current != file.sha256)
            {
                if (current != null && !file.acceptedBeforeSha256.Contains(current))
                {
                    throw new IOException("ไฟล์นี้ต่างจากรุ่นที่รองรับ จึงยังไม่ทับ: " + file.path);
                }
                changed.Add(file);
            }
            // Percent uses integer division: entry 3 of 8 gives 300 / 8 = 37.
            report(new PatchProgress((++done) * 100 / manifest.files.Length, "ตรวจไฟล์ " + done + " / " + manifest.files.Length));
        }
        // Returns before the game check and before creating any folders, with backup left null.
        if (changed.Count == 0) return new PatchResult { version = manifest.version, changed = 0 };
        if (isGameRunning()) throw new IOException("กรุณาปิดเกมทั้งสองหน้าต่างก่อนลงแพตช์");

        // The timestamp plus GUID gives each run its own staging and backup folders, so the
        // non-overwriting backup copy cannot meet an earlier run's files.
        string id = manifest.version + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
        string staging = Under(root, ".bradanex-update/staging/" + id);
        Directory.CreateDirectory(staging);
        string backup = Under(root, ".bradanex-update/backups/" + id);
        long total = changed.Sum(x => x.size), completedBytes = 0;
        foreach (PatchEntry file in changed)
        {
            string target = Under(staging, file.path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            long previous = completedBytes;
            // The relative URI resolves against the manifest's folder, e.g. .../v1/manifest.json
            // gives .../v1/files/<hash>; the cap is the declared size.
            byte[] data = Fetch(new Uri(url, "files/" + file.sha256), file.size, (current, length) =>
                report(new PatchProgress((int)((previous + current) * 100 / total), "ดาวน์โหลด " + file.path)));
            // Fetch only caps from above, so a short body is caught here.
            if (data.LongLength != file.size) throw new InvalidDataException("ขนาดไฟล์ดาวน์โหลดไม่ครบ: " + file.path);
            File.WriteAllBytes(target, data);
            if (Hash(target) != file.sha256) throw new InvalidDataException("ตรวจไฟล์ไม่ผ่าน: " + file.path);
            completedBytes += file.size;
        }
        var applied = new List<PatchEntry>();
        try
        {
            // The game is checked again just before files are touched, since downloads can take
            // long.
            if (isGameRunning()) throw new IOException("เกมเปิดอยู่ กรุณาปิดก่อนลงแพตช์");
            foreach (PatchEntry file in changed)
            {
                string target = Under(root, file.path), source = Under(staging, file.path), old = Under(backup, file.path);
                string current = File.Exists(target) ? Hash(target) : null;
                // Re-hashing against the earlier hash stops the swap if the file changed since the
                // check.
                if (current != before[file.path]) throw new IOException("ไฟล์เปลี่ยนระหว่างอัปเดต: " + file.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (current != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(old));
                    // The backup is copied before File.Replace moves the staged file over the
                    // target.
                    File.Copy(target, old, false);
                    File.Replace(source, target, null);
                }
                else File.Move(source, target);
                applied.Add(file);
            }
            foreach (PatchEntry file in changed)
            {
                // Every changed file is re-hashed after all swaps, before the record is written.
                if (Hash(Under(root, file.path)) != file.sha256) throw new IOException("ตรวจหลังติดตั้งไม่ผ่าน");
            }
            File.WriteAllText(Under(root, ".bradanex-update/last-update.json"),
                Json.Serialize(new { version = manifest.version, files = changed.Select(x => x.path).ToArray(), backup }),
                Encoding.UTF8);
        }
        catch
        {
            // Undoes only the files already swapped, newest first; a file whose content no longer
            // matches the new hash stops the rollback with an error naming the backup folder.
            foreach (PatchEntry file in applied.AsEnumerable().Reverse())
            {
                string target = Under(root, file.path), old = Under(backup, file.path);
                if (Hash(target) != file.sha256) throw new IOException("ไฟล์ถูกแก้ระหว่างย้อนกลับ กรุณาตรวจสำเนาสำรอง: " + backup);
                // Files that did not exist before are deleted; replaced ones are restored from the
                // backup.
                if (before[file.path] == null) File.Delete(target); else File.Copy(old, target, true);
            }
            // After rollback the original exception is rethrown to the caller.
            throw;
        }
        return new PatchResult { version = manifest.version, changed = changed.Count, backup = backup };
    }
}
