/*
 * Reads every file in one directory that matches a pattern, prefixes each file's text with an app
 * tag and tenant id, and sends it to one host and port. A caller builds the processor with the
 * target settings, then calls ProcessFilesAsync, which lists the files, reads each one whole and
 * hands each message to SendMessageAsync in turn. A flag string picks either one UDP datagram per
 * file or a new TLS-over-TCP connection per file, retried with a growing delay, whose server
 * certificate is checked by ValidateServerCertificate.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace SCollector.Processors
{
    public class FileProcessor
    {
        private readonly string directoryPath;
        private readonly string filePattern;
        private readonly string tenantId;
        private readonly string appTag;
        private readonly string serverHost;
        private readonly int serverPort;
        private readonly string useUDP;

        public FileProcessor(string directoryPath, string filePattern, string tenantId,
                            string appTag, string serverHost, int serverPort, string useUDP)
        {
            if (string.IsNullOrWhiteSpace(directoryPath)) throw new ArgumentNullException(nameof(directoryPath));
            // A null, empty or all-whitespace path throws first; trailing separators are then
            // stripped, so "logs/" becomes "logs".
            this.directoryPath = directoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.filePattern = filePattern ?? throw new ArgumentNullException(nameof(filePattern));
            this.tenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
            this.appTag = appTag ?? throw new ArgumentNullException(nameof(appTag));
            this.serverHost = serverHost ?? throw new ArgumentNullException(nameof(serverHost));
            // Zero and negative ports are rejected; the string settings are only null-checked, so
            // empty strings pass.
            if (serverPort <= 0) throw new ArgumentOutOfRangeException(nameof(serverPort));
            this.serverPort = serverPort;
            this.useUDP = useUDP ?? throw new ArgumentNullException(nameof(useUDP));
        }

        public async Task ProcessFilesAsync(string useUDP)
        {
            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException($"Directory not found: {directoryPath}");
            }

            // Only the top directory is searched, the pattern takes Directory.GetFiles wildcards
            // such as *.log, and files come in whatever order the call returns.
            var files = Directory.GetFiles(directoryPath, filePattern, SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                var fileContent = await File.ReadAllTextAsync(file);
                // For appTag "web", tenantId "t1" and content "hello" the message is "web -- t1 --
                // hello"; each file becomes exactly one message.
                var msg = $"{appTag} -- {tenantId} -- {fileContent}";
                // Files are sent one at a time. A thrown error stops the remaining files, but a
                // TLS send that gives up, or a file too large for a UDP datagram, returns normally
                // and the next file still goes.
                await SendMessageAsync(msg, useUDP);
            }
        }

        private async Task SendMessageAsync(string message, string useUDP)
        {
            
            // Only the exact strings "True" and "true" choose UDP; any other value, including
            // "TRUE" or an empty string, takes the TLS branch.
            if(useUDP == "True" || useUDP == "true")
            {
                // ✅ UDP via .NET UdpClient
                using (var udpClient = new UdpClient())
                {
                    var data = Encoding.UTF8.GetBytes(message);
                    // Only a MessageSize socket error is handled here; any other exception
                    // propagates to ProcessFilesAsync and stops the remaining files.
                    try
                    {
                        await udpClient.SendAsync(data, data.Length, serverHost, serverPort);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
                    {
                        // A message too large for one datagram (about 64 KB) is dropped, and the
                        // caller carries on with the next file.
                        Console.Error.WriteLine($"[{DateTime.UtcNow}] UDP send failed, message of {data.Length} bytes dropped: {ex.Message}");
                    }
                }
            }
            else
            {
                int retryCount = 0;
                int maxRetries = 5; // You can tune this
                TimeSpan delay = TimeSpan.FromSeconds(5); // Initial delay

                // Each pass opens a new connection. With five tries the waits are 5, 10, 20 and 40
                // seconds, and the fifth failure returns without waiting, so the 300-second cap
                // only matters if maxRetries is raised.
                while (true)
                {
                    try
                    {
                        // ✅ TCP over TLS (.NET SslStream)
                        using (var client = new TcpClient())
                        {
                            await client.ConnectAsync(serverHost, serverPort);
                            // Passing false makes disposing the SslStream also close the network
                            // stream, and the callback decides whether the server certificate is
                            // accepted.
                            using (var sslStream = new SslStream(client.GetStream(), false, ValidateServerCertificate))
                            {
                                // The server certificate must match this host name; a rejected
                                // certificate throws and counts as a failed attempt.
                                await sslStream.AuthenticateAsClientAsync(serverHost);
                                var data = Encoding.UTF8.GetBytes(message);
                                // The bytes go out with no length prefix or terminator, and the
                                // connection closes once the using blocks exit after the flush.
                                await sslStream.WriteAsync(data, 0, data.Length);
                                await sslStream.FlushAsync();
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures from connect, handshake or write all land here, and the whole
                        // message is resent on a fresh connection.
                        retryCount++;
                        Console.Error.WriteLine($"[{DateTime.UtcNow}] TLS connection failed (attempt {retryCount}): {ex.Message}");

                        if (retryCount >= maxRetries)
                        {
                            Console.Error.WriteLine("Max retries reached. Giving up on sending this message.");
                            return;
                        }

                        // Wait before retry (exponential backoff, max 5 min)
                        await Task.Delay(delay);
                        delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 300));
                    }
                }
            }
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate,
                                                     X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The certificate is accepted only when there are no policy errors, so a name
            // mismatch, an untrusted chain or a missing certificate fails the handshake.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
