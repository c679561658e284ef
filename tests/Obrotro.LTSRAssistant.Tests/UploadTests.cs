/*
 * Checks the upload of a compliance package to local HTTP services, the saved report package and
 * the server certificate validation callback. Upload tests pick a free loopback port and start
 * either UploadServer or an HttpListener thread on it. They then point both upload URLs in
 * LTSRConstants at that port before the upload starts. Progress comes back through the service's
 * UploadStatusEvent, which the Upload helper collects. Because the URLs and the event live on
 * static or singleton state, each test sets them again and removes its handlers in finally blocks.
 * Certificate tests call the validation callback directly with loaded certificates instead of
 * opening a TLS connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.CISIntegration;
using Obrotro.LTSRAssistant.Common;
using Obrotro.LTSRAssistant.Crypto;
using Obrotro.LTSRAssistant.Stubs.UploadService;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// The upload of the package to the upload service stand-in, its error paths, the saved
    /// report package and the certificate pinning decisions.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// Binds to port 0 so the OS assigns a free loopback port, reads that port and releases it
        /// for the test server to bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The same SecureString conversion as in the scan tests, since PSCredential needs it.
        /// </summary>
        private static PSCredential Credential(string user, string password)
        {
            SecureString secure = new SecureString();
            foreach (char c in password)
            {
                secure.AppendChar(c);
            }
            return new PSCredential(user, secure);
        }

        /// <summary>
        /// Scans the example, uploads its package to the service at the port and gives the last
        /// status event of the upload.
        /// </summary>
        private static UploadStatusEventArgs Upload(int port, string password)
        {
            // A report-only scan runs first so the service has a package to send.
            LTSRAssistantService service = TestService.Initialize();
            service.Scan(TestService.ReportOnly("upload"));
            // Both upload URLs are static, so each upload sets them again to the port of the
            // server its test started.
            LTSRConstants.UploadServiceBTSUrl = new Uri("http://localhost:" + port);
            LTSRConstants.UploadServiceRttfUrl = new Uri("http://localhost:" + port);
            List<UploadStatusEventArgs> events = new List<UploadStatusEventArgs>();
            // The list is locked both when adding and when reading, so events from the
            // asynchronous upload and the final read don't overlap.
            UploadStatusDelegate handler = (sender, e) => { lock (events) { events.Add(e); } };
            service.UploadStatusEvent += handler;
            try
            {
                var task = service.UploadCISPackage(Credential("alice", password), "12345678");
                // Waits at most 60 seconds. The half-second sleep afterwards leaves time for
                // status events still being raised.
                Assert.True(task.AsyncResult.AsyncWaitHandle.WaitOne(60000));
                Thread.Sleep(500);
            }
            finally
            {
                // The handler is removed in finally so later uploads don't add to this list.
                service.UploadStatusEvent -= handler;
            }
            lock (events)
            {
                // The first event must be the prepare step. The last one carries the final state
                // and message the callers check.
                Assert.Equal(Messages.Message.CISUploadMessage_PrepareUploadData, events[0].Message);
                return events.Last();
            }
        }

        [Fact]
        public void UploadedBundleEqualsThePackage()
        {
            int port = FreePort();
            string folder = Path.Combine(TestService.Folder, "uploads");
            Directory.CreateDirectory(folder);
            // UploadServer accepts alice with secret and stores received bundles in the folder.
            UploadServer server = new UploadServer(port, "alice", "secret", folder);
            server.Start();
            try
            {
                UploadStatusEventArgs last = Upload(port, "secret");
                Assert.Equal(UPLOADSTATUS.STATUS_COMPLETE, last.UploadState);
                Assert.Equal(Messages.Message.CISUploadMessage_UploadSuccess, last.Message);
                // The newest file by write time is taken as this upload's bundle, since the folder
                // can hold files from earlier runs.
                string bundle = Directory.GetFiles(folder).OrderBy(File.GetLastWriteTimeUtc).Last();
                Assert.Equal(File.ReadAllBytes(LTSRAssistantService.Instance.ReportCISPackage), File.ReadAllBytes(bundle));

                // A second upload with a wrong password must end fatally with the credential
                // error.
                last = Upload(port, "wrong");
                Assert.Equal(UPLOADSTATUS.STATUS_FATAL, last.UploadState);
                Assert.Equal(Messages.Message.CISUploadError_InvalidCredentialOrToken, last.Message);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ChunksUploadedInParallelMakeTheWholeBundle()
        {
            int port = FreePort();
            string folder = Path.Combine(TestService.Folder, "uploads-parallel");
            Directory.CreateDirectory(folder);
            // The source file sits in the parent of the upload folder, so the final check over the
            // folder sees only received bundles.
            string file = Path.Combine(folder, "..", "large.bin");
            // 7 * 256 KiB + 12345 gives 1,847,353 bytes, which is not a whole number of 256 KiB
            // blocks. Random(7) makes the content the same on every run.
            byte[] data = new byte[7 * 256 * 1024 + 12345];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(file, data);
            UploadServer server = new UploadServer(port, "alice", "secret", folder);
            server.Start();
            try
            {
                TestService.Initialize();
                LTSRConstants.UploadServiceBTSUrl = new Uri("http://localhost:" + port);
                LTSRConstants.UploadServiceRttfUrl = new Uri("http://localhost:" + port);
                // Each of the five runs writes its own bundle, and all of them must match the
                // source byte for byte at the end.
                for (int run = 0; run < 5; run++)
                {
                    // The task is built directly around the generated file rather than a scanned
                    // package.
                    var task = new Obrotro.LTSRAssistant.BusinessLogic.Tasks.CISUploadTask("unused", Credential("alice", "secret"), "1", "d", "t", "1.8.0.0", file);
                    task.Run();
                    Assert.True(task.AsyncResult.AsyncWaitHandle.WaitOne(60000));
                    Thread.Sleep(200);
                    Assert.Equal(Messages.Message.CISUploadMessage_UploadSuccess, task.StatusMessage);
                }
                Assert.All(Directory.GetFiles(folder), bundle => Assert.Equal(data, File.ReadAllBytes(bundle)));
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// A service that issues tokens and a bundle id to anyone and answers every chunk with
        /// the given status code and body.
        /// </summary>
        private static UploadStatusEventArgs UploadToScriptedService(int chunkStatus, string chunkReply)
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            // Answers one request at a time: chunk URLs get the scripted status and body, bundle
            // URLs a fixed id, and all other URLs a token. This lets the upload reach its chunks
            // whatever password is sent.
            Thread serve = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        string path = context.Request.Url.AbsolutePath;
                        // The chunk test comes first, so a path holding both upload_chunk and
                        // bundle gets the scripted reply.
                        bool chunk = path.Contains("upload_chunk");
                        context.Response.StatusCode = chunk ? chunkStatus : 200;
                        byte[] body = Encoding.UTF8.GetBytes(chunk ? chunkReply : path.Contains("bundle") ? "{\"id\":\"b1\"}" : "{\"token\":\"t1\"}");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true };
            serve.Start();
            try
            {
                return Upload(port, "any");
            }
            finally
            {
                // The thread is a background thread, so it can't keep the process alive. Closing
                // the listener makes GetContext throw, which ends the loop through the empty catch
                // blocks.
                listener.Close();
            }
        }

        [Fact]
        public void UploadFailsOnAnMd5MismatchAndOnALastChunkThatIsNotComplete()
        {
            // A 400 reply with an md5_mismatch reason ends the upload fatally with the general
            // upload failure message.
            UploadStatusEventArgs last = UploadToScriptedService(400, "{\"reason\":\"md5_mismatch\"}");
            Assert.Equal(UPLOADSTATUS.STATUS_FATAL, last.UploadState);
            Assert.Equal(Messages.Message.CISUploadError_UplodaFailure, last.Message);

            // A 200 reply whose status is RECEIVED instead of COMPLETE still fails, because the
            // last chunk must report COMPLETE.
            last = UploadToScriptedService(200, "{\"status\":\"RECEIVED\"}");
            Assert.Equal(UPLOADSTATUS.STATUS_FATAL, last.UploadState);
            Assert.Equal("Last upload chunk status is not COMPLETE.", last.Message);
        }

        [Fact]
        public void ShortBadRequestBodyIsReturnedAsSent()
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            try
            {
                // One request is answered with 400 and a short JSON body. SendWebRequest must
                // return that status code and hand the body back unchanged instead of throwing.
                listener.BeginGetContext(ar =>
                {
                    HttpListenerContext context = listener.EndGetContext(ar);
                    context.Response.StatusCode = 400;
                    byte[] body = Encoding.UTF8.GetBytes("{\"id\":\"B1\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                string reply;
                Assert.Equal(400, WebRequestHelper.SendWebRequest((HttpWebRequest)WebRequest.Create("http://localhost:" + port + "/"), null, 0, out reply));
                Assert.Equal("{\"id\":\"B1\"}", reply);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void UploadRefusesANonNumericSupportCase()
        {
            LTSRAssistantService service = TestService.Initialize();
            service.Scan(TestService.ReportOnly("upload-case"));
            // The call itself throws FormatException for 12a, so the error surfaces on the
            // caller's thread.
            Assert.Throws<FormatException>(() => service.UploadCISPackage(Credential("alice", "secret"), "12a"));
        }

        [Fact]
        public void SavedPackageHoldsTheReportsOfTheLastScan()
        {
            LTSRAssistantService service = TestService.Initialize();
            service.Scan(TestService.ReportOnly("save"));
            string package = Path.Combine(TestService.Folder, "save", "package.zip");
            service.SaveComplianceReportPackage(package);
            using (ZipArchive zip = ZipFile.OpenRead(package))
            {
                // Entry names are normalized by turning backslashes into slashes and trimming
                // leading dots and slashes, so ./linuxvda.csv compares as linuxvda.csv.
                string[] names = zip.Entries.Select(e => e.FullName.Replace('\\', '/').TrimStart('.', '/')).ToArray();
                Assert.Contains("ComplianceReport.html", names);
                Assert.Contains("ComplianceReport.xml", names);
                Assert.Contains("ComplianceReport.csv", names);
                Assert.Contains("linuxvda.csv", names);
            }
        }

        /// <summary>
        /// Calls the installed validation callback directly. The request to port 1 is never sent;
        /// it only supplies the URI the pinning event reports. The chain passed in is empty.
        /// </summary>
        private static bool Validate(X509Certificate certificate, SslPolicyErrors errors)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://localhost:1/");
            return ServicePointManager.ServerCertificateValidationCallback(request, certificate, new X509Chain(), errors);
        }

        [Fact]
        public void PinnedCertificatesAreAcceptedAndOthersOnlyWhenTheHandlerAllows()
        {
            LTSRAssistantService service = TestService.Initialize();
            X509Certificate pinned = new X509Certificate(Path.Combine(TestService.Folder, "pinned.pem"));
            X509Certificate unpinned = new X509Certificate(Path.Combine(TestService.Folder, "unpinned.pem"));

            // A pinned certificate is rejected when a name mismatch is reported and accepted with
            // no errors. An unpinned certificate is rejected when no handler intervenes.
            Assert.False(Validate(pinned, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.True(Validate(pinned, SslPolicyErrors.None));
            Assert.False(Validate(unpinned, SslPolicyErrors.None));

            Uri asked = null;
            // A handler that clears AbortConnection lets the unpinned certificate through, and it
            // receives the request URI.
            CertificatePinningEventHandler allow = (sender, e) => { asked = e.RequestUri; e.AbortConnection = false; };
            service.CertificatePinningEvent += allow;
            try
            {
                Assert.True(Validate(unpinned, SslPolicyErrors.None));
                Assert.Equal(new Uri("https://localhost:1/"), asked);
            }
            finally
            {
                // Handlers are removed in finally because the event lives on the shared service
                // instance.
                service.CertificatePinningEvent -= allow;
            }
            // A handler that leaves AbortConnection untouched does not let the certificate
            // through.
            CertificatePinningEventHandler ignore = (sender, e) => { };
            service.CertificatePinningEvent += ignore;
            try
            {
                Assert.False(Validate(unpinned, SslPolicyErrors.None));
            }
            finally
            {
                service.CertificatePinningEvent -= ignore;
            }
        }
    }
}
