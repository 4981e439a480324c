/*
 * Runs GifExporter and CodecInstaller against a Server handler that records each request and
 * builds each reply through a callback. This lets Discord answers such as 413, 429 and 500, and a
 * zip download with its hash file, be scripted. Export blocks on GifExporter.Run with a message
 * sink and a factory returning that handler. Each test instance gets its own temp folder in dir,
 * used both as the GIF output and as the install target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValheimDiscordGifs;
using Xunit;

/// <summary>The Discord post and the encoder download, through the code's own seams.</summary>
public class Network
{
    private const string Hook = "https://discord.com/api/webhooks/123456/abcdefghijklmnopqrstuvwxyz";
    private readonly string dir = Path.Combine(Path.GetTempPath(), "gifs-" + Guid.NewGuid().ToString("N"));

    /// <summary>One second of noisy 320x240 frames, so a GIF has room to shrink.</summary>
    private GifExportJob Job(string webhook = Hook)
    {
        // A fixed seed makes every run encode the same noise, and random pixels compress poorly,
        // which gives a GIF large enough to shrink.
        var random = new Random(7);
        var frames = Enumerable.Range(0, 10).Select(i =>
        {
            var rgba = new byte[320 * 240 * 4];
            random.NextBytes(rgba);
            // Frame times run from 0 to 0.9 in steps of 0.1, covering the one-second Duration at
            // Fps 10.
            return new GifFrame { Time = i * 0.1, Width = 320, Height = 240, Jpeg = UnityEngine.ImageConversion.EncodeArrayToJPG(
                rgba, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, 320, 240, 0, 90) };
        }).ToArray();
        return new GifExportJob { Frames = frames, Start = 0, Duration = 1, Fps = 10, Limit = 20000000, Flip = true,
            Ffmpeg = "/usr/bin/ffmpeg", OutputDirectory = dir, Webhook = webhook, Player = "Ragnar", Reason = "tecla",
            WebhookName = "Bot", MessageTemplate = "{player} registrou", TimeoutSeconds = 30 };
    }

    private static List<string> Export(GifExportJob job, Server server)
    {
        var messages = new List<string>();
        // The lock guards the list against messages added from other threads, and Wait blocks
        // until the export task ends.
        GifExporter.Run(job, m => { lock (messages) { messages.Add(m); } }, CancellationToken.None, () => server).Wait();
        return messages;
    }

    [Fact]
    public void ClipIsPostedAsPayloadAndGifFile()
    {
        var server = new Server(r => Server.Answer(HttpStatusCode.OK));
        List<string> messages = Export(Job(), server);
        string gif = Directory.GetFiles(dir, "*.gif").Single();
        string[] post = server.Posts.Single();
        // The post goes to the webhook with wait=true appended.
        Assert.Equal(Hook + "?wait=true", post[0]);
        // Mentions are disabled, and {player} in the template becomes the bolded player name.
        Assert.Equal("{\"username\":\"Bot\",\"content\":\"**Ragnar** registrou\",\"allowed_mentions\":{\"parse\":[]}}", post[1]);
        // The remaining fields describe the file part: its name, its content type and a length
        // equal to the saved GIF's.
        Assert.Equal(new[] { Path.GetFileName(gif), "image/gif", new FileInfo(gif).Length.ToString() }, post.Skip(2));
        Assert.StartsWith("GIF enviado ao Discord e salvo no PC", messages.Last());
        // No working folders remain after a successful export.
        Assert.Empty(Directory.GetDirectories(dir));
    }

    [Fact]
    public void TooLargeShrinksOnceAndRetries()
    {
        Server server = null;
        // The callback reads Posts.Count, so the first post gets 413 and later ones get 200. The
        // variable is declared first so the lambda can capture it.
        server = new Server(r => Server.Answer(server.Posts.Count == 1 ? (HttpStatusCode)413 : HttpStatusCode.OK));
        List<string> messages = Export(Job(), server);
        Assert.Equal(2, server.Posts.Count);
        long first = long.Parse(server.Posts[0][4]), second = long.Parse(server.Posts[1][4]);
        // The retry must be at most half the first size, and the GIF kept on disk is the reduced
        // one.
        Assert.True(second <= first / 2, first + " -> " + second);
        Assert.Equal(second, new FileInfo(Directory.GetFiles(dir, "*.gif").Single()).Length);
        Assert.Contains("Discord recusou o tamanho. Reduzindo o mesmo GIF...", messages);
        Assert.StartsWith("GIF enviado", messages.Last());
    }

    [Fact]
    public void RateLimitWaitsRetryAfter()
    {
        Server server = null;
        server = new Server(r =>
        {
            if (server.Posts.Count > 1) { return Server.Answer(HttpStatusCode.OK); }
            var limited = Server.Answer((HttpStatusCode)429);
            // Only the first post is limited, with a Retry-After of 1.5 seconds; the second post
            // succeeds.
            limited.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(1.5));
            return limited;
        });
        var clock = Stopwatch.StartNew();
        List<string> messages = Export(Job(), server);
        Assert.Equal(2, server.Posts.Count);
        // The elapsed time proves the exporter waited the header's delay before posting again.
        Assert.True(clock.Elapsed.TotalSeconds >= 1.5);
        Assert.StartsWith("GIF enviado", messages.Last());
    }

    [Fact]
    public void BadWebhookOrHttpErrorKeepsTheGifAndSaysSo()
    {
        var server = new Server(r => Server.Answer(HttpStatusCode.InternalServerError));
        // A non-Discord host is refused before any request, yet the GIF is still saved locally.
        Assert.StartsWith("Webhook invalido. GIF salvo no PC: ", Export(Job("https://example.com/api/webhooks/1/abcdefghijklmnopqrstuvwxyz"), server).Last());
        Assert.Empty(server.Posts);
        Assert.StartsWith("Discord retornou HTTP 500. GIF salvo no PC: ", Export(Job(), server).Last());
        // Both runs leave their GIF on disk.
        Assert.Equal(2, Directory.GetFiles(dir, "*.gif").Length);
    }

    private static byte[] Zip(string exe)
    {
        using (var memory = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing
            // the archive writes the zip's central directory.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                foreach (var entry in new[] { exe, "ffmpeg-7/LICENSE" })
                {
                    // Writes entry.Length + 3 bytes, exactly the "MZ " prefix plus the path.
                    using (var stream = archive.CreateEntry(entry).Open()) { stream.Write(Encoding.ASCII.GetBytes("MZ " + entry), 0, entry.Length + 3); }
                }
            }
            return memory.ToArray();
        }
    }

    private static string Sha(byte[] data)
    {
        // Produces lower-case hex without dashes, the form a .sha256 file holds.
        using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    }

    private Task Install(byte[] zip, string sha)
    {
        Directory.CreateDirectory(dir);
        // Paths ending in .sha256 get a "hash *name" line, and every other request gets the zip.
        var server = new Server(r => Server.Answer(HttpStatusCode.OK,
            r.RequestUri.AbsolutePath.EndsWith(".sha256") ? Encoding.ASCII.GetBytes(sha + " *ffmpeg.zip\n") : zip));
        return CodecInstaller.Install(new HttpClient(server), dir, s => { }, CancellationToken.None);
    }

    [Fact]
    public async Task EncoderIsDownloadedCheckedAndInstalled()
    {
        byte[] zip = Zip("ffmpeg-7/bin/ffmpeg.exe");
        // The executable under bin is installed flat as ffmpeg.exe, alongside the license and a
        // source note, with no extraction folders left.
        await Install(zip, Sha(zip));
        Assert.Equal("MZ ffmpeg-7/bin/ffmpeg.exe", File.ReadAllText(Path.Combine(dir, "ffmpeg.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "FFmpeg-LICENSE")));
        Assert.Contains("SHA256: " + Sha(zip), File.ReadAllText(Path.Combine(dir, "FFmpeg-origem.txt")));
        Assert.Empty(Directory.GetDirectories(dir));
    }

    [Fact]
    public async Task WrongHashOrMissingEncoderIsRefused()
    {
        byte[] zip = Zip("ffmpeg-7/bin/ffmpeg.exe");
        // A hash of different data must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Install(zip, Sha(new byte[1])));
        // An executable outside a bin folder counts as missing.
        byte[] empty = Zip("ffmpeg-7/ffmpeg.exe");
        await Assert.ThrowsAsync<InvalidDataException>(() => Install(empty, Sha(empty)));
        // Both refusals leave the install folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }
}
