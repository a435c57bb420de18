/*
 * Takes a signed license for an organization from the client. The license goes through the same
 * reading and signature checks as license files (LicenseFilesMapper against the embedded
 * certificates); a license that fails them is refused with 400, otherwise it becomes the
 * organization's license and the shared resolver is rebuilt with it.
 */
using System.IO;
using System.Linq;
using System.Net;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class UpdateLicenseController : Controller<UpdateLicenseRequest>
    {
        private readonly IMutablePipeContext m_PipeContext;
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly ILicensePublicKeyCertificateStore m_CertificateStore;

        public UpdateLicenseController(IMutablePipeContext pipeContext, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration, ILicensePublicKeyCertificateStore certificateStore)
        {
            m_PipeContext = pipeContext;
            m_Orchestrator = orchestrator;
            m_CertificateStore = certificateStore;
        }

        public override Response HandleRequest(UpdateLicenseRequest request)
        {
            var orgId = request.OrgId ?? m_PipeContext.OrgId;
            if (string.IsNullOrEmpty(orgId) || string.IsNullOrEmpty(request.License))
                throw new ApiException(HttpStatusCode.BadRequest, "An organization id and a license are required");

            if (!TryReadLicense(request.License, m_CertificateStore, out var license, out var error))
                throw new ApiException(HttpStatusCode.BadRequest, error);

            m_Orchestrator.SetOrganizationLicense(license, orgId);
            if (!m_Orchestrator.TryUpdateResolver(out error))
                throw new ApiException(HttpStatusCode.InternalServerError, error);

            return new UpdateLicenseResponse { ResponseCode = (int)HttpStatusCode.OK, ResponseStatus = "OK" };
        }

        /// <summary>
        /// Reads license XML as a license file would be read, through a temporary file.
        /// </summary>
        internal static bool TryReadLicense(string licenseXml, ILicensePublicKeyCertificateStore certificateStore, out UnityLicense license, out string error)
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, licenseXml);
                var result = LicenseFilesMapper.MapLicenseFilesToResult(new[] { path }, certificateStore);
                license = result.Licenses.FirstOrDefault();
                error = license == null ? result.Errors.FirstOrDefault() ?? "The license has expired" : null;
                return license != null;
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
