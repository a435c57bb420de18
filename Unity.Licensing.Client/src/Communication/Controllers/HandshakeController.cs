/*
 * Records the client's protocol version, user agent and context ids in its connection context,
 * then tells the orchestrator, which makes sure a license is in place for the client before the
 * answer goes back.
 */
using System.Net;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class HandshakeController : Controller<HandshakeRequest>
    {
        private readonly IMutablePipeContext m_PipeContext;
        private readonly ILicensingOrchestrator m_Orchestrator;

        public HandshakeController(IMutablePipeContext pipeContext, ILicensingOrchestrator orchestrator)
        {
            m_PipeContext = pipeContext;
            m_Orchestrator = orchestrator;
        }

        public override Response HandleRequest(HandshakeRequest request)
        {
            m_PipeContext.Update(request.ProtocolVersion, request.UserAgent);
            m_PipeContext.OrgId = request.OrgId;
            m_PipeContext.ProjectId = request.ProjectId;
            m_PipeContext.LicenseSessionId = request.LicenseSessionId;

            m_Orchestrator.OnClientHandshakeSuccess(m_PipeContext);

            return new HandshakeResponse { ResponseCode = (int)HttpStatusCode.OK, ResponseStatus = "OK" };
        }
    }
}
