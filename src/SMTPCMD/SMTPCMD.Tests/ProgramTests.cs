/*
 * Runs the built SMTPCMD.dll through `dotnet` as a child process against an SmtpServer that each
 * test starts in this process on a loopback port. Store records every delivered message with its
 * envelope recipients, whether the connection was under TLS, and the signed-in user. Tests then
 * assert on the program's standard output, its exit code and what Store captured. Start must come
 * before Run, since Run needs the port Start chose. A self-signed certificate is shared by all
 * servers, and its PEM file is named to the child through SSL_CERT_FILE.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace SMTPCMD.Tests
{
    // Runs the built SMTPCMD.dll as a user would, against an SMTP server started in this process.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Raw is the whole DATA payload decoded as UTF-8, while Recipients are the envelope RCPT
        /// addresses, so a Bcc address appears in Recipients but not in Raw's headers.
        /// </summary>
        record Received(string Raw, string[] Recipients, bool Secure, string User);

        class Store : MessageStore
        {
            /// <summary>
            /// The chosen port is kept here so tests can pass the same number to the /port switch.
            /// </summary>
            public int Port;
            public readonly List<Received> Messages = new List<Received>();

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // Additions are locked because the server calls SaveAsync from its own session
                // tasks.
                lock (Messages) Messages.Add(new Received(Encoding.UTF8.GetString(buffer.ToArray()), transaction.To.Select(m => m.AsAddress()).ToArray(), context.Pipe.IsSecure, context.Authentication.User));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        class Authenticator : UserAuthenticator
        {
            public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
            {
                // Only the exact pair "CORP\alice" and "pa:ss" succeeds, so a pass shows the
                // program joined /domain and /username with a backslash and kept the colon inside
                // the password value.
                return Task.FromResult(user == "CORP\\alice" && password == "pa:ss");
            }
        }

        /// <summary>
        /// The certificate is valid from one day before to one day after the run starts, and its
        /// CN=localhost matches the host name the SSL test connects to.
        /// </summary>
        static readonly X509Certificate2 Certificate = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        static readonly string CertificateFile = Path.GetTempFileName();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        int exitCode;

        static ProgramTests()
        {
            // Written once per run, before any test uses CertificateFile.
            File.WriteAllText(CertificateFile, Certificate.ExportCertificatePem());
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so cancelling here ends the server that test
        /// started.
        /// </summary>
        public void Dispose() => stop.Cancel();

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which is released on Stop and returned;
        /// UnreachableServerIsReported relies on nothing listening there afterwards.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        Store Start(bool authenticationRequired = false)
        {
            var store = new Store { Port = FreePort() };
            var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, store.Port)).AllowUnsecureAuthentication().AuthenticationRequired(authenticationRequired).Certificate(Certificate))
                .Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(store);
            services.Add(new Authenticator());
            // The start task is not awaited; the server keeps running until stop is cancelled.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
            return store;
        }

        string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SMTPCMD.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["SSL_CERT_FILE"] = CertificateFile;
            using var process = Process.Start(start);
            // Output is read to the end before WaitForExit, so a child that fills the pipe cannot
            // block while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }

        [Fact]
        public void PlainTextMailReachesEveryRecipient()
        {
            var store = Start();
            string output = Run("/server:127.0.0.1", "/port:" + store.Port, "/from:me@example.com", "/to:a@example.com,b@example.com",
                "/cc:c@example.com", "/bcc:d@example.com", "/replyto:r@example.com", "/subject:Hello: there", "/body:Plain words");

            Assert.Contains("Message has been sent.", output);
            var message = Assert.Single(store.Messages);
            // Ordered before comparing, so recipient order is not checked, only that To, Cc and
            // Bcc addresses all reached the envelope.
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com" }, message.Recipients.Order());
            Assert.Contains("To: a@example.com, b@example.com\r\n", message.Raw);
            Assert.Contains("Cc: c@example.com\r\n", message.Raw);
            Assert.Contains("Reply-To: r@example.com\r\n", message.Raw);
            // The subject holds a colon, which checks that only the first colon of a switch
            // separates its name from its value.
            Assert.Contains("Subject: Hello: there\r\n", message.Raw);
            Assert.DoesNotContain("Bcc:", message.Raw);
            Assert.Contains("Plain words", message.Raw);
        }

        [Fact]
        public void BodyFromFileIsSentAsHtml()
        {
            var store = Start();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<b>Bold</b>");
            // When /body names an existing file, its contents become the body.
            Run("/server:127.0.0.1", "/port:" + store.Port, "/from:me@example.com", "/to:a@example.com", "/body:" + file);

            string raw = Assert.Single(store.Messages).Raw;
            Assert.Contains("Content-Type: text/html", raw);
            Assert.Contains("<b>Bold</b>", raw);
        }

        [Fact]
        public void ExistingFilesAreAttachedAndMissingOnesReported()
        {
            var store = Start();
            // missing is built from first's path plus a suffix, so no such file is created.
            string first = Path.GetTempFileName(), second = Path.GetTempFileName(), missing = first + ".missing";
            File.WriteAllText(first, "first file");
            File.WriteAllText(second, "second file");
            string output = Run("/server:127.0.0.1", "/port:" + store.Port, "/from:me@example.com", "/to:a@example.com", "/attachments:" + first + "," + second + "," + missing);

            Assert.Contains("Cannot attach '" + missing + "'. File not found.", output);
            Assert.Contains("Message has been sent.", output);
            string raw = Assert.Single(store.Messages).Raw;
            foreach (string file in new[] { first, second })
            {
                Assert.Contains("name=" + Path.GetFileName(file), raw);
                // The file contents are short enough that their Base64 should fit on one encoded
                // line, which lets Contains match the full string.
                Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(file)), raw);
            }
        }

        [Fact]
        public void CredentialsWithDomainSignInAndAWrongPasswordIsRefused()
        {
            var store = Start(authenticationRequired: true);
            string[] send = { "/server:127.0.0.1", "/port:" + store.Port, "/from:me@example.com", "/to:a@example.com", "/username:alice", "/domain:CORP" };
            // With a wrong password the server rejects the send and the program prints the
            // server's reply text.
            string refused = Run(send.Append("/password:wrong").ToArray());
            Assert.Contains("The server response was: authentication required", refused);
            Assert.DoesNotContain("Message has been sent.", refused);
            Assert.Empty(store.Messages);

            Assert.Contains("Message has been sent.", Run(send.Append("/password:pa:ss").ToArray()));
            Assert.Equal("CORP\\alice", Assert.Single(store.Messages).User);
        }

        [Fact]
        public void SslSendsOverStartTlsWithDefaultSubjectAndBody()
        {
            var store = Start();
            Assert.Contains("Message has been sent.", Run("/server:localhost", "/port:" + store.Port, "/ssl", "/from:me@example.com", "/to:a@example.com"));

            var message = Assert.Single(store.Messages);
            Assert.True(message.Secure);
            // With no /subject or /body, the program's default texts are sent.
            Assert.Contains("Subject: SMTPCMD.EXE | zenleren\r\n", message.Raw);
            Assert.Contains("Hello from the SMTPCMD.EXE utility", message.Raw);
        }

        [Fact]
        public void MissingRequiredSwitchesShowHelpAndSendNothing()
        {
            var store = Start();
            // Running with no arguments prints the usage listing.
            Assert.Contains("/Attachments:<Attachment(s) file path>", Run());
            // /to is left out, so the program should print help and stop before attempting a send.
            string output = Run("/server:127.0.0.1", "/port:" + store.Port, "/from:me@example.com");
            Assert.Contains("Parameters:", output);
            Assert.DoesNotContain("Attempting to send message...", output);
            Assert.Empty(store.Messages);
        }

        [Fact]
        public void UnreachableServerIsReported()
        {
            string output = Run("/server:127.0.0.1", "/port:" + FreePort(), "/from:me@example.com", "/to:a@example.com");
            Assert.Contains("Failure sending mail.", output);
            Assert.DoesNotContain("Message has been sent.", output);
            // Set by Run from the child process, a failed send must end with exit code 1.
            Assert.Equal(1, exitCode);
        }
    }
}
