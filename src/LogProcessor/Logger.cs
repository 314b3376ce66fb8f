/*
 * Appends timestamped messages to a debug log file under the ProgramW6432 folder and echoes each
 * one to the console. A shared lock covers size-based rotation, the append and the echo, so
 * threads in this process never interleave them. IO failures are retried a few times, with a short
 * sleep between attempts.
 */
using System;
using System.IO;
using System.Threading;

public static class Logger
{
    // Build the log file path from the ProgramW6432 environment variable.
    private static readonly string LogFile =
        Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
                     "SCollector", "scollector_debug.log");

    // Lock to ensure thread-safe writes
    private static readonly object LockObj = new object();

    public static void Log(string message)
    {
        string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";

        const int maxRetries = 5;
        const int delayMs = 200;

        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                lock (LockObj)
                {
                    // Rotation runs before the append, so a file at the limit is renamed first and
                    // AppendAllText then starts a new log.
                    RotateIfNeeded();
                    File.AppendAllText(LogFile, logMessage + "\r\n");
                    Console.WriteLine(logMessage);
                }
                break; // Success, exit loop
            }
            catch (IOException ex)
            {
                // On the fifth IO failure the message is dropped, and only the error goes to the
                // console.
                if (attempt == maxRetries - 1)
                {
                    Console.WriteLine("Failed to log message due to IO error: " + ex.Message);
                }
                else
                {
                    Thread.Sleep(delayMs); // Wait and retry
                }
            }
            catch (Exception ex)
            {
                // This branch neither breaks nor sleeps, so the loop tries again at once, up to
                // the five-attempt limit.
                Console.WriteLine("Failed to log message: " + ex.Message);
            }
        }
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(LogFile)) return;
        var fileInfo = new FileInfo(LogFile);
        // The threshold is 10,485,760 bytes.
        if (fileInfo.Length < 10 * 1024 * 1024) return;

        // Rotate: shift old logs, then rename current log.
        string directory = Path.GetDirectoryName(LogFile);
        string fileNameNoExtension = Path.GetFileNameWithoutExtension(LogFile);
        string extension = Path.GetExtension(LogFile);

        string oldest = Path.Combine(directory, $"{fileNameNoExtension}_3{extension}");
        if (File.Exists(oldest))
            File.Delete(oldest);

        // Shift older logs.
        for (int i = 2; i >= 1; i--)
        {
            string currentLog = Path.Combine(directory, $"{fileNameNoExtension}_{i}{extension}");
            string nextLog = Path.Combine(directory, $"{fileNameNoExtension}_{i + 1}{extension}");
            if (File.Exists(currentLog))
            {
                File.Move(currentLog, nextLog);
            }
        }

        // Finally, move the current log to _1.
        string rotatedLog = Path.Combine(directory, fileNameNoExtension + "_1" + extension);
        // At most three rotated files are kept, _1 being the newest.
        File.Move(LogFile, rotatedLog);
    }
}
