// Stand-in for the two outside servers the plug-in calls, in plain HTTP on loopback behind a TLS
// front: Discord's webhooks (each post's payload_json and files[0] are stored in a folder; a file
// over the size limit gets 413) and the encoder download host (a zip holding bin/ffmpeg.exe, the
// stand-in encoder, with a LICENSE and a README.txt, and the zip's .sha256).
// Usage: mono Servers.exe [port (8080)] [size limit in bytes (25000000)] [folder (./discord-posts)]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class Servers
{
    private static readonly Encoding Bytes = Encoding.GetEncoding("ISO-8859-1");
    private static long limit;
    private static string folder;
    private static int posts;
    private static byte[] zip;
    private static string sha256;

    private static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
        limit = args.Length > 1 ? long.Parse(args[1]) : 25000000;
        folder = Path.GetFullPath(args.Length > 2 ? args[2] : "discord-posts");
        Directory.CreateDirectory(folder);
        posts = Directory.GetDirectories(folder).Length;
        using (var memory = new MemoryStream())
        {
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                string encoder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Encoder.exe");
                Add(archive, "bin/ffmpeg.exe", File.ReadAllBytes(encoder));
                Add(archive, "LICENSE", Bytes.GetBytes("Stand-in encoder: runs Debian's ffmpeg (LGPL/GPL).\n"));
                Add(archive, "README.txt", Bytes.GetBytes("Stand-in of the encoder download for local runs.\n"));
            }
            zip = memory.ToArray();
        }
        using (var hash = SHA256.Create()) { sha256 = BitConverter.ToString(hash.ComputeHash(zip)).Replace("-", "").ToLowerInvariant(); }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Servidores em 127.0.0.1:" + port + "; limite " + limit + " bytes; envios em " + folder);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => { try { Serve(client); } catch (Exception error) { Console.WriteLine("Falha: " + error.Message); } });
        }
    }

    private static void Add(ZipArchive archive, string name, byte[] content)
    {
        using (var stream = archive.CreateEntry("ffmpeg-standin-essentials_build/" + name).Open()) { stream.Write(content, 0, content.Length); }
    }

    private static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int next = stream.ReadByte();
                if (next < 0) { return; }
                head.Append((char)next);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var headers = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(
                l => l.Substring(0, l.IndexOf(':')).Trim().ToLowerInvariant(), l => l.Substring(l.IndexOf(':') + 1).Trim());
            string path = lines[0].Split(' ')[1].Split('?')[0];
            string value;
            if (headers.TryGetValue("expect", out value) && value == "100-continue") { Write(stream, "HTTP/1.1 100 Continue\r\n\r\n"); }
            var body = new byte[headers.TryGetValue("content-length", out value) ? int.Parse(value) : 0];
            for (int read = 0, count; read < body.Length; read += count)
            {
                if ((count = stream.Read(body, read, body.Length - read)) == 0) { return; }
            }
            Match webhook = Regex.Match(path, @"^/api/(?:v9/|v10/)?webhooks/(\d+)/([^/]+)$");
            if (lines[0].StartsWith("POST ") && webhook.Success) { Post(stream, webhook.Groups[1].Value, headers["content-type"], body); }
            else if (path.EndsWith("/ffmpeg-release-essentials.zip")) { Reply(stream, 200, "application/zip", zip); }
            else if (path.EndsWith("/ffmpeg-release-essentials.zip.sha256")) { Reply(stream, 200, "text/plain", Bytes.GetBytes(sha256)); }
            else { Reply(stream, 404, "text/plain", Bytes.GetBytes("not found")); }
            Console.WriteLine(lines[0] + " (" + headers["host"] + ")");
        }
    }

    /// <summary>Reads the multipart parts by name and stores payload_json and files[0].</summary>
    private static void Post(NetworkStream stream, string id, string contentType, byte[] body)
    {
        string boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        var parts = new Dictionary<string, KeyValuePair<string, string>>();
        foreach (string part in Bytes.GetString(body).Split(new[] { "--" + boundary }, StringSplitOptions.None))
        {
            int split = part.IndexOf("\r\n\r\n");
            if (split < 0) { continue; }
            string partHead = part.Substring(0, split);
            string name = Regex.Match(partHead, "name=\"?([^\";]+)\"?").Groups[1].Value;
            parts[name] = new KeyValuePair<string, string>(Regex.Match(partHead, "filename=\"?([^\";]+)\"?").Groups[1].Value,
                part.Substring(split + 4, part.Length - split - 6));
        }
        KeyValuePair<string, string> payload, file;
        // A post with no files[0] part gets 400 here, unlike Discord, which also accepts a webhook
        // message with content and no attachment.
        if (!parts.TryGetValue("payload_json", out payload) || !parts.TryGetValue("files[0]", out file))
        { Reply(stream, 400, "application/json", Bytes.GetBytes("{\"message\":\"Cannot send an empty message\",\"code\":50006}")); return; }
        // Only the file part is measured against the limit in this stub, while Discord counts the
        // whole upload.
        if (file.Value.Length > limit)
        {
            Console.WriteLine("Discord: 413 para " + file.Key + " (" + file.Value.Length + " bytes)");
            Reply(stream, 413, "application/json", Bytes.GetBytes("{\"message\":\"Request entity too large\",\"code\":40005}"));
            return;
        }
        string post = Path.Combine(folder, Interlocked.Increment(ref posts) + "-" + id);
        Directory.CreateDirectory(post);
        string json = Encoding.UTF8.GetString(Bytes.GetBytes(payload.Value));
        File.WriteAllText(Path.Combine(post, "payload.json"), json);
        File.WriteAllBytes(Path.Combine(post, Path.GetFileName(file.Key)), Bytes.GetBytes(file.Value));
        Console.WriteLine("Discord: " + json + "\n  arquivo " + Path.Combine(post, file.Key) + " (" + file.Value.Length + " bytes)");
        // Serve drops the query, so every accepted post gets 200 with a message body here, unlike
        // Discord, which answers 204 with no body unless wait=true is given.
        Reply(stream, 200, "application/json", Bytes.GetBytes("{\"id\":\"" + posts + "\",\"webhook_id\":\"" + id + "\"," + payload.Value.Substring(1)));
    }

    private static void Reply(NetworkStream stream, int code, string type, byte[] content)
    {
        Write(stream, "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : "Error") + "\r\nContent-Type: " + type
            + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
        stream.Write(content, 0, content.Length);
    }

    private static void Write(NetworkStream stream, string text) { byte[] data = Bytes.GetBytes(text); stream.Write(data, 0, data.Length); }
}
