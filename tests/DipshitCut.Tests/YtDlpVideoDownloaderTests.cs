/*
 * Tests YtDlpVideoDownloader against a local HttpListener that serves one fixed byte sequence at
 * /clip.mp4 and answers every other path with 404. The constructor starts the listener and the
 * ServeAsync loop. Dispose closes the listener, which ends that loop, and then deletes the
 * per-test cache folder. The tests check that a download lands inside the cache, that a failed
 * download leaves no session folder, and that cleanup removes old marked sessions.
 */
using System.Net;
using System.Net.Sockets;

namespace DipshitCut.Tests;

public sealed class YtDlpVideoDownloaderTests : IDisposable
{
    private static readonly byte[] ClipBytes = [0, 0, 0, 24, 102, 116, 121, 112, 105, 115, 111, 109, 1, 2, 3, 4];
    private readonly string _cacheDirectory = Directory.CreateTempSubdirectory("dipshitcut-downloads-").FullName;
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;

    public YtDlpVideoDownloaderTests()
    {
        // Binding to port 0 lets the operating system pick a free loopback port. The probe is then
        // stopped so HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_cacheDirectory, recursive: true);
    }

    [Fact]
    public async Task DownloadsUrlIntoCacheFolder()
    {
        var downloader = new YtDlpVideoDownloader(_cacheDirectory);
        var statuses = new List<string>();

        string path = await downloader.DownloadAsync(new Uri(_baseUrl + "clip.mp4"), "", statuses.Add, CancellationToken.None);

        // The trailing separator makes sure the file is inside the cache folder and not in a
        // sibling folder whose name starts the same way.
        Assert.StartsWith(_cacheDirectory + Path.DirectorySeparatorChar, path);
        Assert.Equal(ClipBytes, File.ReadAllBytes(path));
        Assert.NotEmpty(statuses);
    }

    [Fact]
    public async Task MissingUrlThrowsYtDlpFailure()
    {
        var downloader = new YtDlpVideoDownloader(_cacheDirectory);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => downloader.DownloadAsync(new Uri(_baseUrl + "missing.mp4"), "", _ => { }, CancellationToken.None));

        Assert.StartsWith("yt-dlp failed: ", error.Message);
        // After a failure, no session folder may remain in the cache.
        Assert.Empty(Directory.EnumerateDirectories(_cacheDirectory));
    }

    [Fact]
    public void CleanupDeletesOldSessionsButKeepsOpenFile()
    {
        string oldVideo = CreateMarkedSession("old", TimeSpan.FromDays(2));
        string keptVideo = CreateMarkedSession("kept", TimeSpan.FromDays(2));
        string recentVideo = CreateMarkedSession("recent", TimeSpan.FromHours(1));

        // Both the old and the kept sessions are two days old, so only the path passed in saves
        // the second one. The one-hour-old session stays because it is too recent.
        new YtDlpVideoDownloader(_cacheDirectory).CleanupOldDownloads(keptVideo);

        Assert.False(Directory.Exists(Path.GetDirectoryName(oldVideo)));
        Assert.True(File.Exists(keptVideo));
        Assert.True(File.Exists(recentVideo));
    }

    /// <summary>
    /// Builds a session folder that holds a video and a marker file naming that video. Only the
    /// marker's last-write time is moved back by age; the video file stays new.
    /// </summary>
    private string CreateMarkedSession(string name, TimeSpan age)
    {
        string session = Directory.CreateDirectory(Path.Combine(_cacheDirectory, name)).FullName;
        string video = Path.Combine(session, name + ".mp4");
        File.WriteAllBytes(video, ClipBytes);
        string marker = Path.Combine(session, ".dipshitcut-download");
        File.WriteAllText(marker, name + ".mp4");
        File.SetLastWriteTimeUtc(marker, DateTime.UtcNow - age);
        return video;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            if (context.Request.Url?.AbsolutePath == "/clip.mp4")
            {
                context.Response.ContentType = "video/mp4";
                context.Response.ContentLength64 = ClipBytes.Length;
                // HEAD requests get the length header but no body.
                if (context.Request.HttpMethod != "HEAD")
                {
                    await context.Response.OutputStream.WriteAsync(ClipBytes);
                }
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }
}
