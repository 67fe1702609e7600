using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Renlato.Windows.Desktop;

/// <summary>The private game build started by the recorder, and every process run from its folder.</summary>
internal sealed class PrivateGameProcess(Process process, string folder)
{
    public static PrivateGameProcess Start(string? executablePath)
    {
        if (executablePath is null || !File.Exists(executablePath)) throw new FileNotFoundException("Private game not installed.", executablePath);
        var process = Process.Start(new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath)!,
        }) ?? throw new InvalidOperationException("Private game did not start.");
        return new PrivateGameProcess(process, Path.GetDirectoryName(Path.GetFullPath(executablePath))! + Path.DirectorySeparatorChar);
    }

    /// <summary>Stops the game and whatever it started from its folder; throws when something is still running.</summary>
    public async Task StopAsync()
    {
        var running = new List<Process>();
        try
        {
            if (!process.HasExited) { process.Kill(entireProcessTree: true); running.Add(process); }
            foreach (var other in Process.GetProcesses())
            {
                if (ImagePath(other) is { } path && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    try { other.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    running.Add(other);
                }
                else other.Dispose();
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            foreach (var p in running) await p.WaitForExitAsync(timeout.Token);
            process.Dispose();
        }
        finally { foreach (var p in running) if (p != process) p.Dispose(); }
    }

    static string? ImagePath(Process process)
    {
        var handle = OpenProcess(0x1000, false, process.Id);
        if (handle == 0) return null;
        try
        {
            var buffer = new char[1024];
            var size = buffer.Length;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
        }
        finally { CloseHandle(handle); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(nint process, int flags, char[] name, ref int size);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);
}
