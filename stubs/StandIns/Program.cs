// Stand-in of the outside servers that Post calls, for its tests and example on this machine only:
// a CONNECT relay on 127.0.0.1:8888 (the HTTPS_PROXY target) that hands the hosts below to this
// app's own https endpoint, that endpoint, plain http on 127.0.0.1:4000 (Bee's default base URL, and
// an OpenAI-compatible endpoint) and on 127.0.0.1:11434 (Ollama's port).
// Run by stubs/run as `dotnet StandIns.dll CERT.pem`; the certificate's public part goes to CERT.pem.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

string[] hosts = ["www.sys-all.com", "app.smmcontrol.com", "smssmartegypt.com", "graph.facebook.com",
    "api.ocr.space", "generativelanguage.googleapis.com"];
const int httpsPort = 8443;

var certificate = CreateCertificate(hosts);
File.WriteAllText(args[0], certificate.ExportCertificatePem());

var relay = new TcpListener(IPAddress.Loopback, 8888);
relay.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        _ = RelayAsync(await relay.AcceptTcpClientAsync());
    }
});

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
    kestrel.Listen(IPAddress.Loopback, 4000);
    kestrel.Listen(IPAddress.Loopback, 11434);
});
// Names are answered as written, as the callers read them (ParsedResults, IsErroredOnProcessing).
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
app.MapGateways();
app.MapVision();
app.Run();

// A CONNECT for one of the stood-in hosts is answered with 200 and piped to the https endpoint;
// anything else is refused, so nothing leaves the machine.
async Task RelayAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var head = new StringBuilder();
    var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
    {
        head.Append((char)one[0]);
    }

    var request = head.ToString().Split(' ');
    if (request[0] != "CONNECT" || request.Length < 2 || !hosts.Contains(request[1].Split(':')[0]))
    {
        await stream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        return;
    }

    using var upstream = new TcpClient();
    await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
    await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
    await Task.WhenAny(stream.CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(stream));
}

static X509Certificate2 CreateCertificate(string[] hosts)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=Post stand-ins", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    var names = new SubjectAlternativeNameBuilder();
    foreach (var host in hosts)
    {
        names.AddDnsName(host);
    }

    request.CertificateExtensions.Add(names.Build());
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
}
