/*
 * Posts the client context to the entitlement service's sync route and extracts the zipped license
 * files it returns into the configured target directory. TryInitialize must succeed first because
 * it sets the base address that the relative route needs. Replicate returns true only when new
 * content was extracted; failures at any step are logged and return false, and a response whose
 * Last-Modified is not newer than the last processed one is skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Replication
{
    /// <summary>
    /// The Replication Service is responsible to handle communication with the remote entitlement service.
    /// This will synchronize entitlements/license files from the current entitlement context, based on the current client configuration.
    /// </summary>
    internal class ReplicationService : IReplicationService, IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ReplicationService));

        private readonly ReplicationServiceConfiguration m_ReplicationConfiguration;
        private readonly HttpClient m_HttpClient;
        /// <summary>
        /// Last-Modified of the last extracted response; starts at the minimum value, so any first
        /// response passes the freshness check.
        /// </summary>
        private DateTimeOffset m_LastResponseTimestamp;

        /// <summary>
        /// Initialize a replication service with an optional HTTP message handler.
        /// </summary>
        /// <param name="configuration">Replication service configuration</param>
        /// <param name="httpMessageHandler">The inner http message handler used for the http client. Mainly used for dependency injection and unit testing</param>
        public ReplicationService(ReplicationServiceConfiguration configuration, HttpMessageHandler httpMessageHandler = null)
        {
            m_ReplicationConfiguration = configuration;
            // The logging handler wraps the supplied or default handler, so every sync request is
            // logged under this type's name.
            m_HttpClient = new HttpClient(new LoggingHttpHandler<ReplicationService>(httpMessageHandler ?? new HttpClientHandler()));
        }

        public bool TryInitialize(out string errorMessage)
        {
            errorMessage = null;

            if (!m_ReplicationConfiguration.IsValid(out errorMessage))
            {
                return false;
            }

            m_HttpClient.BaseAddress = m_ReplicationConfiguration.LicenseServiceBaseUrl;
            return true;
        }

        /// <summary>
        /// Replicate previous certificate file and floating license files in the content response from the remote entitlement service. 
        /// </summary>
        /// <returns>If the entitlements was updated</returns>
        public async Task<bool> Replicate()
        {
            // UseLsd selects the v2 route.
            var syncRoute = m_ReplicationConfiguration.UseLsd ? "/v2/license/sync" : "/v1/license/sync";

            // Reads the shared singleton, so its context must be set before replication.
            var clientContext = StatefulEntitlementResolver.Instance.Context;
            var dump = clientContext.Dump();

            //Special treatment for the Machine Binding key align with the old logic that if machine binding key is not retrievable, the fallback is Legacy.MachineBinding1.
            if (clientContext.TryGetValue("Legacy.MachineBinding5", out string machineId) && machineId == null)
            {
                // Written into the shared configuration, so the override also applies to every
                // later replication.
                m_ReplicationConfiguration.ClientContextConfiguration.MachineIdentifierKey = "Legacy.MachineBinding1";
            }

            var clientContextSubmission = new ClientContext(
                             m_ReplicationConfiguration.ClientContextConfiguration.UserIdentifierKey,
                             m_ReplicationConfiguration.ClientContextConfiguration.MachineIdentifierKey,
                             dump);

            // An invalid context is never sent; its serialized form is logged instead.
            if (!clientContextSubmission.IsValid)
            {
                k_Log.Error($"Unable to replicate due to invalid client context: {JsonConvert.SerializeObject(clientContextSubmission)}");
                return false;
            }

            var content = clientContextSubmission.CreateJsonRequestContent();
            k_Log.Info($"Syncing entitlements from {syncRoute}");
            var timer = Stopwatch.StartNew();

            HttpResponseMessage response;
            try
            {
                // The relative route resolves against the base address set in TryInitialize.
                response = await m_HttpClient.PostAsync(syncRoute, content);
            }
            catch (Exception e)
            {
                k_Log.Error($"Exception caught while trying to sync license files, replication failed", e);
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                var responseContent = string.Empty;
                if (response.Content != null)
                {
                    responseContent = $": {await response.Content.ReadAsStringAsync()}";
                }

                k_Log.Error($"Error while sending request to {syncRoute} ({response.StatusCode}){responseContent}");
                return false;
            }

            if (response.Content == null)
            {
                k_Log.Error($"Error while reading response from {syncRoute} ({response.StatusCode}). No content found in the response");
                return false;
            }

            // Check the response timestamp to not process the response if it is not updated
            var lastModifiedTimestampFromResponse = response.Content.Headers.LastModified ?? DateTime.UtcNow;

            // Example: if two syncs are both dated 10:00, the second is skipped and returns false,
            // so the orchestrator does not rebuild its resolver.
            if (lastModifiedTimestampFromResponse <= m_LastResponseTimestamp)
            {
                k_Log.Info($"Entitlements not modified since: {m_LastResponseTimestamp:O}");
                return false;
            }

            using (var contentStream = await response.Content.ReadAsStreamAsync())
            {
                try
                {
                    await UncompressZipArchive(contentStream, m_ReplicationConfiguration.TargetPath);
                }
                catch (Exception e)
                {
                    k_Log.Error($"Error while un-compressing the response from {syncRoute}", e);
                    return false;
                }

                // Stored only after a full extraction, so after a failed extraction the same
                // response is processed again on the next sync.
                m_LastResponseTimestamp = lastModifiedTimestampFromResponse;
                k_Log.Info($"Successfully synced entitlements from {syncRoute} in {timer.Elapsed.TotalSeconds} seconds");
                return true;
            }
        }

        /// <summary>
        /// Existing files with the same names are overwritten; other files in the destination stay
        /// in place.
        /// </summary>
        private static async Task UncompressZipArchive(Stream contentStream, string destination)
        {
            k_Log.Info($"Extracting response content to {destination}");

            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            var destinationRoot = Path.GetFullPath(destination);
            // A trailing separator makes the prefix check exact; without it, an entry resolving to
            // a sibling such as /data/licenses2 would pass for /data/licenses.
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            using (var archive = new ZipArchive(contentStream, ZipArchiveMode.Read))
            {
                var entryCount = archive.Entries.Count;
                var extractedCount = 0;

                foreach (var entry in archive.Entries)
                {
                    var entryFullPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));

                    // An entry resolving outside the root aborts the whole extraction; files
                    // extracted before it remain.
                    if (!entryFullPath.StartsWith(destinationRoot, StringComparison.Ordinal))
                    {
                        throw new IOException($"Zip archive entry {entry.FullName} resolves to a path outside of {destination}");
                    }

                    // If File name is empty (directory), create it; one left by an earlier sync
                    // stays as it is
                    if (entry.Name == string.Empty)
                    {
                        Directory.CreateDirectory(entryFullPath);
                    }
                    else
                    {
                        using (var entryStream = entry.Open())
                        using (var fileStream = new FileStream(entryFullPath, FileMode.Create))
                        {
                            await entryStream.CopyToAsync(fileStream);
                            k_Log.Info($"Extracted file {++extractedCount} of {entryCount} from zip archive/{entry.FullName} to {entryFullPath}");
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // Also disposes the logging handler chain passed to the client.
            m_HttpClient.Dispose();
        }
    }
}
