using System.Reflection;
using LormeLio;
using Xunit;

namespace Kartoteka.Tests;

// Each test gets a temporary pack root: serwer/ (the stand-in server's build output) and dane/.
public sealed class ServerHostTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("kartoteka-pack-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates dane/ on first use. Later calls return the existing folder.
    /// </summary>
    private string Dane() => Directory.CreateDirectory(Path.Combine(_root, "dane")).FullName;

    private void InstallServer()
    {
        // The source folder comes from the assembly's StubServerDir metadata, and Single throws if
        // that key is absent or repeated.
        string from = typeof(ServerHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "StubServerDir").Value!;
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(_root, "serwer", Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
    }

    [Fact]
    public async Task StartServesDashboardRestartsAndDisposes()
    {
        InstallServer();
        File.WriteAllText(Path.Combine(Dane(), "kartoteka.json"), "{\"karty\":[{\"tytul\":\"Pan Tadeusz\"}]}");
        using var server = new ServerHost(_root);

        string url = server.Start();
        Assert.StartsWith("http://127.0.0.1:", url);
        Assert.True(Net.Healthy(url, 2500));
        Assert.True(server.IsAlive);
        using (var http = new HttpClient())
            Assert.Contains("Pan Tadeusz", await http.GetStringAsync(url + "pulpit/"));

        int oldPid = server.HostProcessId;
        string again = server.Restart();
        // The URL is unchanged because Restart reuses the port, which is free again after Stop.
        Assert.Equal(url, again);
        Assert.True(Net.Healthy(again, 2500));
        Assert.NotEqual(oldPid, server.HostProcessId);

        server.Dispose();
        Assert.False(server.IsAlive);
        Assert.Equal(0, server.HostProcessId);
        Assert.False(Net.Healthy(again, 2500));
    }

    [Fact]
    public void StartWithoutServerProgramThrows()
    {
        using var server = new ServerHost(_root);

        // serwer/ is never filled, so starting the server program fails.
        Assert.ThrowsAny<Exception>(() => server.Start());
        Assert.False(server.IsAlive);
    }

    [Fact]
    public void SaveInProgressWhileTmpFileExists()
    {
        string tmp = Path.Combine(Dane(), "kartoteka.json.tmp");
        // dane/ now exists but holds no .tmp file yet.
        Assert.False(SaveGuard.SaveInProgress(_root));

        File.WriteAllText(tmp, "{}");
        Assert.True(SaveGuard.SaveInProgress(_root));
    }
}
