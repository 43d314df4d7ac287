// Stand-ins for the maker's patch server and the game's server, for running the launcher on this
// machine. The patch server serves a release folder over HTTP on 127.0.0.1: manifest.json as
// stored, manifest.json.sig (Base64 RSA PKCS#1 v1.5 SHA-256 signature of the manifest, made with
// privatekey.xml when the server starts, as a release is signed when it is published) and
// files/<sha256> (the release file with that content); anything else is 404. The game server
// accepts TCP on 127.0.0.1 and closes each connection.
// Usage: mono StandInServers.exe <release folder> <http port>  (the game server takes port 5894)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class StandInServers
{
    public static void Main(string[] args)
    {
        Patches(args[0], int.Parse(args[1]));
        Game(5894);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Patches(string release, int port)
    {
        string manifest = Path.Combine(release, "manifest.json");
        string signature;
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "privatekey.xml")));
            signature = Convert.ToBase64String(rsa.SignData(File.ReadAllBytes(manifest), CryptoConfig.MapNameToOID("SHA256")));
        }
        var files = Directory.GetFiles(release, "*", SearchOption.AllDirectories).Where(f => f != manifest)
            .GroupBy(PatchEngine.Hash).ToDictionary(g => "/files/" + g.Key, g => g.First());
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath, file;
                byte[] body = path == "/manifest.json" ? File.ReadAllBytes(manifest)
                    : path == "/manifest.json.sig" ? Encoding.ASCII.GetBytes(signature)
                    : files.TryGetValue(path, out file) ? File.ReadAllBytes(file) : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    public static TcpListener Game(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            try { while (true) listener.AcceptTcpClient().Close(); } catch (Exception) { }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
