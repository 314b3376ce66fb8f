/*
 * Starts each program under test as a dotnet child process in a fresh folder, with ProgramW6432
 * and SSL_CERT_FILE pointing into that folder. WithCollector must run before Next or Lines,
 * because both read the collector's stdout queue that it fills. Dispose kills every started
 * process tree and then deletes the folder. Tests in the assembly run one at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Processors.Tests;

/// <summary>
/// Runs the built programs as child processes, as their users do: each in a fresh temp folder that is
/// both the working folder and ProgramW6432 (holding SCollector), forwarding to stubs/Collector.
/// </summary>
public sealed class Harness : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    public readonly string Dir = Directory.CreateTempSubdirectory("scollector-").FullName;
    public readonly int CollectorPort = FreePort();
    public string CertFile => Path.Combine(Dir, "collector.pem");
    /// <summary>
    /// The programs write their debug log under ProgramW6432, so it lands in this folder. The
    /// constructor creates SCollector so both the programs and the tests can use it.
    /// </summary>
    public string DebugLog => Path.Combine(Dir, "SCollector", "scollector_debug.log");
    private readonly List<Process> processes = new();
    private BlockingCollection<string>? received;

    public Harness() => Directory.CreateDirectory(Path.Combine(Dir, "SCollector"));

    /// <summary>Starts the collector stand-in and waits until it listens.</summary>
    public Harness WithCollector()
    {
        // The first line the collector prints must be its banner. The collector prints it only
        // after writing CertFile, so programs started afterwards find the certificate.
        received = Start("Collector", CollectorPort.ToString(), CertFile).Output;
        Assert.StartsWith("Collector listening", Next(_ => true));
        return this;
    }

    public (Process Process, BlockingCollection<string> Output) Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["ProgramW6432"] = Dir;
        info.Environment["SSL_CERT_FILE"] = CertFile;
        var output = new BlockingCollection<string>();
        var process = new Process { StartInfo = info };
        // Stderr is read and thrown away so that neither pipe fills up and blocks the child. Null
        // Data marks the end of the stream.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        processes.Add(process);
        return (process, output);
    }

    /// <summary>The next line that reaches the collector and matches, within the wait.</summary>
    public string Next(Func<string, bool> match, TimeSpan? wait = null)
    {
        // One deadline covers the whole search, and lines that don't match are dropped and use up
        // the same budget. For example, with 20 s and a non-matching line after 5 s, the next take
        // waits at most 15 s.
        var until = DateTime.UtcNow + (wait ?? Wait);
        while (received!.TryTake(out var line, Remaining(until)))
            if (match(line)) return line;
        throw new TimeoutException("nothing matching reached the collector");
    }

    /// <summary>Lines that reach the collector within the wait, heartbeats left out.</summary>
    public List<string> Lines(TimeSpan wait)
    {
        var lines = new List<string>();
        var until = DateTime.UtcNow + wait;
        // Waits out the whole time, then still drains any lines already queued.
        while (received!.TryTake(out var line, Remaining(until)))
            if (!line.Contains("\"heartbeat\"")) lines.Add(line);
        return lines;
    }

    public static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow + Wait;
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            Thread.Sleep(100);
        }
    }

    public string Log() => File.Exists(DebugLog) ? File.ReadAllText(DebugLog) : "";

    private static TimeSpan Remaining(DateTime until) => until > DateTime.UtcNow ? until - DateTime.UtcNow : TimeSpan.Zero;

    /// <summary>A port free on 127.0.0.1 for both TCP and UDP.</summary>
    public static int FreePort()
    {
        // Lets the OS pick a free TCP port, then tries UDP on the same number; if UDP is taken,
        // the loop tries another port. The TCP listener is stopped either way, so the returned
        // port is unbound.
        while (true)
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            try
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                return port;
            }
            catch (SocketException) { }
            finally { tcp.Stop(); }
        }
    }

    public void Dispose()
    {
        foreach (var p in processes)
        {
            // Kill(true) ends the whole process tree. Errors are ignored because a process may
            // already be gone, and the wait lets its files close before the folder is deleted.
            try { if (!p.HasExited) p.Kill(true); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
        try { Directory.Delete(Dir, true); } catch { }
    }
}
