using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using OsmanlicaKlavye.Core;
using Xunit;

namespace OsmanlicaKlavye.Tests;

/// <summary>Updater against an appcast served on 127.0.0.1; the program runs as 1.0.0.</summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Enclosures are picked by sparkle:os for this process's architecture; OtherOs marks ones that
    /// must be skipped.
    /// </summary>
    static readonly string Os = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "windows-arm64" : "windows-x64";
    static readonly string OtherOs = Os == "windows-x64" ? "windows-arm64" : "windows-x64";
    /// <summary>
    /// A well-formed 64-byte value that matches none of the served files.
    /// </summary>
    static readonly string BadSignature = Convert.ToBase64String(new byte[64]);

    readonly HttpListener http = new();
    readonly string root;
    string feed = "";

    public UpdaterTests()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped so HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        http.Prefixes.Add(root);
        http.Start();
        _ = Task.Run(Serve);
        // The Updater reads its feed URL from Settings, so this points it at the local listener
        // until Dispose.
        Settings.Set(Keys.UpdateFeedUrl, root + "appcast.xml");
    }

    async Task Serve()
    {
        try
        {
            while (true)
            {
                var c = await http.GetContextAsync();
                // Every other path serves "not signed", the same content the Verify test rejects.
                var body = Encoding.UTF8.GetBytes(c.Request.Url!.AbsolutePath == "/appcast.xml" ? feed : "not signed");
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        }
        catch (Exception) { /* listener closed */ }
    }

    public void Dispose()
    {
        http.Close();
        Settings.Remove(Keys.UpdateFeedUrl);
        Settings.Remove(Keys.TestUpdates);
    }

    static string Item(string version, string? channel, params string[] systems) =>
        $"<item><sparkle:shortVersionString>{version}</sparkle:shortVersionString>" +
        (channel is null ? "" : $"<sparkle:channel>{channel}</sparkle:channel>") +
        string.Concat(systems.Select(os =>
            $"<enclosure url=\"http://127.0.0.1/{version}-{os}.exe\" sparkle:os=\"{os}\" sparkle:edSignature=\"{BadSignature}\"/>")) +
        "</item>";

    [Fact]
    public async Task FindNewer_PicksHighestNewerItemForThisOsAndChannel()
    {
        feed = "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
               Item("0.9.0", null, Os) + Item("1.0.0", null, Os) + Item("1.2.0", null, Os, OtherOs) +
               Item("1.1.0", null, Os) + Item("1.5.0", null, OtherOs) + Item("1.3.0", Updater.TestChannel, Os) +
               "</channel></rss>";

        // 0.9.0 and 1.0.0 are not newer, 1.5.0 is for the other OS and 1.3.0 is on the test
        // channel, so 1.2.0 wins even though 1.1.0 comes after it.
        var release = await Updater.Shared.FindNewer();
        Assert.Equal(new Version(1, 2, 0), release!.Version);
        Assert.Equal($"http://127.0.0.1/1.2.0-{Os}.exe", release.Url);

        // With TestUpdates on, test-channel items count too.
        Settings.Set(Keys.TestUpdates, true);
        Assert.Equal(new Version(1, 3, 0), (await Updater.Shared.FindNewer())!.Version);

        feed = "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
               Item("1.0.0", null, Os) + Item("2.0.0", null, OtherOs) + "</channel></rss>";
        // An equal version and a newer one for the other OS both give null.
        Assert.Null(await Updater.Shared.FindNewer());
    }

    [Fact]
    public void Verify_RejectsSignatureThatDoesNotMatch()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "not signed");
        Assert.False(Updater.Verify(BadSignature, file));
        // An empty signature is rejected too, not thrown on.
        Assert.False(Updater.Verify("", file));
        File.Delete(file);
    }

    [Fact]
    public async Task Download_OfUnsignedFileThrowsAndRecordsNothing()
    {
        // Cleared first so the check below shows that Download wrote nothing.
        Settings.Remove("pendingUpdate");
        // The URL points at the local listener, which serves "not signed" for setup.exe.
        var release = new Updater.Release(new Version(9, 9, 9), root + "setup.exe", 0, null, BadSignature, null);

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Shared.Download(release));
        Assert.Equal("İndirilen güncellemenin imzası doğrulanamadı.", ex.Message);
        Assert.False(Settings.Has("pendingUpdate"));
        Assert.False(File.Exists(Path.Combine(Settings.SupportDir, "Updates", "OsmanlicaKlavye-9.9.9.exe")));
    }
}
