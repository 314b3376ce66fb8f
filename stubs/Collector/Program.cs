// Stand-in for the central log server (the analyzer) that the four programs forward to.
// Usage: Collector PORT CERTFILE. It makes a self-signed certificate for localhost, 127.0.0.1 and
// collector.example, writes its public part (PEM) to CERTFILE, listens on 127.0.0.1:PORT for TLS
// over TCP and for UDP datagrams, and prints each line or datagram it receives as it arrives.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

int port = int.Parse(args[0]);
string certFile = args[1];

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
names.AddDnsName("collector.example");
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
File.WriteAllText(certFile, created.ExportCertificatePem());
Console.WriteLine($"Collector listening on 127.0.0.1:{port} (TLS and UDP)");

_ = Task.Run(async () =>
{
    while (true)
    {
        var datagram = await udp.ReceiveAsync();
        Console.WriteLine(Encoding.UTF8.GetString(datagram.Buffer).TrimEnd('\r', '\n'));
    }
});

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            {
                await tls.AuthenticateAsServerAsync(certificate);
                using var reader = new StreamReader(tls, Encoding.UTF8);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                    Console.WriteLine(line);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Collector: connection closed: " + ex.Message);
        }
    });
}
