using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// PatchEngine against the stand-in patch server, on a temporary client folder.
public class PatchTests
{
    const string Release = "{'product':'BradaNex-FantaTennis','version':'1.0.2','files':[F]}";
    readonly string client = Temp(), release = Temp();

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string Temp()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // Puts the content into the release folder, where the stand-in serves it by hash, and returns that hash.
    string Publish(string text)
    {
        string path = Path.Combine(release, "file" + text.GetHashCode());
        File.WriteAllText(path, text);
        return PatchEngine.Hash(path);
    }

    // Publishes the manifest text, with [F] standing for the entries of the files given as
    // "path=content" or "path=content=accepted older content", and returns its URL.
    Uri Serve(string manifest, params string[] files)
    {
        var entries = files.Select(f => f.Split('=')).Select(f =>
            "{'path':'" + f[0] + "','size':" + f[1].Length + ",'sha256':'" + Publish(f[1]) + "','acceptedBeforeSha256':[" + (f.Length > 2 ? "'" + Publish(f[2]) + "'" : "") + "]}");
        File.WriteAllText(Path.Combine(release, "manifest.json"), manifest.Replace("[F]", "[" + string.Join(",", entries) + "]").Replace('\'', '"'));
        int port = FreePort();
        StandInServers.Patches(release, port);
        return new Uri("http://127.0.0.1:" + port + "/manifest.json");
    }

    PatchResult Update(Uri url, Func<bool> gameRunning = null)
    {
        return PatchEngine.Apply(client, url, PatchEngine.ReadManifest(url), p => { }, gameRunning ?? (() => false));
    }

    string Read(string path) { return File.ReadAllText(Path.Combine(client, path)); }

    void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.Combine(client, "Res"));
        File.WriteAllText(Path.Combine(client, path), text);
    }

    [Fact]
    public void InstallsThenFindsNothingToDo()
    {
        var url = Serve(Release, "Res/Sound.ini=music", "Res/Court.dat=court");
        Assert.Equal(2, Update(url).changed);
        Assert.Equal("music", Read("Res/Sound.ini"));
        Assert.Equal("court", Read("Res/Court.dat"));
        Assert.Contains("\"version\":\"1.0.2\"", Read(".bradanex-update/last-update.json"));
        Assert.Equal(0, Update(url).changed);
    }

    [Fact]
    public void ReplacesAnAcceptedOlderFileAndKeepsItsBackup()
    {
        Write("Res/Sound.ini", "old");
        var result = Update(Serve(Release, "Res/Sound.ini=new=old"));
        Assert.Equal("new", Read("Res/Sound.ini"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(result.backup, "Res", "Sound.ini")));
    }

    [Fact]
    public void RefusesALocallyEditedFile()
    {
        Write("Res/Sound.ini", "edited");
        Assert.Throws<IOException>(() => Update(Serve(Release, "Res/Sound.ini=new=old", "Res/Court.dat=court")));
        Assert.Equal("edited", Read("Res/Sound.ini"));
        Assert.False(File.Exists(Path.Combine(client, "Res", "Court.dat")));
    }

    [Fact]
    public void RefusesAManifestChangedAfterSigning()
    {
        var url = Serve(Release, "Res/Sound.ini=music");
        File.AppendAllText(Path.Combine(release, "manifest.json"), " ");
        Assert.Throws<InvalidDataException>(() => PatchEngine.ReadManifest(url));
    }

    [Fact]
    public void RefusesToSwapWhileTheGameRuns()
    {
        Assert.Throws<IOException>(() => Update(Serve(Release, "Res/Sound.ini=music"), () => true));
        Assert.False(Directory.Exists(Path.Combine(client, "Res")));
    }

    [Fact]
    public void RollsBackWhenAFileChangesDuringTheUpdate()
    {
        Write("Res/Court.dat", "old");
        int checks = 0;
        // The second running-game check comes after the downloads, just before the swap.
        Assert.Throws<IOException>(() => Update(Serve(Release, "Res/Court.dat=new=old", "Res/Sound.ini=music"),
            () => { if (++checks == 2) Write("Res/Sound.ini", "edited"); return false; }));
        Assert.Equal("old", Read("Res/Court.dat"));
        Assert.Equal("edited", Read("Res/Sound.ini"));
    }

    [Theory]
    [InlineData("{'product':'Other','version':'1.0.2','files':[F]}", "Res/Sound.ini=music")]
    [InlineData("{'product':'BradaNex-FantaTennis','version':'1.0','files':[F]}", "Res/Sound.ini=music")]
    [InlineData(Release)]
    [InlineData(Release, "Res/Sound.ini=music", "res/sound.ini=drums")]
    [InlineData(Release, "Res/Sound.ini=")]
    public void RefusesManifestsOutsideTheRules(string manifest, params string[] files)
    {
        Assert.Throws<InvalidDataException>(() => PatchEngine.ReadManifest(Serve(manifest, files)));
    }

    [Theory]
    [InlineData("Data/a.ini")]
    [InlineData("Res\\a.ini")]
    [InlineData("Res/a:b.ini")]
    [InlineData("Res/../a.ini")]
    [InlineData("Res//a.ini")]
    [InlineData("Res/a.ini.")]
    [InlineData("Res/nul.dat")]
    [InlineData("Res/a.exe")]
    public void RefusesUnsafePatchPaths(string path)
    {
        Assert.Throws<InvalidDataException>(() => PatchEngine.ValidateRelative(path));
    }

    [Theory]
    [InlineData("../outside.ini")]
    [InlineData("../ClientX/a.ini")]
    public void KeepsFilesUnderTheClientFolder(string relative)
    {
        string root = Path.Combine(client, "Client");
        Assert.Throws<InvalidDataException>(() => PatchEngine.Under(root, relative));
    }

    [Theory]
    [InlineData("http://patch.example/manifest.json")]
    [InlineData("ftp://127.0.0.1/manifest.json")]
    [InlineData("https://user:pass@patch.example/manifest.json")]
    [InlineData("https://patch.example/manifest.json#top")]
    public void RefusesEndpointsOutsideHttpsAndLoopback(string url)
    {
        Assert.Throws<InvalidDataException>(() => PatchEngine.ValidateEndpoint(new Uri(url)));
    }
}
