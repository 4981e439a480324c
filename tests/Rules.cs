/*
 * Calls the pure helpers directly with small hand-made inputs, so each expected value can be
 * traced by hand. The helpers covered are FrameRing buffering, GifMath resampling, webhook parsing
 * and JSON escaping, DiscordUpload payload and message choice, the GifExporter width step, and
 * ConfigMigration text rewrites.
 */
using System;
using System.Linq;
using ValheimDiscordGifs;
using Xunit;

/// <summary>The rules the jobs rest on.</summary>
public class Rules
{
    private static GifFrame Frame(double time, int width = 4, int bytes = 10)
    { return new GifFrame { Time = time, Jpeg = new byte[bytes], Width = width, Height = 4 }; }

    [Fact]
    public void RingKeepsOneFrameBeforeTheWindowAndFlushesOnDisorderOrSizeChange()
    {
        var ring = new FrameRing();
        // The window is 5 seconds and the newest frame is 10, so the window starts at 5 and 4
        // survives as the single frame before it.
        foreach (double time in new[] { 4, 5.5, 6, 10 }) { ring.Add(Frame(time), 5, 1000); }
        Assert.Equal(new[] { 4, 5.5, 6, 10 }, ring.Snapshot().Select(f => f.Time));
        // At 11 the window starts at 6, so 5.5 becomes the one earlier frame and 4 is dropped.
        ring.Add(Frame(11), 5, 1000);
        Assert.Equal(new[] { 5.5, 6, 10, 11 }, ring.Snapshot().Select(f => f.Time));
        // A repeated time counts as out of order and flushes all but the new frame.
        ring.Add(Frame(11), 5, 1000);
        Assert.Equal(new[] { 11.0 }, ring.Snapshot().Select(f => f.Time));
        // A width change flushes the same way.
        ring.Add(Frame(12, width: 8), 5, 1000);
        Assert.Equal(new[] { 12.0 }, ring.Snapshot().Select(f => f.Time));
        ring.Clear();
        Assert.Empty(ring.Snapshot());
    }

    [Fact]
    public void RingEvictsOverTheByteLimitButKeepsTheNewestFrame()
    {
        var ring = new FrameRing();
        // Three 10-byte frames make 30 bytes, over the 25-byte cap, so the oldest is evicted to
        // leave 20.
        foreach (double time in new[] { 1.0, 2, 3 }) { ring.Add(Frame(time), 60, 25); }
        Assert.Equal(new[] { 2.0, 3 }, ring.Snapshot().Select(f => f.Time));
        // A 100-byte frame alone exceeds the cap but is kept because it is the newest.
        ring.Add(Frame(4, bytes: 100), 60, 25);
        Assert.Equal(new[] { 4.0 }, ring.Snapshot().Select(f => f.Time));
    }

    [Fact]
    public void ResamplePicksTheLastFrameAtOrBeforeEachSlot()
    {
        GifFrame[] frames = { Frame(0), Frame(0.33), Frame(0.61) };
        // Ten slots at 0, 0.1 and so on up to 0.9. Slot 0.4 is the first at or after 0.33, so
        // index 1 starts there, and index 2 starts at 0.7.
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 1, 2, 2, 2 }, GifMath.Resample(frames, 0, 1, 10));
        // Both slots, at -0.2 and -0.1, come before the first frame and fall back to index 0.
        Assert.Equal(new[] { 0, 0 }, GifMath.Resample(frames, -0.2, 0.2, 10));
        // A quarter second at 10 FPS is 2.5 slots, which yields 3.
        Assert.Equal(3, GifMath.Resample(frames, 0, 0.25, 10).Length);
        Assert.Throws<ArgumentException>(() => GifMath.Resample(new GifFrame[0], 0, 1, 10));
    }

    [Fact]
    public void WebhookAcceptsOnlyCanonicalDiscordLinksAndAsksToWait()
    {
        // A versioned path is allowed, and wait=false is replaced by wait=true placed after the
        // other query parameters.
        Assert.Equal("https://discord.com/api/v10/webhooks/123/abcdefghijklmnopqrst?thread_id=9&wait=true",
            GifMath.Webhook("https://discord.com/api/v10/webhooks/123/abcdefghijklmnopqrst?wait=false&thread_id=9").AbsoluteUri);
        // Each link fails for one reason: plain http, another host, a non-default port, a
        // non-numeric id, a short token, or an extra path segment.
        foreach (string bad in new[] {
            "http://discord.com/api/webhooks/123/abcdefghijklmnopqrst", "https://example.com/api/webhooks/123/abcdefghijklmnopqrst",
            "https://discord.com:8443/api/webhooks/123/abcdefghijklmnopqrst", "https://discord.com/api/webhooks/abc/abcdefghijklmnopqrst",
            "https://discord.com/api/webhooks/123/short", "https://discord.com/api/v10/webhooks/123/abcdefghijklmnopqrst/extra" })
        {
            Assert.Throws<ArgumentException>(() => GifMath.Webhook(bad));
        }
    }

    [Fact]
    public void JsonEscapesQuotesBackslashesAndControlCharacters()
    {
        Assert.Equal("\"a\\\"b\\\\c\\u000a\u00e7\"", GifMath.Json("a\"b\\c\n\u00e7"));
        Assert.Equal("\"\"", GifMath.Json(null));
    }

    [Fact]
    public void PayloadBoldsTheEscapedPlayerAndAddsOnlySafeAvatarAndFooter()
    {
        // A blank name uses the default and a null template with reason "morte" uses the death
        // text. The asterisk is escaped in the content but not in the footer, and the ftp avatar
        // is left out.
        Assert.Equal("{\"username\":\"Valheim GIFs\",\"content\":\"**Ra\\\\*gnar** morreu em Valheim.\",\"allowed_mentions\":{\"parse\":[]},"
            + "\"embeds\":[{\"image\":{\"url\":\"attachment://clip.gif\"},\"footer\":{\"text\":\"Fim de Ra*gnar\"}}]}",
            DiscordUpload.Payload("/x/clip.gif", "Ra*gnar", "morte", "  ", null, "ftp://a/b.png", "Fim de {player}"));
        // A blank player becomes Viking, the name is trimmed, the https avatar is kept, and an
        // empty footer leaves out embeds.
        Assert.Equal("{\"username\":\"Nome\",\"content\":\"**Viking** salvou\",\"allowed_mentions\":{\"parse\":[]},\"avatar_url\":\"https://a/b.png\"}",
            DiscordUpload.Payload("/x/clip.gif", " ", "tecla", " Nome ", "**{player}** salvou", "https://a/b.png", ""));
    }

    [Fact]
    public void DeathMessageIsDrawnFromTheSemicolonList()
    {
        // Empty and blank entries are dropped before the choice, so only a, b and c are
        // candidates.
        Assert.Equal("b", DiscordUpload.SelectMessage("a; ;b;c", -1));
        // Index 2 over two entries wraps around to the first.
        Assert.Equal("a", DiscordUpload.SelectMessage("a;b", 2));
        Assert.Equal("{player} foi para Valhalla!", DiscordUpload.SelectMessage("  ", 5));
    }

    [Fact]
    public void NextWidthShrinksByAtLeastAFifthDownToTheFloor()
    {
        // A 20 MB GIF against an 8 MB limit takes width 640 down to 364.
        Assert.Equal(364, GifExporter.NextWidth(640, 20000000, 8000000));
        // Even a one-byte overshoot shrinks by a fifth: 200 becomes 160.
        Assert.Equal(160, GifExporter.NextWidth(200, 1000, 999));
        // 160 is the floor and does not shrink further.
        Assert.Equal(160, GifExporter.NextWidth(160, 1000, 10));
        // A size of zero leaves the width unchanged.
        Assert.Equal(640, GifExporter.NextWidth(640, 0, 10));
    }

    [Fact]
    public void CleanMovesOldSectionsToTheNewLayout()
    {
        string current = "[02 - GIF]\nFramesPerSecond = 10\n";
        // Text already in the new layout comes back as the same instance, so a reference check
        // tells whether anything changed.
        Assert.Same(current, ConfigMigration.Clean(current));
        // Old section names are mapped to new ones, FramesPerSecond, OnlyWhenFocused, comments and
        // unknown keys are dropped, the last duplicate wins, and a blank line ends each section.
        string cleaned = ConfigMigration.Clean("[02 - Video]\nFlipVertically = false\nFramesPerSecond = 60\n[03 - Audio]\nOnlyWhenFocused = false\n"
            + "[04 - Discord]\n# comentario\nWebhookUrl = a\nWebhookUrl = b\nExtra = 1\n").Replace(Environment.NewLine, "\n");
        Assert.Contains("[02 - GIF]\nFlipVertically = false\n\n", cleaned);
        Assert.Contains("[03 - Discord]\nWebhookUrl = b\n\n", cleaned);
        Assert.DoesNotContain("FramesPerSecond", cleaned);
        Assert.DoesNotContain("OnlyWhenFocused", cleaned);
        Assert.DoesNotContain("Extra", cleaned);
    }

    [Fact]
    public void UnifyQualityDropsTheOldGifKeysWithTheirComments()
    {
        string unified = ConfigMigration.UnifyQuality("[02 - GIF]\n# largura\nDiscordMaxWidth = 480\n# fps\nFramesPerSecond = 10\n"
            + "DiscordFramesPerSecond = 5\n[03 - Discord]\nDiscordMaxWidth = 1\n").Replace(Environment.NewLine, "\n");
        // Each old key goes together with the comment line above it, while a same-named key in
        // another section stays.
        Assert.StartsWith("[02 - GIF]\n# fps\nFramesPerSecond = 10\n[03 - Discord]\nDiscordMaxWidth = 1\n", unified);
        // Text without those keys comes back with its CRLF endings intact.
        Assert.Equal("a = 1\r\n", ConfigMigration.UnifyQuality("a = 1\r\n"));
    }
}
