// Stand-in for the program's mail server (smtp.gmail.com): a small SMTP server on 127.0.0.1 port 587
// with STARTTLS and authentication, which saves each message it receives as mail/<number>.eml.
// Usage: dotnet run --project stubs/SmtpStandIn -- <account> <password>
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpStandIn
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // A self-signed certificate for localhost, which the mailing program trusts through SSL_CERT_FILE=cert.pem.
            CertificateRequest request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText("cert.pem", certificate.ExportCertificatePem());

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, 587)).Certificate(certificate).AuthenticationRequired())
                .Build();
            ServiceProvider services = new ServiceProvider();
            services.Add(new DelegatingUserAuthenticator((user, password) => user == args[0] && password == args[1]));
            services.Add(new MailFolder());
            Task running = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
            Console.WriteLine("Listening on 127.0.0.1:587");
            await running;
        }
    }

    class MailFolder : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory("mail");
            // Each message is only written to a numbered file and is never delivered to its
            // recipients, unlike a real mail server, which relays it.
            string file = Path.Combine("mail", (Directory.GetFiles("mail").Length + 1) + ".eml");
            await File.WriteAllBytesAsync(file, buffer.ToArray(), cancellationToken);
            Console.WriteLine("Message " + file + " to " + string.Join(", ", transaction.To.Select(to => to.User + "@" + to.Host)));
            return SmtpResponse.Ok;
        }
    }
}
