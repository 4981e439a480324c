/*
 * Keeps a rolling buffer of JPEG frames, maps a clip window onto output frame indices, builds and
 * posts Discord webhook uploads with limited retries, installs a checked ffmpeg executable on
 * demand, and rewrites older config text into the current section layout. FrameRing holds frames
 * under a lock, and its Snapshot array is what GifMath.Resample and GifExportJob work from.
 * DiscordUpload.Send builds its JSON through Payload, which relies on GifMath.Json for escaping,
 * and posts to a Uri normalized by GifMath.Webhook. CodecInstaller downloads into a uniquely named
 * staging folder, checks size, SHA-256 and header before anything reaches the final name, and its
 * finally block removes that folder.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ValheimDiscordGifs
{
    /// <summary>
    /// Puts ffmpeg.exe into a directory in one pass; the executable is moved to its final name only
    /// after the checksum, size and header checks have passed.
    /// </summary>
    internal static class CodecInstaller
    {
        /// <summary>
        /// The checksum is fetched from this same address with ".sha256" appended.
        /// </summary>
        internal const string DownloadUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
        /// <summary>
        /// Returns at once when ffmpeg.exe already exists; status receives user-facing progress
        /// text, and token cancels the downloads and the extraction.
        /// </summary>
        internal static async Task Install(HttpClient client, string directory, Action<string> status, CancellationToken token)
        {
            string destination = Path.Combine(directory, "ffmpeg.exe");
            if (File.Exists(destination))
                return;
            // A fresh name per run keeps parallel or leftover runs apart; the "codec-download-"
            // prefix is what the cleanup checks before deleting.
            string staging = Path.Combine(directory, "codec-download-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                status("Preparando o download do codificador...");
                // The checksum is fetched before the large archive, so a missing hash aborts
                // early.
                var shaUrl = DownloadUrl + ".sha256";
                string expected;
                using (var response = await client.GetAsync(shaUrl, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var shaText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Takes the first 64-digit hex word anywhere in the text, so a line like
                    // "<hash> *file.zip" works; when nothing matches, Value is empty and the
                    // length check below throws.
                    expected = Regex.Match(shaText, "\\b[0-9a-fA-F]{64}\\b").Value;
                    if (expected.Length != 64)
                        throw new InvalidDataException("Checksum indisponivel.");
                }
                string zipPath = Path.Combine(staging, "ffmpeg.zip");
                // ResponseHeadersRead streams the body to disk instead of buffering it, and
                // exposes Content-Length before any body is read.
                using (var response = await client.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length becomes 0 and passes this check; the running count
                    // in the loop still caps the body at 300,000,000 bytes.
                    long total = response.Content.Headers.ContentLength ?? 0;
                    if (total > 300000000)
                        throw new InvalidDataException("Download inesperadamente grande.");
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = File.Create(zipPath))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        // MinValue makes the first chunk report at once; later reports come at
                        // most about once per second.
                        var next = DateTime.MinValue;
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            received += count;
                            if (received > 300000000)
                                throw new InvalidDataException("Download inesperadamente grande.");
                            await output.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                            if (DateTime.UtcNow >= next)
                            {
                                // Integer division in decimal megabytes: 45,678,901 bytes received
                                // of 90,000,000 shows "45 / 90 MB".
                                status("Baixando codificador: " + (received / 1000000) + (total > 0 ? " / " + (total / 1000000) : "") + " MB. Pode continuar no menu.");
                                next = DateTime.UtcNow.AddSeconds(1);
                            }
                        }
                    }
                }
                // Catches a cancellation that arrives after the last read, before the hash is
                // computed.
                token.ThrowIfCancellationRequested();
                status("Verificando e preparando o codificador...");
                using (var stream = File.OpenRead(zipPath))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // BitConverter yields uppercase pairs like "AB-CD"; removing the dashes and
                    // ignoring case lets it match a lowercase checksum.
                    if (!BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(expected, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("SHA256 nao confere. Tente novamente.");
                }
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    // SingleOrDefault throws InvalidOperationException rather than returning null
                    // when more than one entry matches.
                    var entry = archive.Entries.SingleOrDefault(e => e.FullName.Replace('\\', '/').EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase));
                    // Length is the size the archive declares; Extract also counts the bytes
                    // actually read, so the limit holds even if the declared size is off.
                    if (entry == null || entry.Length < 2 || entry.Length > 300000000)
                        throw new InvalidDataException("Codificador ausente no ZIP.");
                    string exe = Path.Combine(staging, "ffmpeg.exe");
                    await Extract(entry, exe, 300000000, token).ConfigureAwait(false);
                    using (var test = File.OpenRead(exe))
                    {
                        // Windows executables begin with "MZ"; ReadByte returns -1 on an empty
                        // file, which also fails here.
                        if (test.ReadByte() != 'M' || test.ReadByte() != 'Z')
                            throw new InvalidDataException("Executavel invalido.");
                    }
                    // Notice files are copied beside the executable with an "FFmpeg-" prefix, each
                    // capped at 1,000,000 bytes; an existing copy is kept, so with duplicate names
                    // the first one written stays.
                    foreach (var item in archive.Entries)
                    {
                        string name = item.FullName.Replace('\\', '/').Split('/').Last();
                        if (name.Equals("LICENSE", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("COPYING", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("README.txt", StringComparison.OrdinalIgnoreCase))
                        {
                            string target = Path.Combine(directory, "FFmpeg-" + name);
                            if (!File.Exists(target))
                                await Extract(item, target, 1000000, token).ConfigureAwait(false);
                        }
                    }
                    // Records the download address and the verified hash next to the executable.
                    File.WriteAllText(Path.Combine(directory, "FFmpeg-origem.txt"),
                        "Download: " + DownloadUrl + "\r\nSHA256: " + expected + "\r\nFornecedor e licencas: https://www.gyan.dev/ffmpeg/builds/\r\nCodigo-fonte: https://ffmpeg.org/download.html\r\n");
                    token.ThrowIfCancellationRequested();
                    // If ffmpeg.exe appeared while this ran, the staged copy is not moved and goes
                    // away with the staging folder.
                    if (!File.Exists(destination))
                        File.Move(exe, destination);
                }
            }
            finally
            {
                // Deletes only a folder inside the target directory whose name carries the prefix;
                // errors are swallowed so they cannot replace an exception thrown in the try
                // block.
                string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(staging).StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFileName(staging).StartsWith("codec-download-"))
                    try { Directory.Delete(staging, true); } catch { }
            }
        }
        /// <summary>
        /// Copies one archive entry to path, throwing when either the declared or the actually read
        /// size exceeds limit.
        /// </summary>
        private static async Task Extract(System.IO.Compression.ZipArchiveEntry entry, string path, long limit, CancellationToken token)
        {
            if (entry.Length > limit)
                throw new InvalidDataException("Entrada muito grande.");
            using (var source = entry.Open())
            using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long count = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    count += read;
                    if (count > limit)
                        throw new InvalidDataException("Entrada muito grande.");
                    await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                }
            }
        }
    }
    /// <summary>
    /// Rewrites config file text in memory; neither method touches the disk.
    /// </summary>
    internal static class ConfigMigration
    {
        /// <summary>
        /// Drops DiscordMaxWidth and DiscordFramesPerSecond from section [02 - GIF] together with
        /// the comment and blank lines directly above them; when nothing is dropped the untouched
        /// input is returned, otherwise line endings become those of AppendLine.
        /// </summary>
        public static string UnifyQuality(string text)
        {
            string section = "";
            bool removed = false;
            StringBuilder result = new StringBuilder();
            List<string> comments = new List<string>();
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                string trimmed = line.Trim();
                // Comment and blank lines wait here until the next content line decides whether
                // they are kept.
                if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";")) { comments.Add(line); continue; }
                // A header line falls through: it has no '=', so its key is empty and it is
                // written out normally.
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) section = trimmed;
                int eq = trimmed.IndexOf('=');
                string key = eq < 0 ? "" : trimmed.Substring(0, eq).Trim();
                // Clearing the waiting lines removes the description block that precedes the
                // dropped entry.
                if (section == "[02 - GIF]" && (key == "DiscordMaxWidth" || key == "DiscordFramesPerSecond")) { comments.Clear(); removed = true; continue; }
                foreach (string comment in comments) result.AppendLine(comment);
                comments.Clear();
                result.AppendLine(line);
            }
            // A trailing newline in text yields an empty last item, which is written here as one
            // more blank line.
            foreach (string comment in comments) result.AppendLine(comment);
            return removed ? result.ToString() : text;
        }

        /// <summary>
        /// Runs only when an old section name is present, otherwise returns text unchanged; it then
        /// rebuilds the whole file from the known keys, dropping all comments and unknown keys.
        /// </summary>
        public static string Clean(string text)
        {
            if (!text.Contains("[02 - Video]") && !text.Contains("[03 - Audio]") && !text.Contains("[04 - Discord]") && !text.Contains("[05 - Arquivos]") && !text.Contains("[06 - Atualizacoes]")) return text;
            // Maps each kept key to its new section; the output lists sections in the order
            // GroupBy meets them while enumerating this dictionary.
            Dictionary<string, string> target = new Dictionary<string, string> {
                {"Enabled","01 - Geral"}, {"CaptureOnDeath","01 - Geral"}, {"CaptureKey","01 - Geral"},
                {"FlipVertically","02 - GIF"}, {"OnlyWhenFocused","02 - GIF"}, {"FramesPerSecond","02 - GIF"},
                {"CaptureHeight","02 - GIF"}, {"BufferJpegQuality","02 - GIF"}, {"BufferMemoryMB","02 - GIF"},
                {"WebhookUrl","03 - Discord"}, {"MaxUploadMB","03 - Discord"}, {"CooldownSeconds","03 - Discord"}, {"WebhookName","03 - Discord"}, {"DeathMessage","03 - Discord"},
                {"ManualMessage","03 - Discord"}, {"ManualName","05 - Discord manual"}, {"ManualAvatarUrl","05 - Discord manual"}, {"ManualFooter","05 - Discord manual"},
                {"DeathName","06 - Discord morte"}, {"DeathAvatarUrl","06 - Discord morte"}, {"DeathFooter","06 - Discord morte"},
                {"FfmpegPath","04 - Arquivos"}, {"AutoDownloadEncoder","04 - Arquivos"}, {"ClipsDirectory","04 - Arquivos"}
            };
            Dictionary<string, string> values = new Dictionary<string, string>();
            string current = "";
            // Splitting on '\n' alone is enough because Trim below removes a trailing '\r'.
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) { current = trimmed.Substring(1, trimmed.Length - 2); continue; }
                if (trimmed.StartsWith("#") || trimmed.StartsWith(";")) continue;
                int eq = trimmed.IndexOf('=');
                if (eq < 0) continue;
                string key = trimmed.Substring(0, eq).Trim();
                if (!target.ContainsKey(key)) continue;
                // From old "02 - Video" only the two flags carry over; its other keys are ignored.
                if (current == "02 - Video" && key != "FlipVertically" && key != "OnlyWhenFocused") continue;
                // Old audio and update sections are discarded entirely.
                if (current == "03 - Audio" || current == "06 - Atualizacoes") continue;
                // A key seen in several sections keeps the value found last.
                values[key] = trimmed.Substring(eq + 1).Trim();
            }
            StringBuilder result = new StringBuilder();
            foreach (var group in target.GroupBy(x => x.Value))
            {
                result.AppendLine("[" + group.Key + "]");
                // Keys never found are left out, so a section may be written as a header followed
                // by a blank line.
                foreach (var item in group) if (values.ContainsKey(item.Key)) result.AppendLine(item.Key + " = " + values[item.Key]);
                result.AppendLine();
            }
            return result.ToString();
        }
    }

    internal static class ServerConfigPolicy
    {
        // The keys of the three Discord sections: the server's admin sets where and how clips are
        // posted, while each player's capture, files and graphics stay local.
        private static readonly HashSet<string> Synced = new HashSet<string> {
            "WebhookUrl", "WebhookName", "DeathMessage", "ManualMessage", "MaxUploadMB", "CooldownSeconds", "TimeoutSeconds",
            "ManualWebhookUrl", "ManualName", "ManualAvatarUrl", "ManualFooter", "DeathName", "DeathAvatarUrl", "DeathFooter"
        };
        /// <summary>
        /// Lookup uses the default string comparer, which is ordinal and case-sensitive, so
        /// "webhookurl" is not synced.
        /// </summary>
        public static bool IsSynced(string key) { return Synced.Contains(key); }
    }

    /// <summary>
    /// One captured frame; Time is compared against the ring's window length in seconds.
    /// </summary>
    public sealed class GifFrame
    {
        public double Time;
        public byte[] Jpeg;
        public int Width;
        public int Height;
    }
    /// <summary>
    /// Lock-protected rolling window of frames bounded by both a duration and a byte budget.
    /// </summary>
    public sealed class FrameRing
    {
        private readonly object gate = new object();
        private readonly LinkedList<GifFrame> frames = new LinkedList<GifFrame>();
        private long bytes;
        /// <summary>
        /// Clears first when time does not increase or the size changes, so the ring stays strictly
        /// time-ordered with one resolution. The loop removes the oldest frame while the next one
        /// is already before the window start, keeping one frame at or before it: with seconds 10
        /// and frames at 0, 4, 8, 12, adding 15 sets the start at 5, so 0 goes and 4 stays. Bytes
        /// can force further removals but never of the newest frame.
        /// </summary>
        public void Add(GifFrame frame, double seconds, long byteLimit)
        {
            lock (gate)
            {
                if (frames.Last != null && (frame.Time <= frames.Last.Value.Time || frame.Width != frames.Last.Value.Width || frame.Height != frames.Last.Value.Height))
                {
                    frames.Clear();
                    bytes = 0;
                }
                frames.AddLast(frame); bytes += frame.Jpeg.Length;
                while (frames.Count > 1 && (frames.First.Next.Value.Time < frame.Time - seconds || bytes > byteLimit))
                {
                    bytes -= frames.First.Value.Jpeg.Length; frames.RemoveFirst();
                }
            }
        }
        /// <summary>
        /// Returns a new array of the same frame objects, so later Add or Clear calls do not change
        /// it.
        /// </summary>
        public GifFrame[] Snapshot() { lock (gate) return frames.ToArray(); }
        public void Clear() { lock (gate) { frames.Clear(); bytes = 0; } }
    }
    public static class GifMath
    {
        /// <summary>
        /// For each output tick, picks the latest source frame at or before the tick time, or frame
        /// 0 if the tick precedes all frames; index only moves forward. Duration 1.25 s at fps 10
        /// gives ceil(12.5) = 13 ticks, and frames at 0, 0.15 and 0.3 with start 0 give indices 0,
        /// 0, 1, 2 for the first four.
        /// </summary>
        public static int[] Resample(GifFrame[] frames, double start, double duration, int fps)
        {
            if (frames.Length == 0 || fps < 1 || duration <= 0) throw new ArgumentException("Empty clip");
            int count = (int)Math.Ceiling(duration * fps);
            int[] result = new int[count]; int index = 0;
            for (int i = 0; i < count; i++) { double target = start + i / (double)fps; while (index + 1 < frames.Length && frames[index + 1].Time <= target) index++; result[i] = index; }
            return result;
        }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark; up to six decimals without trailing
        /// zeros, so 2.5 gives "2.5" and 1/3 gives "0.333333".
        /// </summary>
        public static string Number(double value) { return value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture); }
        public static string Json(string text)
        {
            StringBuilder output = new StringBuilder("\"");
            string source = text ?? "";
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '"' || c == '\\') { output.Append('\\'); output.Append(c); }
                else if (c < 32) output.Append("\\u" + ((int)c).ToString("x4"));
                else output.Append(c);
            }
            return output.Append('"').ToString();
        }
        /// <summary>Accepts only a canonical HTTPS Discord webhook and asks Discord to echo the new message.</summary>
        public static Uri Webhook(string text)
        {
            Uri uri;
            // Rejects non-HTTPS schemes, other hosts, explicit non-default ports, user info and
            // fragments.
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != "https" || (uri.Host != "discord.com" && uri.Host != "canary.discord.com" && uri.Host != "ptb.discord.com") || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) throw new ArgumentException("Webhook invalido: use um webhook HTTPS do Discord.");
            // Accepts api/webhooks/{id}/{token} or the same with v9 or v10 after "api"; the id
            // must parse as ulong and the token must have at least 20 characters.
            string[] parts = uri.AbsolutePath.Trim('/').Split('/');
            int prefix = 1;
            if (parts.Length > 1 && (parts[1] == "v10" || parts[1] == "v9")) prefix++;
            ulong ignoredId;
            if (parts.Length != prefix + 3 || parts[0] != "api" || parts[prefix] != "webhooks" || !ulong.TryParse(parts[prefix + 1], out ignoredId) || parts[prefix + 2].Length < 20) throw new ArgumentException("URL de webhook incompleta.");
            // Removes any existing wait parameter and appends wait=true, keeping other parameters
            // in order.
            var query = uri.Query.TrimStart('?').Split('&').Where(x => x.Length > 0 && !x.StartsWith("wait=", StringComparison.OrdinalIgnoreCase));
            UriBuilder result = new UriBuilder(uri);
            result.Query = string.Join("&", query.Concat(new[] { "wait=true" }));
            return result.Uri;
        }
    }
    /// <summary>
    /// Carries one clip's frame snapshot, timing, output settings and Discord options to the export
    /// code; TimeoutSeconds defaults to 90.
    /// </summary>
    internal sealed class GifExportJob
    {
        public GifFrame[] Frames; public double Start, Duration;
        public int Fps; public long Limit;
        public bool Flip;
        public string Ffmpeg, OutputDirectory, Webhook, Player, Reason, WebhookName, MessageTemplate, AvatarUrl, Footer;
        public int TimeoutSeconds = 90;
    }
    internal static class DiscordUpload
    {
        /// <summary>
        /// Splits templates on ';' and skips blank items; masking clears the sign bit so a negative
        /// choice still gives a valid index: -1 becomes 2,147,483,647, which with three templates
        /// picks index 1.
        /// </summary>
        internal static string SelectMessage(string templates, int choice)
        {
            string[] messages = (templates ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            return messages.Length == 0 ? "{player} foi para Valhalla!" : messages[(choice & int.MaxValue) % messages.Length];
        }
        public static string SelectName(string specific, string fallback)
        {
            return string.IsNullOrWhiteSpace(specific) ? fallback : specific;
        }
        /// <summary>
        /// Cuts to limit UTF-16 units, stepping back one unit when the cut would split a surrogate
        /// pair.
        /// </summary>
        private static string Shorten(string value, int limit) { if (value.Length <= limit) return value; int safe = limit; if (char.IsHighSurrogate(value[safe - 1])) safe--; return value.Substring(0, safe); }
        private static string BoldPlayer(string name)
        {
            StringBuilder escaped = new StringBuilder();
            // Line breaks become spaces and Markdown characters get a backslash, so a name cannot
            // break out of the bold markers.
            foreach (char c in name) { if (c == '\r' || c == '\n') escaped.Append(' '); else { if ("\\*_~`|>".IndexOf(c) >= 0) escaped.Append('\\'); escaped.Append(c); } }
            return "**" + escaped + "**";
        }
        /// <summary>
        /// Builds the payload_json part; the empty allowed_mentions parse list keeps the content
        /// from pinging anyone.
        /// </summary>
        internal static string Payload(string file, string player, string reason, string webhookName, string messageTemplate, string avatarUrl, string footer)
        {
            string safePlayer = Shorten(string.IsNullOrWhiteSpace(player) ? "Viking" : player, 80);
            // The default applies only when messageTemplate is null; an empty template is used as
            // is.
            string defaultMessage = reason == "morte" ? "{player} morreu em Valheim." : "{player} salvou um GIF de Valheim.";
            // A template that already bolds the name is reduced to the plain placeholder so it is
            // not bolded twice.
            string template = (messageTemplate ?? defaultMessage).Replace("**{player}**", "{player}");
            string message = Shorten(template.Replace("{player}", BoldPlayer(safePlayer)), 1900);
            string name = Shorten(string.IsNullOrWhiteSpace(webhookName) ? "Valheim GIFs" : webhookName.Trim(), 80);
            StringBuilder payload = new StringBuilder("{\"username\":" + GifMath.Json(name) + ",\"content\":" + GifMath.Json(message) + ",\"allowed_mentions\":{\"parse\":[]}");
            Uri avatar;
            // Only absolute http or https avatar addresses without user info are sent; anything
            // else is silently left out.
            if (Uri.TryCreate((avatarUrl ?? "").Trim(), UriKind.Absolute, out avatar) && (avatar.Scheme == Uri.UriSchemeHttps || avatar.Scheme == Uri.UriSchemeHttp) && string.IsNullOrEmpty(avatar.UserInfo)) payload.Append(",\"avatar_url\":").Append(GifMath.Json(avatar.AbsoluteUri));
            if (!string.IsNullOrWhiteSpace(footer))
            {
                string footerText = Shorten(footer.Replace("{player}", safePlayer), 2048);
                // The embed points at the attachment by file name, which must match the name given
                // to the file part in Send.
                payload.Append(",\"embeds\":[{\"image\":{\"url\":").Append(GifMath.Json("attachment://" + Path.GetFileName(file))).Append("},\"footer\":{\"text\":").Append(GifMath.Json(footerText)).Append("}}]");
            }
            return payload.Append('}').ToString();
        }
        /// <summary>Uploads exactly one file through multipart/form-data. Returns the HTTP status code.</summary>
        public static async Task<int> Send(HttpClient client, Uri webhook, string file, long limit, string player, string reason, CancellationToken token, string webhookName = "Valheim GIFs", string messageTemplate = null, string avatarUrl = null, string footer = null)
        {
            if (new FileInfo(file).Length > limit) return 413;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Form and file stream are rebuilt on each attempt because a posted stream content
                // is consumed.
                using (var form = new MultipartFormDataContent())
                using (var stream = File.OpenRead(file))
                {
                    string payload = Payload(file, player, reason, webhookName, messageTemplate, avatarUrl, footer);
                    form.Add(new StringContent(payload, Encoding.UTF8, "application/json"), "payload_json");
                    var content = new StreamContent(stream); content.Headers.ContentType = new MediaTypeHeaderValue("image/gif");
                    form.Add(content, "files[0]", Path.GetFileName(file));
                    using (var response = await client.PostAsync(webhook, form, token).ConfigureAwait(false))
                    {
                        int code = (int)response.StatusCode;
                        if (response.IsSuccessStatusCode) return code;
                        if (code != 429 || attempt == 2) return code;
                        // Without a relative Retry-After, including the date form, the wait
                        // defaults to 5 seconds; it is at least 1 second, and a wait over 60
                        // seconds returns the 429 instead.
                        double seconds = response.Headers.RetryAfter != null && response.Headers.RetryAfter.Delta.HasValue ? response.Headers.RetryAfter.Delta.Value.TotalSeconds : 5;
                        if (seconds > 60) return code;
                        await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, seconds)), token).ConfigureAwait(false);
                    }
                }
            }
            return 429;
        }
    }
}
