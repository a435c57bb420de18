/*
 * What the pipe server needs of a client connection: a handler that serves the client until it
 * leaves, the per-connection context it keeps, and a factory building one handler per connection.
 * The context gives the session id the orchestrator tracks and the client's context values; the
 * controllers fill it from the handshake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;

namespace Unity.Licensing.Client.Communication
{
    public interface IPipeContext
    {
        Guid SessionId { get; }
        IEnumerable<string> Keys { get; }
        bool TryGetValue(string key, out string value);
    }

    public interface IMutablePipeContext : IPipeContext
    {
        void Update(string protocolVersion, string userAgent);
        string LicenseSessionId { get; set; }
        string OrgId { get; set; }
        string ProjectId { set; }
    }

    internal interface IPipeHandler : IDisposable
    {
        IPipeContext PipeContext { get; }
        void StartAcceptRequests(CancellationToken cancellationToken = default);
    }

    internal interface IPipeHandlerFactory
    {
        IPipeHandler CreatePipeHandler(Stream serverStream, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration);
    }
}
