/*
 * Writes timestamped messages to a debug log file and echoes them to the console, retrying when
 * the file is busy. Each write happens under one lock: the log is rotated if it has grown too
 * large, then the line is appended. Rotation keeps up to three older files, numbered _1 (newest)
 * to _3.
 */
using System;
using System.IO;
using System.Threading;

public static class Logger
{
    private static readonly string LogFile = Path.Combine(
        Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
        "SCollector",
        "scollector_debug.log");
    private static readonly object LockObj = new();

    public static void Log(string message)
    {
        string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        int retries = 5;
        int retryDelayMs = 200;

        for (int i = 0; i < retries; i++)
        {
            try
            {
                // The lock keeps rotation and appending by threads of this process from
                // interleaving.
                lock (LockObj)
                {
                    RotateIfNeeded();
                    File.AppendAllText(LogFile, logMessage + "\r\n");
                    Console.WriteLine(logMessage);
                }
                break;
            }
            catch (IOException ex)
            {
                // IO errors get five attempts, 200 ms apart. Only the last failure is printed.
                if (i == retries - 1)
                    Console.WriteLine("Failed to log message due to IO error: " + ex.Message);
                else
                    Thread.Sleep(retryDelayMs);
            }
            catch (Exception ex)
            {
                // Other exceptions print a message, and the loop tries again without waiting.
                Console.WriteLine("Failed to log message: " + ex.Message);
            }
        }
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(LogFile))
            return;

        // 10 * 1024 * 1024 is 10,485,760 bytes. Smaller files are left in place.
        if (new FileInfo(LogFile).Length < 10 * 1024 * 1024)
            return;

        string dir = Path.GetDirectoryName(LogFile)!;
        string name = Path.GetFileNameWithoutExtension(LogFile);
        string ext = Path.GetExtension(LogFile);

        string oldLog3 = Path.Combine(dir, $"{name}_3{ext}");
        // _3 is deleted first because File.Move fails when the target already exists.
        if (File.Exists(oldLog3))
            File.Delete(oldLog3);

        // Counting down moves _2 to _3 before _1 takes the name _2.
        for (int i = 2; i >= 1; i--)
        {
            string from = Path.Combine(dir, $"{name}_{i}{ext}");
            string to = Path.Combine(dir, $"{name}_{i + 1}{ext}");
            if (File.Exists(from))
                File.Move(from, to);
        }

        string new1 = Path.Combine(dir, name + "_1" + ext);
        File.Move(LogFile, new1);
    }
}
