/*
 * Runs MineTix.Mail end to end against an SMTP server hosted in the test process on 127.0.0.1.
 * StartServer gets a port from FreePort and starts the server in the background. The server uses a
 * Store that captures each received message and, when one is given, a Users authenticator that
 * records the login. Each test builds a Mail, calls Send, and checks the return value, RepeatCount
 * and ErrMsg. It then cancels the server's token before inspecting what Store or Users captured.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace MineTix.Tests
{
    public class MailTests
    {
        /// <summary>
        /// Keeps every message the server receives, with its envelope recipients.
        /// </summary>
        class Store : MessageStore
        {
            /// <summary>
            /// Each entry pairs the envelope recipients, which include CC and BCC addresses that
            /// may not appear in headers, with the parsed message.
            /// </summary>
            public readonly List<(string[] To, MimeMessage Message)> Received = new List<(string[], MimeMessage)>();

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // AsAddress turns each mailbox into a plain user@host string, so tests compare
                // ordinary address strings.
                var to = transaction.To.Select(m => m.AsAddress()).ToArray();
                // The buffer is copied into a MemoryStream so MimeKit can parse it; returning Ok
                // makes the server accept the message.
                Received.Add((to, MimeMessage.Load(new MemoryStream(buffer.ToArray()))));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        /// <summary>
        /// Accepts any login and remembers the last one.
        /// </summary>
        class Users : UserAuthenticator
        {
            public string User;
            public string Pass;

            /// <summary>
            /// Returning true accepts any credentials, so the SSL test checks the sent login
            /// through these fields rather than through a rejection.
            /// </summary>
            public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
            {
                User = user;
                Pass = password;
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port; stopping releases it, so the port either
        /// goes to StartServer or stays closed for the retry test.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts an SMTP server on 127.0.0.1 until the token is cancelled and returns its port.
        /// With a certificate it offers STARTTLS and requires AUTH.
        /// </summary>
        static int StartServer(Store store, CancellationToken token, X509Certificate2 cert = null, Users users = null)
        {
            int port = FreePort();
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(b =>
                {
                    b.Endpoint(new IPEndPoint(IPAddress.Loopback, port));
                    // With a certificate the endpoint offers STARTTLS and requires AUTH, so mail
                    // is accepted only after the client logs in.
                    if (cert != null) b.Certificate(cert).AuthenticationRequired();
                })
                .Build();
            var services = new ServiceProvider();
            services.Add(store);
            if (users != null) services.Add(users);
            // The start task is discarded; the server keeps listening until the token is cancelled
            // in a test's finally block.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(token);
            return port;
        }

        [Fact]
        public void SendsToAllRecipientsWithFallbackFromAndOneAttachment()
        {
            var store = new Store();
            using var cts = new CancellationTokenSource();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "attached");
            // Console output is captured so the test can check what Send writes when the event log
            // is unavailable.
            var console = new StringWriter();
            var oldOut = Console.Out;
            Console.SetOut(console);
            try
            {
                var mail = new Mail
                {
                    smtpServer = "127.0.0.1",
                    smtpPort = StartServer(store, cts.Token),
                    smtpUser = "user@example.org",
                    smtpPass = "secret",
                    mailTo = "a@example.org;;b@example.org;",
                    mailCC = "c@example.org",
                    mailBCC = "d@example.org",
                    mailReplyTo = "reply@example.org",
                    Subject = "Grüße – Tickets",
                    Body = "<p>Schöne Grüße</p>",
                    BodyType = "Html",
                    Attachments = new[] { file, file + ".missing" },
                };

                Assert.True(mail.Send());
                // A RepeatCount of 1 means the first attempt succeeded.
                Assert.Equal(1, mail.RepeatCount);
                Assert.Null(mail.ErrMsg);
            }
            finally
            {
                Console.SetOut(oldOut);
                cts.Cancel();
                File.Delete(file);
            }
            // Off Windows the one event log entry of a Send falls back to the console.
            Assert.Equal("EventLog access is not supported on this platform." + Environment.NewLine, console.ToString());
            var (to, message) = Assert.Single(store.Received);
            // Sorted because recipient order is not part of the expectation; CC and BCC addresses
            // also reach the envelope.
            Assert.Equal(new[] { "a@example.org", "b@example.org", "c@example.org", "d@example.org" }, to.OrderBy(t => t));
            // No sender address is set on the Mail, so From is expected to fall back to smtpUser.
            Assert.Equal("user@example.org", message.From.Mailboxes.Single().Address);
            Assert.Equal("reply@example.org", message.ReplyTo.Mailboxes.Single().Address);
            Assert.Equal("Grüße – Tickets", message.Subject);
            Assert.Equal("<p>Schöne Grüße</p>", message.HtmlBody);
            Assert.Equal(Path.GetFileName(file), ((MimePart)Assert.Single(message.Attachments)).FileName);
        }

        [Fact]
        public void FailuresAreRetriedThreeTimesOnEachSend()
        {
            string file = Path.GetTempFileName();
            // Nothing listens on this port, so every attempt fails and all three retries are used.
            var mail = new Mail { smtpServer = "127.0.0.1", smtpPort = FreePort(), smtpUser = "user@example.org", mailTo = "a@example.org", Attachments = new[] { file } };

            Assert.False(mail.Send());
            Assert.Equal(3, mail.RepeatCount);
            Assert.StartsWith(".Mail > SMTP (2)", mail.ErrMsg);
            Assert.Contains(System.Net.Mail.SmtpStatusCode.GeneralFailure.ToString(), mail.ErrMsg);
            // Failed attempts leave the attachment closed.
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            File.Delete(file);
            // The same instance counts its own three attempts again.
            Assert.False(mail.Send());
            Assert.Equal(3, mail.RepeatCount);

            // An invalid address fails before any connection is made, yet RepeatCount still
            // reaches 3.
            var bad = new Mail { smtpServer = "127.0.0.1", smtpPort = FreePort(), smtpUser = "user@example.org", mailTo = "no address" };
            // The expected text is taken from MailAddress itself, so the assertion holds whatever
            // wording the runtime uses.
            string formatError = Assert.Throws<FormatException>(() => new System.Net.Mail.MailAddress("no address")).Message;
            Assert.False(bad.Send());
            Assert.Equal(3, bad.RepeatCount);
            Assert.Equal(".Mail" + Environment.NewLine + Environment.NewLine + formatError, bad.ErrMsg);
        }

        [Fact]
        public void SslSendsThroughStartTlsWithCredentials()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var store = new Store();
            var users = new Users();
            using var cts = new CancellationTokenSource();
#pragma warning disable SYSLIB0014
            ServicePointManager.ServerCertificateValidationCallback = (sender, c, chain, errors) => c.GetCertHashString() == cert.GetCertHashString();
            try
            {
                var mail = new Mail
                {
                    smtpServer = "127.0.0.1",
                    smtpPort = StartServer(store, cts.Token, cert, users),
                    smtpSSL = true,
                    smtpUser = "user@example.org",
                    smtpPass = "secret",
                    mailTo = "a@example.org",
                    Subject = "SSL",
                    Body = "plain",
                };

                Assert.True(mail.Send(), mail.ErrMsg);
                Assert.Equal(1, mail.RepeatCount);
            }
            finally
            {
                // The callback is global state and is reset here, so it cannot affect other tests.
                ServicePointManager.ServerCertificateValidationCallback = null;
#pragma warning restore SYSLIB0014
                cts.Cancel();
            }
            Assert.Equal("SSL", Assert.Single(store.Received).Message.Subject);
            // These assertions prove AUTH ran over the connection with smtpUser and smtpPass.
            Assert.Equal("user@example.org", users.User);
            Assert.Equal("secret", users.Pass);
        }
    }
}
