/*
 * Checks single rules without the server: DateUtils' 90-day cap, JSON reading that depends on the
 * response's media type, FileService's choice of target folder and its unzipping, and how
 * Authenticator turns sign-in answers into exceptions and retries a call after a refresh.
 * ReplyHandler replaces HTTP: it hands out queued replies in order and records each Authorization
 * header. OneFileClient replaces the tachograph service and returns one settable file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using TachoShareAgent;
using TachoShareAgent.Model;
using TachoShareAgent.Service;
using Xunit;

namespace TachoShare.Tests
{
    /// <summary>
    /// The rules the jobs rest on: date ranges, where files are written, how the sign-in server's
    /// answers are read.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void ARangeIsCappedAtNinetyDays()
        {
            // From 2026-01-01, 90 days end on 2026-04-01 (31 + 28 + 31 days), so a to date of
            // 2026-05-31 is cut there. A to date of 2026-03-01, only 59 days on, stays as it is,
            // and with no from the to date is returned unchanged.
            var from = new LocalDate(2026, 1, 1);
            Assert.Equal(new LocalDate(2026, 4, 1), DateUtils.GetValidDateRange(from, new LocalDate(2026, 5, 31)));
            Assert.Equal(new LocalDate(2026, 3, 1), DateUtils.GetValidDateRange(from, new LocalDate(2026, 3, 1)));
            Assert.Equal(new LocalDate(2026, 5, 31), DateUtils.GetValidDateRange(null, new LocalDate(2026, 5, 31)));
            Assert.Equal(new LocalDate(2026, 4, 1), DateUtils.AddMaxPeriodToDate(from));
        }

        [Fact]
        public void JsonIsParsedOnlyFromAnApplicationJsonResponse()
        {
            var json = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"access_token\":\"a\"}", Encoding.UTF8, "application/json") };
            Assert.Equal("a", MediaTypeNamesExtra.ApplicationExtra.ParseJsonResponse<Token>(json).Result.AccessToken);

            var html = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html/>", Encoding.UTF8, "text/html") };
            // A 200 answer typed text/html is refused. Wait wraps the failure in an
            // AggregateException, so the media-type exception is its inner exception.
            var error = Assert.Throws<AggregateException>(() => MediaTypeNamesExtra.ApplicationExtra.ParseJsonResponse<Token>(html).Wait());
            Assert.IsType<UnexpectedResponseMediaTypeException>(error.InnerException);
        }

        [Fact]
        public void TheFileServiceWritesOnlyInsideItsFolderAndUnzipsOnlyDriverFiles()
        {
            // The folder name is unique for each run, and the folder is deleted with all its
            // contents in finally.
            string folder = Path.Combine(Path.GetTempPath(), "tachoshare-files-" + Guid.NewGuid().ToString("N"));
            var client = new OneFileClient();
            try
            {
                var service = new FileService(client, FileFormat.DDD, folder, true, false, new TestLogFactory());

                // Vehicle files go under folder/vehicles, so the name ../outside.ddd would resolve
                // to folder/outside.ddd. The service must refuse it, report false and write
                // nothing there.
                client.File = new ExportableTachoFile { name = "../outside.ddd", data = Encoding.ASCII.GetBytes("outside of the folder") };
                Assert.False(service.RequestFile("VIN", null, new LocalDate(2026, 1, 1)).Result);
                Assert.False(File.Exists(Path.Combine(folder, "outside.ddd")));

                // A zip fetched for a driver is unpacked into folder/drivers, one file for each
                // entry.
                client.File = new ExportableTachoFile { name = "card.zip", data = Zip("a.ddd", "b.ddd") };
                Assert.True(service.RequestFile("CARD", 0x0D, null, new LocalDate(2026, 1, 1)).Result);
                Assert.True(File.Exists(Path.Combine(folder, "drivers", "a.ddd")));
                Assert.True(File.Exists(Path.Combine(folder, "drivers", "b.ddd")));

                // The same zip fetched for a vehicle is written as is, under its own name.
                Assert.True(service.RequestFile("VIN", null, new LocalDate(2026, 1, 1)).Result);
                Assert.True(File.Exists(Path.Combine(folder, "vehicles", "card.zip")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheAuthenticatorTellsBadCredentialsFromOtherRefusals()
        {
            // The error code is the same in the first two answers and only the description
            // differs. Only "Invalid user credentials" becomes InvalidUserCredentialsException;
            // any other refusal, or a 503, is a ServerResponseException whose formatted text keeps
            // the error code. Format gives null for any other exception type.
            Assert.IsType<InvalidUserCredentialsException>(LoginAnswered(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\",\"error_description\":\"Invalid user credentials\"}"));
            var refused = Assert.IsType<ServerResponseException>(LoginAnswered(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\",\"error_description\":\"Account disabled\"}"));
            Assert.Contains("invalid_grant", ServerResponseException.Format(refused));
            Assert.IsType<ServerResponseException>(LoginAnswered(HttpStatusCode.ServiceUnavailable, "{}"));
            Assert.Null(ServerResponseException.Format(new IOException()));
        }

        [Fact]
        public void AServiceCallNeedsATokenAndIsRetriedOnceAfterARefresh()
        {
            var handler = new ReplyHandler();
            var authenticator = new Authenticator(new TestLogFactory(), new HttpClient(handler));
            // The request is built by a factory because an HttpRequestMessage cannot be sent
            // twice, and the retry needs a fresh one.
            Func<HttpRequestMessage> request = () => new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:9/vehicles");
            // No reply is queued, so a request that went out would fail on the empty queue.
            // Getting TokenNotPresentException shows the token check comes first.
            var noToken = Assert.Throws<AggregateException>(() => authenticator.AuthenticateAndSend(new HttpClient(handler), request).Wait());
            Assert.IsType<TokenNotPresentException>(noToken.InnerException);

            authenticator.AuthToken = new Token { AccessToken = "old", RefreshToken = "refresh" };
            // The replies come in order: 401 to the old token, the refresh's new tokens, then 401
            // to the new token. A second retry would find the queue empty and throw, so getting
            // the last 401 back shows the call is retried only once.
            handler.Replies.Enqueue(new HttpResponseMessage(HttpStatusCode.Unauthorized));
            handler.Replies.Enqueue(Json(HttpStatusCode.OK, "{\"access_token\":\"new\",\"refresh_token\":\"refresh2\"}"));
            handler.Replies.Enqueue(new HttpResponseMessage(HttpStatusCode.Unauthorized));
            Assert.Equal(HttpStatusCode.Unauthorized, authenticator.AuthenticateAndSend(new HttpClient(handler), request).Result.StatusCode);
            // Index 1 holds the refresh request, so the retried call at index 2 must carry the new
            // access token, and the new refresh token must replace the old one.
            Assert.Equal("Bearer new", handler.Authorizations[2]);
            Assert.Equal("refresh2", authenticator.AuthToken.RefreshToken);
        }

        /// <summary>
        /// Queues one reply, logs in, and returns the exception Login fails with, taken out of the
        /// AggregateException that Wait throws.
        /// </summary>
        private static Exception LoginAnswered(HttpStatusCode status, string body)
        {
            var handler = new ReplyHandler();
            handler.Replies.Enqueue(Json(status, body));
            var authenticator = new Authenticator(new TestLogFactory(), new HttpClient(handler));
            return Assert.Throws<AggregateException>(() => authenticator.Login("fleet", "driver", "secret").Wait()).InnerException;
        }

        private static HttpResponseMessage Json(HttpStatusCode status, string body)
        {
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }

        private static byte[] Zip(params string[] names)
        {
            // The archive is disposed before ToArray so its central directory gets written.
            // Disposing it also closes the MemoryStream, and ToArray still works on a closed
            // MemoryStream.
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (string name in names)
                    {
                        using (var entry = new StreamWriter(archive.CreateEntry(name).Open()))
                        {
                            entry.Write("tachograph data " + name);
                        }
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Dequeue throws on an empty queue, so any request beyond the queued replies fails the
        /// test.
        /// </summary>
        private class ReplyHandler : HttpMessageHandler
        {
            public readonly Queue<HttpResponseMessage> Replies = new Queue<HttpResponseMessage>();
            public readonly List<string> Authorizations = new List<string>();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The entry is null when the request carries no Authorization header.
                Authorizations.Add(request.Headers.Authorization?.ToString());
                return Task.FromResult(Replies.Dequeue());
            }
        }

        /// <summary>
        /// Returns the one File for any vehicle or driver request, whatever the id, dates or format
        /// are; the other calls throw NotSupportedException.
        /// </summary>
        private class OneFileClient : ITachoShareClient
        {
            public ExportableTachoFile File;

            public Task<ExportableTachoFile> GetVehicleFile(string vin, LocalDate? from, LocalDate? to, FileFormat format)
            {
                return Task.FromResult(File);
            }

            public Task<ExportableTachoFile> GetDriverFile(string cardNumber, byte countryCode, LocalDate? from, LocalDate? to, FileFormat format)
            {
                return Task.FromResult(File);
            }

            public Task<VehiclesList> GetVehicles() { throw new NotSupportedException(); }
            public Task<DriversList> GetDrivers() { throw new NotSupportedException(); }
            public Task<AppVersionRest> GetNextAppVersion(string currentAppVersion) { throw new NotSupportedException(); }
            public Task<InstallerRest> GetVersionInstaller(long versionId) { throw new NotSupportedException(); }
        }
    }
}
