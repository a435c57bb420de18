/*
 * Contract linking pipe client lifecycle events to license management. Connect, successful
 * handshake and disconnect are reported per pipe context, organization licenses are set or unset
 * per org id, and the licensing service is exposed for callers.
 */
using System;
using System.Collections.Generic;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.Client.Services
{
    public interface ILicensingOrchestrator : IDisposable
    {
        public ILicensingService LicensingService { get; }
        bool TryInitialize(IEnumerable<string> optionsLicenseFiles, out string errorMessage);
        void OnClientConnected(IPipeContext pipeContext);
        void OnClientHandshakeSuccess(IPipeContext pipeContext);
        void OnClientDisconnected(IPipeContext pipeContext);
        bool TryUpdateResolver(out string errorMessage);

        void SetOrganizationLicense(UnityLicense license, string orgId);
        bool TryUnsetOrganizationLicense(string orgId);
        /// <summary>
        /// Returns a license by session Guid, whereas setting and unsetting key on the org id
        /// string.
        /// </summary>
        bool TryReturnLicense(Guid sessionId);
        bool HasLicensesConfigured();
        bool HasStatefulResolver();
        bool IsOnline();
        bool HasTransientEntitlement();
    }
}
