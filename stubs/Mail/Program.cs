// Stand-ins for the mail hosts of DataSQL.EmailData, on loopback: an SMTP server on port 25 (STARTTLS, AUTH),
// handed on to the SmtpServer package, and SendGrid's API behind an HTTPS proxy (CONNECT) that accepts
// POST /v3/mail/send with the API key given and answers 202 (401 for another key). Each message is kept
// as a file in the folder given; the certificates come from a local CA whose certificate is written there as ca.pem.
// Usage: dotnet run -- <folder> <smtp user> <smtp password> <proxy port> <SendGrid API key>
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Mail
{
    public static class Program
    {
        private static string _folder;
        private static int _count;

        public static void Main(string[] args)
        {
            _folder = args[0];
            Directory.CreateDirectory(_folder);
            X509Certificate2 certificate = Certificate();

            ServiceProvider services = new ServiceProvider();
            services.Add(new DelegatingUserAuthenticator((user, password) => user == args[1] && password == args[2]));
            services.Add(new Store());
            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, 25)).Certificate(certificate)
                    .SupportedSslProtocols(SslProtocols.Tls12 | SslProtocols.Tls13).AuthenticationRequired(true).AllowUnsecureAuthentication(false))
                .Build();
            Task smtp = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);

            TcpListener proxy = new TcpListener(IPAddress.Loopback, int.Parse(args[3]));
            proxy.Start();
            Console.WriteLine("SMTP on 127.0.0.1:25, SendGrid proxy on 127.0.0.1:" + args[3]);
            while (true)
            {
                TcpClient client = proxy.AcceptTcpClient();
                Task.Run(() => SendGrid(client, certificate, args[4]));
            }
        }

        //CA local y certificado del servidor para localhost y api.sendgrid.com
        private static X509Certificate2 Certificate()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            RSA caKey = RSA.Create(2048), key = RSA.Create(2048);
            CertificateRequest caRequest = new CertificateRequest("CN=Back end test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            X509Certificate2 ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
            File.WriteAllText(Path.Combine(_folder, "ca.pem"), ca.ExportCertificatePem());

            CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddDnsName("api.sendgrid.com");
            request.CertificateExtensions.Add(names.Build());
            // The server certificate is issued by a CA created at start-up, so clients must trust
            // the ca.pem written to the folder, whereas the real api.sendgrid.com presents a
            // publicly trusted certificate.
            X509Certificate2 certificate = request.Create(ca, now.AddDays(-1), now.AddYears(1), new byte[] { 1, 2, 3, 4 }).CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        private static void Keep(string extension, byte[] content)
        {
            string name = Path.Combine(_folder, Interlocked.Increment(ref _count).ToString("D4") + extension);
            File.WriteAllBytes(name + ".tmp", content);
            File.Move(name + ".tmp", name);
        }

        private class Store : MessageStore
        {
            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // Unlike a real mail host, nothing is relayed: the raw message is written to a
                // numbered .eml file, and every message is answered OK.
                Keep(".eml", buffer.ToArray());
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        private static void SendGrid(TcpClient client, X509Certificate2 certificate, string key)
        {
            using (client)
            {
                NetworkStream network = client.GetStream();
                // The CONNECT head is read and ignored, so every tunnel ends here whatever host it
                // names, rather than being forwarded the way a real proxy would forward it.
                ReadHead(network);
                byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                network.Write(established, 0, established.Length);

                SslStream tls = new SslStream(network);
                tls.AuthenticateAsServer(certificate);
                string head = ReadHead(tls);
                int length = int.Parse(Regex.Match(head, @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase).Groups[1].Value);
                byte[] body = new byte[length];
                tls.ReadExactly(body);
                bool send = head.StartsWith("POST /v3/mail/send ");
                bool allowed = Regex.IsMatch(head, @"^Authorization:\s*Bearer " + Regex.Escape(key) + "\r$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (send && allowed)
                {
                    Keep(".json", body);
                }
                // Only POST /v3/mail/send is served and any other request gets 404; a wrong key
                // gets 401 with this stub's own error text, not SendGrid's.
                string status = !send ? "404 Not Found" : allowed ? "202 Accepted" : "401 Unauthorized";
                string denied = send && !allowed ? "{\"errors\":[{\"message\":\"clave de API no valida\"}]}" : "";
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + denied.Length + "\r\nConnection: close\r\n\r\n" + denied);
                tls.Write(answer);
                tls.Flush();
            }
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int next = stream.ReadByte();
                head.Append(next < 0 ? throw new IOException("conexion cerrada") : (char)next);
            }
            return head.ToString();
        }
    }
}
