/*
 * Talks to the licensing server over HTTP: floating lease acquire, renew and return, and license
 * session activation and destruction. Lease and session requests carry the client context of the
 * shared resolver state, and every request the access token, when there is one. A refused request is logged with the server's problem details and answered with
 * null (or false), never thrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing
{
    public class LicensingService : ILicensingService
    {
        static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingService));
        private readonly LicensingServiceConfiguration m_Configuration;
        private readonly HttpClient m_HttpClient;
        private readonly bool m_DisposeHttpClient;
        private string m_AccessToken;

        public LicensingService(LicensingServiceConfiguration configuration, HttpClient httpClient, bool disposeHttpClient)
        {
            m_Configuration = configuration;
            m_HttpClient = httpClient;
            m_DisposeHttpClient = disposeHttpClient;
        }

        public bool TryInitialize(out string errorMessage)
        {
            var baseUrl = m_Configuration.LicensingServiceBaseUrl;
            if (baseUrl == null)
            {
                errorMessage = "No valid licensing service URL is configured";
                return false;
            }

            errorMessage = null;
            m_HttpClient.BaseAddress ??= baseUrl;
            return true;
        }

        private ClientContext CreateClientContext() => new ClientContext(
            m_Configuration.ClientContextConfiguration.UserIdentifierKey,
            m_Configuration.ClientContextConfiguration.MachineIdentifierKey,
            StatefulEntitlementResolver.Instance.Context?.Dump());

        /// <summary>
        /// Sends the request; on success returns the response, otherwise logs the refusal and returns null.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, HttpContent content = null)
        {
            try
            {
                var request = new HttpRequestMessage(method, route) { Content = content };
                var accessToken = m_AccessToken ?? HeaderHttpHandler.TokenInfo.Token;
                if (!string.IsNullOrEmpty(accessToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var response = await m_HttpClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return response;

                var problem = await response.Content.ReadAsAsync<ProblemDetails>().ConfigureAwait(false);
                k_Log.Error($"Licensing server refused {method} {route} ({(int)response.StatusCode}): {problem?.Title} {problem?.Detail}");
            }
            catch (Exception e)
            {
                k_Log.Error($"Unable to reach the licensing server for {method} {route}", e);
            }

            return null;
        }

        public async Task<LicenseLease> AcquireFloatingLease()
        {
            var response = await SendAsync(HttpMethod.Post, "v1/floating-leases", CreateClientContext().CreateJsonRequestContent()).ConfigureAwait(false);
            return response == null ? null : await response.Content.ReadAsAsync<LicenseLease>().ConfigureAwait(false);
        }

        public async Task<LicenseLease> RenewFloatingLease(string leaseToken)
        {
            var response = await SendAsync(HttpMethod.Put, $"v1/floating-leases/{Uri.EscapeDataString(leaseToken)}", CreateClientContext().CreateJsonRequestContent()).ConfigureAwait(false);
            return response == null ? null : await response.Content.ReadAsAsync<LicenseLease>().ConfigureAwait(false);
        }

        public async Task<bool> ReleaseFloatingLease(string leaseToken)
        {
            return await SendAsync(HttpMethod.Delete, $"v1/floating-leases/{Uri.EscapeDataString(leaseToken)}").ConfigureAwait(false) != null;
        }

        /// <summary>
        /// Answers the session's license XML, or null when refused.
        /// </summary>
        public async Task<Stream> ActivateLicenseSession(string orgId, string sessionId)
        {
            var request = new LicenseSessionRequest { OrganizationId = orgId, SessionId = sessionId, ClientContext = CreateClientContext() };
            var response = await SendAsync(HttpMethod.Post, "v1/license-sessions", HttpExtensions.CreateJsonRequestContent(request)).ConfigureAwait(false);
            return response == null ? null : await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public async Task<string> DestroyLicenseSession(string sessionId)
        {
            var response = await SendAsync(HttpMethod.Delete, $"v1/license-sessions/{Uri.EscapeDataString(sessionId ?? string.Empty)}").ConfigureAwait(false);
            return response == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the given access token as a bearer token with every later request; without one,
        /// requests carry the token the pipe client last sent (HeaderHttpHandler.TokenInfo). False
        /// when there is no token at all.
        /// </summary>
        public bool TrySetupHttpClientAccessToken(string accessToken = null)
        {
            m_AccessToken = string.IsNullOrEmpty(accessToken) ? null : accessToken;
            return !string.IsNullOrEmpty(m_AccessToken ?? HeaderHttpHandler.TokenInfo.Token);
        }

        public Guid GenerateSessionId() => Guid.NewGuid();

        public void Dispose()
        {
            if (m_DisposeHttpClient)
                m_HttpClient.Dispose();
        }
    }
}
