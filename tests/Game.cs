/*
 * Test fixtures for the plug-in. Game makes a throwaway game folder, writes the plug-in's config
 * into it, then starts a Host and loads the plug-in assembly. Tests then drive frames with
 * RunUntil, which polls MessageHud's shown list, read live settings through Setting, and check
 * clips with Ffmpeg. Server is an HttpMessageHandler that records each multipart post and answers
 * through a reply function, usually one built with Answer. Parallel test runs are turned off
 * because the loader's plug-in list and MessageHud.instance are static.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ValheimDiscordGifs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A game folder with the plug-in loaded in the stand-in host, as the start does.</summary>
internal sealed class Game : IDisposable
{
    /// <summary>Short windows (1 s before, 1 s after), Debian's ffmpeg and clips in the game folder.</summary>
    public const string Quick = "[02 - GIF]\nSecondsBeforeDeath = 1\nSecondsAfterDeath = 1\n[03 - Discord]\nCooldownSeconds = 3\n"
        + "[04 - Arquivos]\nFfmpegPath = /usr/bin/ffmpeg\nClipsDirectory = {dir}/clips\n";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "gifs-" + Guid.NewGuid().ToString("N"));
    public readonly Host Host;

    /// <summary>
    /// The config is written first because BaseUnityPlugin's constructor reads an existing .cfg as
    /// soon as the plug-in is created.
    /// </summary>
    public Game(string settings = Quick, bool batchMode = false, bool admin = true, bool asyncReadback = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        // {dir} becomes this game's folder, so Quick's clips land in Clips.
        File.WriteAllText(Cfg, settings.Replace("{dir}", Dir));
        Host = new Host(Dir, batchMode, admin, asyncReadback);
        Host.Load(typeof(Plugin).Assembly.Location);
    }

    public string Cfg { get { return Path.Combine(Dir, "BepInEx", "config", Plugin.Id + ".cfg"); } }
    public string Clips { get { return Path.Combine(Dir, "clips"); } }
    public string[] Gifs { get { return Directory.Exists(Clips) ? Directory.GetFiles(Clips, "*.gif") : new string[0]; } }

    public int Shown(string text)
    {
        lock (MessageHud.instance.shown) { return MessageHud.instance.shown.Count(m => m.Contains(text)); }
    }

    /// <summary>Runs frames until the HUD has shown the text count times.</summary>
    public void RunUntil(string text, int count = 1, double seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        // Frames run until the text has been shown count times or the wall-clock limit passes, and
        // the assert then lists every message the HUD showed.
        while (Shown(text) < count && clock.Elapsed.TotalSeconds < seconds) { Host.Run(0.1); }
        Assert.True(Shown(text) >= count, "HUD never showed: " + text + " | " + string.Join(" | ", MessageHud.instance.shown));
    }

    public T Setting<T>(string section, string key, T fallback)
    { return BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Id].Instance.Config.Bind(section, key, fallback).Value; }

    public void Dispose() { if (!Host.Quitting) { Host.Quit(); } }

    /// <summary>Runs Debian's ffmpeg and returns what it writes to stdout.</summary>
    public static byte[] Ffmpeg(string arguments)
    {
        var start = new ProcessStartInfo("ffmpeg", "-v error " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(start))
        using (var output = new MemoryStream())
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the process.
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output.ToArray();
        }
    }
}

/// <summary>Answers each request in place of a server; multipart posts are read as they are sent.</summary>
internal sealed class Server : HttpMessageHandler
{
    public readonly System.Collections.Generic.List<string[]> Posts = new System.Collections.Generic.List<string[]>();
    private readonly Func<HttpRequestMessage, HttpResponseMessage> reply;

    public Server(Func<HttpRequestMessage, HttpResponseMessage> reply) { this.reply = reply; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var form = request.Content as MultipartFormDataContent;
        if (form != null)
        {
            // Parts are keyed by their form name with the quotes trimmed. A repeated name throws,
            // and a post that lacks payload_json or files[0] throws at the lookups below.
            var parts = form.ToDictionary(p => p.Headers.ContentDisposition.Name.Trim('"'));
            Posts.Add(new[] { request.RequestUri.AbsoluteUri, await parts["payload_json"].ReadAsStringAsync(),
                parts["files[0]"].Headers.ContentDisposition.FileName.Trim('"'), parts["files[0]"].Headers.ContentType.MediaType,
                (await parts["files[0]"].ReadAsByteArrayAsync()).Length.ToString() });
        }
        // Every request, multipart or not, gets the reply function's answer.
        return reply(request);
    }

    public static HttpResponseMessage Answer(HttpStatusCode code, byte[] body = null)
    { return new HttpResponseMessage(code) { Content = new ByteArrayContent(body ?? new byte[0]) }; }
}
