/*
 * Contract for floating seat leases and license sessions, with asynchronous network-style
 * operations and synchronous setup through initialization and access-token configuration.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing
{
    public interface ILicensingService : IDisposable
    {
        bool TryInitialize(out string errorMessage);
        Task<LicenseLease> AcquireFloatingLease();
        Task<bool> ReleaseFloatingLease(string leaseToken);
        Task<LicenseLease> RenewFloatingLease(string leaseToken);
        /// <summary>
        /// Activation yields a Stream and destruction a string, both keyed by session id text,
        /// while GenerateSessionId produces a Guid.
        /// </summary>
        Task<Stream> ActivateLicenseSession(string orgId, string sessionId);
        Task<string> DestroyLicenseSession(string sessionId);
        bool TrySetupHttpClientAccessToken(string accessToken = null);
        Guid GenerateSessionId();
    }
}
