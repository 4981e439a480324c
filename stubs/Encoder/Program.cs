// Stand-in encoder: the download stand-in ships it as bin/ffmpeg.exe. It runs Debian's ffmpeg
// with the same arguments and returns its exit code.
using System.Diagnostics;
using System.Linq;

internal static class Encoder
{
    private static int Main(string[] args)
    {
        string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        using (var process = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
