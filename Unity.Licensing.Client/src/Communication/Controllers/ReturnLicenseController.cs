/*
 * Gives back the organization's license: it is dropped from the shared resolver, and the
 * orchestrator returns the floating leases if this was the last client holding them. Answers 404
 * when the organization had no license.
 */
using System.Net;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class ReturnLicenseController : Controller<ReturnLicenseRequest>
    {
        private readonly IMutablePipeContext m_PipeContext;
        private readonly ILicensingOrchestrator m_Orchestrator;

        public ReturnLicenseController(IMutablePipeContext pipeContext, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration)
        {
            m_PipeContext = pipeContext;
            m_Orchestrator = orchestrator;
        }

        public override Response HandleRequest(ReturnLicenseRequest request)
        {
            var orgId = request.OrgId ?? m_PipeContext.OrgId;
            if (string.IsNullOrEmpty(orgId) || !m_Orchestrator.TryUnsetOrganizationLicense(orgId))
                throw new ApiException(HttpStatusCode.NotFound, $"No license held for organization {orgId}");

            m_Orchestrator.TryUpdateResolver(out _);
            m_Orchestrator.TryReturnLicense(m_PipeContext.SessionId);

            return new ReturnLicenseResponse { ResponseCode = (int)HttpStatusCode.OK, ResponseStatus = "OK" };
        }
    }
}
