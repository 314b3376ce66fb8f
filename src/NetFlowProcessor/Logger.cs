using System;
using System.IO;

public static class Logger
{
    // Define the log file path.
    private static readonly string LogFile = Path.Combine(
        Environment.ExpandEnvironmentVariables("%ProgramW6432%"), "SCollector", "scollector_debug.log");
    private static readonly object LockObj = new object();

    public static void Log(string message)
    {
        string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        int retryCount = 5;
        int delay = 200; // milliseconds

        for (int i = 0; i < retryCount; i++)
        {
            try
            {
                // Rotation and append share the same lock, so no thread can write while the files
                // are being renamed.
                lock (LockObj)
                {
                    RotateIfNeeded(); // Ensure we check the log size before writing
                    File.AppendAllText(LogFile, logEntry + "\r\n");
                    Console.WriteLine(logEntry);
                }
                // The break is reached only when the rotation, the file append and the console
                // write all succeed.
                break; // Exit loop if successful
            }
            catch (IOException ioEx)
            {
                if (i == retryCount - 1)
                {
                    Console.WriteLine("Failed to log message due to IO error: " + ioEx.Message);
                }
                else
                {
                    // Five attempts with 200 ms between them can hold up the caller for about 0.8
                    // seconds.
                    System.Threading.Thread.Sleep(delay);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to log message: " + ex.Message);
                // Other exceptions also retry, but with no delay, so up to five failures are
                // printed one after another.
                continue;
            }
        }
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(LogFile))
            return;

        FileInfo fi = new FileInfo(LogFile);
        if (fi.Length < 10485760)  // 10 MB is 10485760 bytes
            return; // Log file is smaller than 10 MB, no need to rotate

        string directory = Path.GetDirectoryName(LogFile);
        string baseName = Path.GetFileNameWithoutExtension(LogFile);
        string ext = Path.GetExtension(LogFile);

        // Delete the oldest log file if it exists
        string olderFile = Path.Combine(directory, $"{baseName}_3{ext}");
        if (File.Exists(olderFile))
        {
            File.Delete(olderFile);
        }

        // Shift log files: log_2.txt -> log_3.txt, log_1.txt -> log_2.txt
        for (int i = 2; i >= 1; i--)
        {
            string sourceFile = Path.Combine(directory, $"{baseName}_{i}{ext}");
            string destFile = Path.Combine(directory, $"{baseName}_{i + 1}{ext}");
            if (File.Exists(sourceFile))
            {
                File.Move(sourceFile, destFile);
            }
        }

        // Move the current log file to use a `_1` suffix
        string firstBackupFile = Path.Combine(directory, baseName + "_1" + ext);
        // Runs only after the _1 slot was emptied by the shift above; the next append then creates
        // a fresh log file.
        File.Move(LogFile, firstBackupFile);
    }
}
