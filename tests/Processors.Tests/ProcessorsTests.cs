/*
 * Runs Processors once over a folder, passing host, collector port, tenant, UDP flag, folder, file
 * pattern and a name. Checks that each matching file arrives as one line "name -- tenant --
 * content", and also checks the exit codes and debug-log rotation.
 */
namespace Processors.Tests;

public class ProcessorsTests
{
    /// <summary>
    /// c.txt doesn't match *.log and must not arrive. The lines are sorted so that send order
    /// doesn't matter, and Lines gives late arrivals one second after the process exits.
    /// </summary>
    private static List<string> SendFolder(string host, string useUDP)
    {
        using var h = new Harness().WithCollector();
        var folder = Directory.CreateDirectory(Path.Combine(h.Dir, "in")).FullName;
        File.WriteAllText(Path.Combine(folder, "a.log"), "first file");
        File.WriteAllText(Path.Combine(folder, "b.log"), "second file");
        File.WriteAllText(Path.Combine(folder, "c.txt"), "not matching");
        var run = h.Start("Processors", host, h.CollectorPort.ToString(), "t1", useUDP, folder, "*.log", "web");
        Assert.True(run.Process.WaitForExit(Harness.Wait));
        Assert.Equal(0, run.Process.ExitCode);
        var lines = h.Lines(TimeSpan.FromSeconds(1));
        lines.Sort();
        return lines;
    }

    [Fact]
    public void MatchingFilesReachTheCollectorOverUdp()
    {
        Assert.Equal(new[] { "web -- t1 -- first file", "web -- t1 -- second file" }, SendFolder("127.0.0.1", "true"));
    }

    [Fact]
    public void MatchingFilesReachTheCollectorOverTls()
    {
        // localhost is one of the names in the collector's certificate.
        Assert.Equal(new[] { "web -- t1 -- first file", "web -- t1 -- second file" }, SendFolder("localhost", "false"));
    }

    [Fact]
    public void FileTooLargeForADatagramIsDroppedAndTheOthersStillGo()
    {
        using var h = new Harness().WithCollector();
        var folder = Directory.CreateDirectory(Path.Combine(h.Dir, "in")).FullName;
        // 70000 bytes is more than one UDP datagram can carry, which is at most 65507 bytes over
        // IPv4.
        File.WriteAllText(Path.Combine(folder, "big.log"), new string('x', 70000));
        File.WriteAllText(Path.Combine(folder, "small.log"), "small file");
        var run = h.Start("Processors", "127.0.0.1", h.CollectorPort.ToString(), "t1", "true", folder, "*.log", "web");
        Assert.True(run.Process.WaitForExit(Harness.Wait));
        Assert.Equal(0, run.Process.ExitCode);
        Assert.Equal(new[] { "web -- t1 -- small file" }, h.Lines(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void MissingFolderExitsWithOneAndIsLogged()
    {
        using var h = new Harness();
        var run = h.Start("Processors", "127.0.0.1", "9", "t1", "true", Path.Combine(h.Dir, "none"), "*", "web");
        Assert.True(run.Process.WaitForExit(Harness.Wait));
        Assert.Equal(1, run.Process.ExitCode);
        Assert.Contains("Error: Directory not found: " + Path.Combine(h.Dir, "none"), h.Log());
    }

    [Fact]
    public void FullLogIsRotatedBeforeTheNextLine()
    {
        using var h = new Harness();
        // Writes a debug log of exactly 10 MiB and passes a port that isn't a number, so the run
        // logs one error and exits with 1.
        File.WriteAllBytes(h.DebugLog, new byte[10 * 1024 * 1024]);
        var run = h.Start("Processors", "127.0.0.1", "port", "t1", "true", h.Dir, "*", "web");
        Assert.True(run.Process.WaitForExit(Harness.Wait));
        Assert.Equal(1, run.Process.ExitCode);
        // The full log is renamed to scollector_debug_1.log unchanged, and the new log holds only
        // the error line, ending in CRLF.
        Assert.Equal(10 * 1024 * 1024, new FileInfo(Path.Combine(h.Dir, "SCollector", "scollector_debug_1.log")).Length);
        Assert.EndsWith("] Invalid server port.\r\n", h.Log());
        Assert.Single(File.ReadAllLines(h.DebugLog));
    }
}
