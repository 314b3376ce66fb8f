/*
 * Writes timestamped debug lines to a log file under the SCollector folder in %ProgramW6432% and
 * echoes each line to the console. Before each append, the file is rotated once it reaches 10 MB,
 * keeping up to three numbered backups. A shared lock serializes rotation and writing across
 * threads in this process.
 */
using System;
using System.IO;
using System.Threading;

public static class Logger
{
    private static readonly string LogFile = Path.Combine(
        Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
        "SCollector", "scollector_debug.log");

    private static readonly object LockObj = new();

    public static void Log(string message)
    {
        string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        int maxRetries = 5;
        int delayMs = 200;

        // Tries up to five times; a successful write reaches the break and ends the loop.
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                // Rotation and the append share one lock so no thread writes while the file is
                // being renamed.
                lock (LockObj)
                {
                    RotateIfNeeded(); // <<< Перед записью ротируем если нужно!
                    File.AppendAllText(LogFile, logEntry + "\r\n");
                    Console.WriteLine(logEntry);
                }
            }
            catch (IOException ex)
            {
                if (i == maxRetries - 1)
                {
                    Console.WriteLine($"Failed to log message due to IO error: {ex.Message}");
                }
                else
                {
                    // An IOException, such as the file being briefly held open elsewhere, waits
                    // 200 ms before the next attempt.
                    Thread.Sleep(delayMs);
                }
                continue;
            }
            catch (Exception ex)
            {
                // Other exceptions are reported and retried at once, without the delay.
                Console.WriteLine($"Failed to log message: {ex.Message}");
                continue;
            }
            break;
        }
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(LogFile))
            return;

        var fileInfo = new FileInfo(LogFile);
        // Rotates only at 10,485,760 bytes or more.
        if (fileInfo.Length < 10 * 1024 * 1024) // 10 MB
            return;

        const int maxBackups = 3;

        string directory = Path.GetDirectoryName(LogFile)!;
        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(LogFile);
        string extension = Path.GetExtension(LogFile);

        // Удалить самый старый backup, если есть
        string oldestBackup = Path.Combine(directory, $"{fileNameWithoutExt}_{maxBackups}{extension}");
        if (File.Exists(oldestBackup))
        {
            File.Delete(oldestBackup);
        }

        // Переименовать backupы вниз
        for (int i = maxBackups - 1; i >= 1; i--)
        {
            // Walking from 2 down to 1 moves _2 to _3 before _1 to _2, so each target is already
            // free.
            string current = Path.Combine(directory, $"{fileNameWithoutExt}_{i}{extension}");
            string next = Path.Combine(directory, $"{fileNameWithoutExt}_{i + 1}{extension}");
            if (File.Exists(current))
            {
                File.Move(current, next);
            }
        }

        // Переименовать оригинальный лог в _1
        string firstBackup = Path.Combine(directory, fileNameWithoutExt + "_1" + extension);
        // For example, scollector_debug.log becomes scollector_debug_1.log, and the next append
        // creates a new file.
        File.Move(LogFile, firstBackup);
    }
}
