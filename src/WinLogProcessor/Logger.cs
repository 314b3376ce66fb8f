/*
 * Writes timestamped lines to a debug log file under the 64-bit Program Files folder and echoes
 * them to the console. Log holds a shared lock while it rotates and appends, and retries on IO
 * errors. Once the file reaches 10 MB, RotateIfNeeded shifts it into numbered backups, keeping at
 * most three.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

public static class Logger
{
    private static readonly string LogFile = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), "SCollector", "scollector_debug.log");
    /// <summary>
    /// Shared by every caller in the process, so a rotation and an append never interleave.
    /// </summary>
    private static readonly object LockObj = new object();

    public static void Log(string message)
    {
        string messageLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        const int maxRetries = 5;
        const int delayMs = 200;
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                lock (LockObj)
                {
                    // Rotation runs inside the lock, so no other thread appends between the size
                    // check and the move.
                    RotateIfNeeded();
                    File.AppendAllText(LogFile, messageLine + "\r\n");
                    Console.WriteLine(messageLine);
                }
                break;  // Success—exit loop
            }
            catch (IOException ex)
            {
                // After the fifth failure the message is dropped; the four earlier waits add up to
                // 800 ms.
                if (attempt == maxRetries - 1)
                {
                    Console.WriteLine("Failed to log message due to IO error: " + ex.Message);
                }
                else
                {
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
            catch (Exception ex)
            {
                // Other errors retry without delay, so one message can print up to five failure
                // lines.
                Console.WriteLine("Failed to log message: " + ex.Message);
                continue;
            }
        }
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(LogFile))
            return;

        var fileInfo = new FileInfo(LogFile);
        if (fileInfo.Length < 10 * 1024 * 1024) // 10MB
            return;

        string dir = Path.GetDirectoryName(LogFile);
        string nameWithoutExt = Path.GetFileNameWithoutExtension(LogFile);
        string ext = Path.GetExtension(LogFile);

        // The oldest backup is deleted first because File.Move fails when its destination already
        // exists.
        string oldest = Path.Combine(dir, $"{nameWithoutExt}_{3}{ext}");
        if (File.Exists(oldest))
            File.Delete(oldest);

        // Shifts from the highest number down (_2 to _3, then _1 to _2), so no move lands on a
        // file that hasn't been shifted yet.
        for (int i = 2; i >= 1; i--)
        {
            string src = Path.Combine(dir, $"{nameWithoutExt}_{i}{ext}");
            string dest = Path.Combine(dir, $"{nameWithoutExt}_{i + 1}{ext}");
            if (File.Exists(src))
                File.Move(src, dest);
        }

        string first = Path.Combine(dir, nameWithoutExt + "_1" + ext);
        // The live log file is now gone, and the next append creates a new one.
        File.Move(LogFile, first);
    }
}
