/*
 * Drives the plug-in end to end through a Game fixture. Each fact starts a Game with some config
 * text and feeds its Host timed runs and commands: key presses, deaths, focus changes and window
 * clicks. It then checks the messages shown, the config file written and the GIFs left in the
 * clips folder. GIF contents are inspected by piping them through FFmpeg via Game.Ffmpeg, either
 * as per-frame MD5 lines or as raw RGB bytes of the first frame. Harmony's patch info on
 * Player.OnDeath shows whether the death hook is installed or released.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using ValheimDiscordGifs;
using Xunit;

/// <summary>The jobs of the plug-in, each through the stand-in host as the start joins it.</summary>
public class Jobs
{
    [Fact]
    public void LoadBindsEverySettingPatchesTheDeathAndReleasesOnQuit()
    {
        using (var game = new Game(""))
        {
            string cfg = File.ReadAllText(game.Cfg);
            // Counts lines that begin a key assignment, one per bound setting, so adding or
            // removing a setting must change 29.
            Assert.Equal(29, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("## Webhook do canal. Vazio salva apenas no PC. Nao compartilhe este valor. [Sincronizado pelo servidor; editavel por administradores.]", cfg);
            // The tag line of a description sits directly above its key, so this checks both the
            // tag and the default of 10 together.
            Assert.Contains("[Configuracao local deste jogador.]\nFramesPerSecond = 10", cfg);
            // Binding an already bound section and key returns the existing entry, which exposes
            // the plug-in's own description tags.
            var entry = Chainloader.PluginInfos[Plugin.Id].Instance.Config.Bind("03 - Discord", "WebhookUrl", "");
            var attributes = entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
            Assert.Equal("Webhook do Discord", attributes.DispName);
            Assert.Equal(9, attributes.Order);
            Assert.True(attributes.IsAdminOnly);
            Assert.NotNull(attributes.CustomDrawer);
            // One prefix while loaded and none after Host.Quit shows the patch is removed on quit.
            Assert.Equal(1, DeathPrefixes());
            game.Host.Quit();
            Assert.Equal(0, DeathPrefixes());
        }
    }

    [Fact]
    public void OldLayoutIsMigratedBeforeBindingAndTheOriginalKept()
    {
        // The old layout has six sections, and the Volume key lives in an audio section that the
        // new layout drops.
        const string old = "[01 - Geral]\nCaptureKey = F9\n[02 - Video]\nFlipVertically = false\nFramesPerSecond = 60\n"
            + "[03 - Audio]\nVolume = 3\n[04 - Discord]\nCooldownSeconds = 30\n[05 - Arquivos]\nFfmpegPath = /usr/bin/ffmpeg\n";
        using (var game = new Game(old))
        {
            // The backup must hold the old text unchanged, byte for byte.
            Assert.Equal(old, File.ReadAllText(game.Cfg + ".before-unified-gif.bak"));
            Assert.Equal("F9", game.Setting("01 - Geral", "CaptureKey", new BepInEx.Configuration.KeyboardShortcut()).ToString());
            Assert.False(game.Setting("02 - GIF", "FlipVertically", true));
            // The old value of 60 is not carried over, so the setting reads back as 10.
            Assert.Equal(10, game.Setting("02 - GIF", "FramesPerSecond", 0));
            // Sections are renumbered: Discord moves from 04 to 03 and Arquivos from 05 to 04.
            Assert.Equal(30f, game.Setting("03 - Discord", "CooldownSeconds", 0f));
            Assert.Equal("/usr/bin/ffmpeg", game.Setting("04 - Arquivos", "FfmpegPath", ""));
            Assert.DoesNotContain("Volume", File.ReadAllText(game.Cfg));
        }
    }

    private static int DeathPrefixes()
    {
        // Harmony returns null for a method that was never patched, which counts as zero prefixes.
        var patches = Harmony.GetPatchInfo(typeof(Player).GetMethod("OnDeath"));
        return patches == null ? 0 : patches.Prefixes.Count;
    }

    private static string[] FrameHashes(string gif)
    {
        // framemd5 output has header lines starting with '#' and one line per frame whose last
        // comma field is the hash. Counting the lines gives the frame count, and distinct hashes
        // show the picture changed.
        return System.Text.Encoding.ASCII.GetString(Game.Ffmpeg("-i \"" + gif + "\" -f framemd5 -"))
            .Split('\n').Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(',').Last()).ToArray();
    }

    /// <summary>Mean of one RGB channel over a row of the GIF's first frame (row 0 at the top).</summary>
    private static double Mean(string gif, int row, int channel)
    {
        byte[] rgb = Game.Ffmpeg("-i \"" + gif + "\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -");
        // Width assumes 480 rows. For example, a 640x480 frame is 921600 bytes, and 921600 / 3 /
        // 480 = 640.
        int width = rgb.Length / 3 / 480;
        // Pixel (x, row) starts at byte (row*width + x)*3; channel 0 is red and 2 is blue.
        return Enumerable.Range(0, width).Average(x => rgb[(row * width + x) * 3 + channel]);
    }

    [Fact]
    public void CaptureKeySavesAnUprightChangingGifWithoutTheHud()
    {
        using (var game = new Game())
        {
            // Running 2.5 seconds fills the buffer before the key is pressed.
            game.Host.Run(2.5);
            game.Host.Command("key F8");
            game.RunUntil("GIF salvo no PC");
            string gif = game.Gifs.Single();
            Assert.Matches(@"^\d{8}-\d{6}-\d{3}-[0-9a-f]{6}\.gif$", Path.GetFileName(gif));
            string[] frames = FrameHashes(gif);
            // 20 frames at the default 10 FPS, and the distinct hashes show motion.
            Assert.Equal(20, frames.Length);
            Assert.True(frames.Distinct().Count() > 1);
            // High blue near the top and low blue near the bottom show the frame is upright and no
            // HUD covers the sky.
            Assert.True(Mean(gif, 2, 2) > 150, "sky at the top, no HUD");
            Assert.True(Mean(gif, 477, 2) < 100, "ground at the bottom");
        }
    }

    [Fact]
    public void WithoutHideHudTheScreenIsCapturedWithTheHud()
    {
        // Appending a GIF section to Game.Quick overrides HideHUD for this run only.
        using (var game = new Game(Game.Quick + "[02 - GIF]\nHideHUD = false\n"))
        {
            game.Host.Run(2.5);
            game.Host.Command("key");
            game.RunUntil("GIF salvo no PC");
            // Red above 200 at row 2 means the top rows show the HUD rather than the sky.
            Assert.True(Mean(game.Gifs.Single(), 2, 0) > 200, "HUD strip at the top");
        }
    }

    [Fact]
    public void ClipsAreRefusedOnShortOrFlushedBufferDuringExportAndCooldown()
    {
        using (var game = new Game())
        {
            // 0.3 seconds is too little footage, so the first press is refused.
            game.Host.Run(0.3);
            game.Host.Command("key");
            game.RunUntil("Buffer incompleto");
            game.Host.Run(2.5);
            // Losing focus flushes the buffer, so 0.1 seconds after focus returns the buffer is
            // short again. The 2 passed below waits for the second refusal.
            game.Host.Command("focus off");
            game.Host.Run(0.3);
            game.Host.Command("focus on");
            game.Host.Run(0.1);
            game.Host.Command("key");
            game.RunUntil("Buffer incompleto", 2);
            game.Host.Run(2.5);
            // A second press 0.05 seconds later arrives while the first clip is still exporting.
            game.Host.Command("key");
            game.Host.Run(0.05);
            game.Host.Command("key");
            game.RunUntil("Um clipe ainda esta sendo processado.");
            game.RunUntil("GIF salvo no PC");
            // A press right after the save falls inside the cooldown, so only one GIF exists at
            // the end.
            game.Host.Command("key");
            game.RunUntil("Aguarde o intervalo entre clipes.");
            Assert.Single(game.Gifs);
        }
    }

    [Fact]
    public void DeathWaitsTheSecondsAfterAndSavesTheSpanAroundIt()
    {
        using (var game = new Game())
        {
            game.Host.Run(2);
            game.Host.Command("death");
            // Half a second after death nothing is saved yet, because export waits for the seconds
            // after the death.
            game.Host.Run(0.5);
            Assert.Empty(game.Gifs);
            game.RunUntil("GIF salvo no PC");
            // One second each side at 10 FPS; the span's float ends may round one frame either way.
            Assert.InRange(FrameHashes(game.Gifs.Single()).Length, 19, 21);
        }
    }

    [Fact]
    public void WithoutTheEncoderAtExportTheFramesArePreserved()
    {
        // The FFmpeg path is pointed into the game folder so the binary can be deleted
        // mid-session.
        using (var game = new Game(Game.Quick.Replace("/usr/bin/ffmpeg", "{dir}/ffmpeg")))
        {
            File.Copy("/usr/bin/ffmpeg", Path.Combine(game.Dir, "ffmpeg"));
            game.Host.Run(2.5);
            // The binary is removed in the same command as the key, so it exists at start but is
            // gone by export time.
            game.Host.Command("rm " + Path.Combine(game.Dir, "ffmpeg") + "; key");
            game.RunUntil("FFmpeg ausente. Captura preservada em");
            string pending = Directory.GetDirectories(game.Clips, "pending-*").Single();
            // The pending folder keeps the frames as JPEGs plus a note recording the frame rate.
            Assert.Contains("FPS=10", File.ReadAllText(Path.Combine(pending, "RECUPERAR.txt")));
            Assert.Equal(20, Directory.GetFiles(pending, "frame*.jpg").Length);
            Assert.Empty(game.Gifs);
        }
    }

    [Fact]
    public void GeneratedGifsOlderThanThirtyMinutesAreDeletedAtStart()
    {
        // A private clips folder lets files be placed before the plug-in starts.
        string clips = Path.Combine(Path.GetTempPath(), "gifs-" + Guid.NewGuid().ToString("N"), "clips");
        Directory.CreateDirectory(clips);
        // Two plug-in-named GIFs, one with the -menor suffix, and a user-named one are backdated
        // 31 minutes. names[2] keeps its fresh timestamp.
        string[] names = { "20260101-120000-000-abcdef.gif", "20260101-120000-000-abcdef-menor.gif", "20260101-120000-001-abcdef.gif", "meu-clipe.gif" };
        foreach (string name in names) { File.WriteAllText(Path.Combine(clips, name), "GIF89a"); }
        foreach (string name in names.Where(n => n != names[2])) { File.SetLastWriteTimeUtc(Path.Combine(clips, name), DateTime.UtcNow.AddMinutes(-31)); }
        using (var game = new Game(Game.Quick.Replace("{dir}/clips", clips)))
        {
            game.RunUntil("Limpeza: 2 GIF(s)");
            // Only the two old plug-in-named files go: names[2] stays because it is recent, and
            // meu-clipe stays because of its name.
            Assert.Equal(new[] { names[2], names[3] }, Directory.GetFiles(clips).Select(Path.GetFileName).OrderBy(n => n));
        }
    }

    [Fact]
    public void ConfigWindowPastesOnlyValidWebhooksAndPausesCapture()
    {
        const string valid = "https://discord.com/api/webhooks/123456/abcdefghijklmnopqrstuvwxyz";
        using (var game = new Game())
        {
            game.Host.Command("window open");
            game.Host.Command("clipboard " + valid + "; click Colar");
            game.Host.Run(0.1);
            Assert.Contains("WebhookUrl = " + valid + "\n", File.ReadAllText(game.Cfg));
            // A link to another host is refused and the earlier webhook is kept.
            game.Host.Command("clipboard https://example.com/x; click Colar");
            game.RunUntil("Link invalido.");
            Assert.Equal(valid, game.Setting("03 - Discord", "WebhookUrl", ""));
            game.Host.Run(2.5);
            game.Host.Command("key");
            game.Host.Run(1);
            // With the window open, a key press yields neither a refusal nor a progress message,
            // so capture is paused.
            Assert.Equal(0, game.Shown("Buffer incompleto") + game.Shown("Preparando GIF"));
            game.Host.Command("window close");
            // After closing, only 0.3 seconds of frames exist, so the refusal shows capture has
            // resumed.
            game.Host.Run(0.3);
            game.Host.Command("key");
            game.RunUntil("Buffer incompleto");
        }
        using (var game = new Game(admin: false))
        {
            game.Host.Command("window open; clipboard " + valid + "; click Colar");
            game.Host.Run(0.2);
            // A non-admin paste leaves the webhook empty.
            Assert.Equal("", game.Setting("03 - Discord", "WebhookUrl", "x"));
        }
    }

    [Fact]
    public void DedicatedServerReloadsTheEditedFileOnly()
    {
        using (var game = new Game(batchMode: true))
        {
            game.Host.Run(0.3);
            // The file is edited on disk while running, and within 2 seconds the new cooldown is
            // in effect.
            File.WriteAllText(game.Cfg, File.ReadAllText(game.Cfg).Replace("CooldownSeconds = 3", "CooldownSeconds = 40"));
            game.Host.Run(2);
            Assert.Equal(40f, game.Setting("03 - Discord", "CooldownSeconds", 0f));
            // In batch mode no clips folder is created and no death prefix is installed.
            Assert.False(Directory.Exists(game.Clips));
            Assert.Equal(0, DeathPrefixes());
        }
    }

    [Fact]
    public void WithoutAsyncReadbackThePluginStopsWithAMessage()
    {
        using (var game = new Game(asyncReadback: false))
        {
            // Without async readback, the plug-in shows one message and disables itself.
            Assert.Equal(1, game.Shown("GPU/renderizador sem captura assincrona."));
            Assert.False(Chainloader.PluginInfos[Plugin.Id].Instance.enabled);
        }
    }
}
