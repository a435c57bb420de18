/*
 * Supplies package access control lists from three sources: an XML resource embedded in the
 * assembly, a cached XML file under the user's licenses/packages directory, and a remote URL taken
 * from configuration. A remote fetch sends the stored ETag so the server can answer Not Modified,
 * and in that case the cached list is returned. A 200 response is parsed, and the body is written
 * over the cache file only if parsing succeeds. TryInitialize creates the cache directory that the
 * file writes during a remote fetch depend on. The service disposes the injected HttpClient when
 * it is disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Services.Package
{
    public sealed class PackageService : IPackageService
    {
        private readonly ILog k_Log = LogManager.GetLogger(typeof(PackageService));

        private readonly HttpClient m_Client;
        private readonly PackageServiceConfiguration m_Config;
        private readonly PackagesXmlReader m_PackagesXmlReader;
        private readonly string m_PackageAclDir;
        private readonly string m_PackageAclFile;
        /// <summary>
        /// Path of the file holding the last ETag the server sent, stored next to the cached list.
        /// </summary>
        private readonly string m_PackageAclEtag;
        private readonly string m_BundledPackageAclResourceName;

        public PackageService(PackageServiceConfiguration configuration, HttpClient httpClient, PackagesXmlReader packagesXmlReader)
        {
            m_Config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            m_Client = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            m_PackagesXmlReader = packagesXmlReader ?? throw new ArgumentNullException(nameof(packagesXmlReader));

            m_PackageAclDir = Path.Combine(Platform.FileSystem.UnityPaths.UnityUserDirectory, "licenses", "packages");
            m_PackageAclFile = Path.Combine(m_PackageAclDir, "packageAccessControlList.xml");
            m_PackageAclEtag = Path.Combine(m_PackageAclDir, "packageAccessControlList.etag");
            // Built from nameof parts, so it equals
            // Unity.Licensing.Client.bundledPackageAccessControlList.xml.
            m_BundledPackageAclResourceName = $"{nameof(Unity)}.{nameof(Licensing)}.{nameof(Client)}.bundledPackageAccessControlList.xml";
        }

        /// <summary>
        /// Succeeds when the cache directory exists or can be created, and either a remote URL is
        /// configured or a readable cached list already exists. With neither of those, it fails and
        /// names the missing base URL key.
        /// </summary>
        public bool TryInitialize(out string errorMessage)
        {
            errorMessage = null;
            if (!Directory.Exists(m_PackageAclDir))
            {
                try
                {
                    Directory.CreateDirectory(m_PackageAclDir);
                }
                catch (Exception e)
                {
                    errorMessage =
                        $"Error while initializing PackageService. Unable to create local package entitlements directory: {e.Message}";
                    return false;
                }
            }

            if (m_Config.TryGetPackageAccessControlListUrl(out _))
            {
                return true;
            }

            var localPackageAccessControlList = GetLocalPackageAccessControlList();
            if (localPackageAccessControlList == null)
            {
                errorMessage = $"Error while initializing PackageService. Configuration not found: {PackageServiceConfiguration.BaseUrlConfig}";
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Gives both the bundled list and the cached list to PackagesCombiner.Add, then returns
        /// the bundled list object. The cached list is null when its file is missing or unreadable.
        /// </summary>
        public PackageAccessControlList GetAllPackageAccessControlList()
        {
            var bundledPackageAccessControlList = GetBundledPackageAccessControlList();
            var localPackageAccessControlList = GetLocalPackageAccessControlList();

            PackagesCombiner.Add(bundledPackageAccessControlList, localPackageAccessControlList);
            return bundledPackageAccessControlList;
        }
        
        public PackageAccessControlList GetBundledPackageAccessControlList()
        {
            var assembly = Assembly.GetExecutingAssembly();

            // GetManifestResourceStream gives null when no resource has that name. The stream is
            // disposed after the reader returns.
            using var stream = assembly.GetManifestResourceStream(m_BundledPackageAclResourceName);
            if (stream == null)
                return null;
            return m_PackagesXmlReader.Read(stream);
        }

        /// <summary>
        /// Returns null both when the file is absent and when opening or parsing it throws, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public PackageAccessControlList GetLocalPackageAccessControlList()
        {
            if (!File.Exists(m_PackageAclFile))
            {
                return null;
            }

            try
            {
                using var stream = File.OpenRead(m_PackageAclFile);
                return m_PackagesXmlReader.Read(stream, true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when no URL is configured, on cancellation, on any status other than 200 or
        /// 304, or when the download cannot be parsed. disableCache skips both the cached list and
        /// the ETag header.
        /// </summary>
        public async Task<PackageAccessControlList> GetRemotePackageAccessControlList(CancellationToken cancellation, bool disableCache = false)
        {
            if (!m_Config.TryGetPackageAccessControlListUrl(out var pkgAccessControlListUri))
            {
                return null;
            }

            PackageAccessControlList remotePkgAccessControlList = null;

            using var request = new HttpRequestMessage(HttpMethod.Get, pkgAccessControlListUri);
            PackageAccessControlList localPkgAccessControlList = null;

            if (!disableCache)
            {
                localPkgAccessControlList = GetLocalPackageAccessControlList();

                // The ETag is sent only when a readable cached list exists, because a 304 reply
                // returns that list; without one, a 304 would yield null.
                if (File.Exists(m_PackageAclEtag) && localPkgAccessControlList != null)
                {
                    try
                    {
                        var etagValueString = await File.ReadAllTextAsync(m_PackageAclEtag, cancellation).ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(etagValueString))
                        {
                            request.Headers.Add("If-None-Match", etagValueString);
                        }

                        if (cancellation.IsCancellationRequested)
                        {
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        // An unreadable ETag file only means the request goes out without
                        // If-None-Match; the fetch still happens.
                        k_Log.Warn($"An error occured while reading the etag file for package entitlements request ({m_PackageAclEtag}): {e.Message}");
                    }
                }
            }

            try
            {
                using var response = await m_Client.SendAsync(request, cancellation).ConfigureAwait(false);

                if (cancellation.IsCancellationRequested)
                {
                    return null;
                }

                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    k_Log.Info("Packages entitlements not modified since last success, loading cached file.");
                    // Null here when disableCache is set, because localPkgAccessControlList was
                    // never loaded.
                    return localPkgAccessControlList;
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return null;
                }

                // EntityTagHeaderValue.Tag keeps the surrounding quotes, which is the form sent
                // back later in the If-None-Match header.
                var updatedEtag = response.Headers.ETag;
                if (updatedEtag != null)
                {
                    await File.WriteAllTextAsync(m_PackageAclEtag, updatedEtag.Tag, Encoding.ASCII, cancellation).ConfigureAwait(false);

                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }
                }

                // The body is buffered in memory so the same bytes can be parsed first and then
                // written to the cache. Each use rewinds the stream to the start.
                using (var packageAclStream = new MemoryStream())
                {
                    await response.Content.CopyToAsync(packageAclStream).ConfigureAwait(false);

                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }
                    
                    packageAclStream.Seek(0, SeekOrigin.Begin);
                    try
                    {
                        remotePkgAccessControlList = m_PackagesXmlReader.Read(packageAclStream, true);

                        if (cancellation.IsCancellationRequested)
                        {
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        k_Log.Error($"An error occured while reading downloaded package entitlements ({m_PackageAclFile}): {e}");
                    }

                    // A download that failed to parse leaves the existing cache file untouched.
                    if (remotePkgAccessControlList == null)
                        return null;

                    // A failed save is only logged; the parsed list is still returned.
                    try
                    {
                        using var fileStream = File.Create(m_PackageAclFile);
                        
                        packageAclStream.Seek(0, SeekOrigin.Begin);
                        await packageAclStream.CopyToAsync(fileStream, cancellation).ConfigureAwait(false);

                        if (cancellation.IsCancellationRequested)
                        {
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        k_Log.Error($"An error occured while saving the package entitlements to local file ({m_PackageAclFile}): {e}");
                    }
                }
            }
            catch (Exception e)
            {
                // Network and file errors end up here. The result is whatever was parsed before
                // the exception, which is null unless parsing had already finished.
                k_Log.Error($"An error occured while getting package entitlements {e.Message}");
            }
            return remotePkgAccessControlList;
        }
        
        /// <summary>
        /// Disposes the HttpClient passed to the constructor, so that client cannot be used
        /// elsewhere after this call.
        /// </summary>
        public void Dispose()
        {
            m_Client?.Dispose();
        }
    }
}
