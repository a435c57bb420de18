/*
 * The client's background services: the async timer behind the package enforcer, entitlement
 * replication with its zip extraction, and the HTTP logging handler every service request passes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Replication;
using Xunit;

namespace Unity.Licensing.Tests
{
    [Collection("Client")]
    public class ClientServiceTests
    {
        readonly StandInFixture m_Client;

        public ClientServiceTests(StandInFixture client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Answers every request with whatever the delegate builds, without any network access, so
        /// each test decides the response of each call.
        /// </summary>
        class ReplyHandler : HttpMessageHandler
        {
            readonly Func<HttpResponseMessage> m_Reply;

            public ReplyHandler(Func<HttpResponseMessage> reply)
            {
                m_Reply = reply;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(m_Reply());
        }

        [Fact]
        public void AsyncTimer_StopsWhenItsCallbackFailsAndCanStartAgain()
        {
            // The callback throws on every tick, so the timer must leave the Started state on its
            // own.
            using var timer = new AsyncTimer(_ => throw new HttpRequestException("offline"));
            timer.Start();
            // Waits at most ten seconds; if the state never changes, the Equal below fails instead
            // of the test hanging.
            SpinWait.SpinUntil(() => timer.State != AsyncTimer.TimerState.Started, 10000);
            Assert.Equal(AsyncTimer.TimerState.Stopped, timer.State);
            // Starting again after the failure must not throw.
            timer.Start();
        }

        [Fact]
        public async Task Replicate_ExtractsALaterArchiveOverTheFoldersOfAnEarlierOne()
        {
            var target = Path.Combine(m_Client.Home, "replicated");
            using var services = new ServicesConfiguration();
            services.Initialize();
            // The remote configuration is set by hand, so targetPath sends the extracted files
            // into the test's Home folder.
            services.RemoteJsonConfiguration = new JObject { ["licensingServiceBaseUrl"] = "http://localhost", ["targetPath"] = target };
            var configuration = new ReplicationServiceConfiguration(services);
            StatefulEntitlementResolver.Instance.Context = ContextProviderFactory.CreateInstance(configuration.ClientContextConfiguration);

            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // A directory entry, named with a trailing slash, comes before the file, so the
                // archive holds a folder as well as a file inside it.
                archive.CreateEntry("org/");
                using var writer = new StreamWriter(archive.CreateEntry("org/license.xml").Open());
                writer.Write("<root />");
            }
            // Each reply sets Last-Modified one minute past the previous reply through the
            // captured variable: the first reply is now plus one minute, the second now plus two.
            // The second Replicate therefore sees a newer archive and extracts it again over the
            // folder the first one created.
            var lastModified = DateTimeOffset.UtcNow;
            using var replication = new ReplicationService(configuration, new ReplyHandler(() =>
                new HttpResponseMessage { Content = new ByteArrayContent(zip.ToArray()) { Headers = { LastModified = lastModified = lastModified.AddMinutes(1) } } }));

            Assert.True(replication.TryInitialize(out _));
            Assert.True(await replication.Replicate());
            Assert.True(await replication.Replicate());
            // After the second extraction over the existing org folder, the file still holds the
            // archive's content.
            Assert.Equal("<root />", File.ReadAllText(Path.Combine(target, "org", "license.xml")));
        }

        [Fact]
        public async Task LoggingHttpHandler_ReturnsAnUnsuccessfulResponseWithAnEmptyProblemBody()
        {
            // The inner handler replies 403 with an empty problem+json body; the logging handler
            // must hand that response back rather than throw while reading the body.
            using var client = new HttpClient(new LoggingHttpHandler<ClientServiceTests>(new ReplyHandler(() =>
                new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("", Encoding.UTF8, "application/problem+json") })));
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("http://localhost/")).StatusCode);
        }
    }
}
