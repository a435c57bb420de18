/*
 * Serves the requests of one pipe connection. Raw bytes are deserialized into a Message, a
 * controller factory is chosen by the message's type and a new controller is created to build the
 * Response, which is then serialized and written back. Failures become error responses: an
 * unparsable request gives 415, an empty type gives 400, an unregistered type gives 501, an
 * ApiException supplies its own response and any other exception gives 500. If the response cannot
 * be serialized, a 500 error is sent in its place, and a failure while sending is rethrown as an
 * IOException. On disconnect the orchestrator is given this connection's context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using log4net;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Communication
{
    internal class ApiPipeHandler : PipeHandler
    {
        private readonly ISerializer m_Serializer;
        private readonly ILicensingOrchestrator m_Orchestrator;
        /// <summary>
        /// Keys are matched ignoring case, so "handshakerequest" selects the same factory as
        /// "HandshakeRequest". The map stores factories, so every request gets a new controller.
        /// </summary>
        private readonly IDictionary<string, Func<IController>> m_ControllerMap =
            new Dictionary<string, Func<IController>>(StringComparer.InvariantCultureIgnoreCase);

        public ApiPipeHandler(Stream pipeStream, ISerializer serializer, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration)
            : base(pipeStream)
        {
            m_Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            // Each factory reads the inherited PipeContext when it runs, so the controllers on one
            // connection share that connection's context.
            RegisterControllerType("HandshakeRequest",
                () => new HandshakeController(PipeContext, orchestrator));

            RegisterControllerType("EntitlementsRequest",
                () => new EntitlementsController(PipeContext));

            RegisterControllerType("AccessTokenRequest",
                () => new AccessTokenController());

            RegisterControllerType("UpdateLicenseRequest",
                () => new UpdateLicenseController(PipeContext, orchestrator, servicesConfiguration, ServiceLocator.GetService<ILicensePublicKeyCertificateStore>()));

            RegisterControllerType("ReturnLicenseRequest",
                () => new ReturnLicenseController(PipeContext, orchestrator, servicesConfiguration));

            m_Orchestrator = orchestrator;
        }

        internal void RegisterControllerType(string messageType, Func<IController> controllerFactory)
        {
            // Registering a type again replaces its earlier factory.
            m_ControllerMap[messageType] = controllerFactory;
        }

        public override void HandleRequest(byte[] messageBytes)
        {
            object request;

            try
            {
                request = m_Serializer.Deserialize(messageBytes, 0, messageBytes.Length);
            } 
            catch (Exception ex)
            {
                m_Log.Error("Unable to parse request message", ex);
                // The request type is unknown at this point, so the log and response use the label
                // "UnknownRequest".
                SendResponse("UnknownRequest", CreateErrorResponse(HttpStatusCode.UnsupportedMediaType, "Unable to parse request message"));
                return;
            }
            
            if (request is Message message)
            {
                var response = InvokeControllerHandleRequest(message);
                SendResponse(message, response);
            }
            else
            {
                // A payload that deserializes to something other than a Message gets the same 415
                // response as an unparsable one.
                SendResponse("UnknownRequest", CreateErrorResponse(HttpStatusCode.UnsupportedMediaType, "Unable to parse request message"));
            }
        }

        private void SendResponse(Message message, Response response)
        {
            SendResponse(message.MessageType, response);
        }

        private void SendResponse(string requestType, Response response)
        {
            // Captured separately so the debug line reports the code actually sent, which changes
            // if an error response replaces the original.
            var responseCode = response.ResponseCode;

            byte[] bytes;

            try
            {
                bytes = m_Serializer.Serialize(response);
            }
            catch (Exception ex)
            {
                m_Log.Error($"An unexpected error occured while serializing the response", ex);
                response = CreateErrorResponse(HttpStatusCode.InternalServerError, 
                    "An unexpected error occured while serializing the response");
                responseCode = response.ResponseCode;
                // This second Serialize call has no handler of its own, so an exception from it
                // leaves HandleRequest.
                bytes = m_Serializer.Serialize(response);
            }

            try
            {
                SendResponse(bytes);

                if (m_Log.IsDebugEnabled)
                {
                    // Client agent name should really be provided by the shared middleware. This is presently a hack!
                    m_Log.Debug($"[Request] {PipeContext.UserAgent} (LocalIPC/{PipeContext.ProtocolVersion}) {requestType} {responseCode} {bytes.Length}");
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new IOException($"An unexpected error occured while sending the request response", ex);
            }
        }

        internal Response InvokeControllerHandleRequest<TMessage>(TMessage requestMessage)
            where TMessage : Message
        {
            var messageType = requestMessage.MessageType;
            // A null type would make the dictionary lookup throw, so null, empty and whitespace
            // types are answered with 400 before the lookup.
            if (string.IsNullOrWhiteSpace(messageType))
            {
                return CreateErrorResponse(HttpStatusCode.BadRequest, $"Invalid request type: { messageType }");
            }

            if (!m_ControllerMap.TryGetValue(messageType, out var controllerFactory))
            {
                return CreateErrorResponse(HttpStatusCode.NotImplemented, $"No controller found for processing request of type: { messageType }");
            }

            try
            {
                return controllerFactory().HandleRequest(requestMessage);
            }
            catch (ApiException apiException)
            {
                // The exception's own response is returned as it is, without logging.
                return apiException.ErrorResponse;
            }
            catch (Exception ex)
            {
                m_Log.Error($"An unexpected error occured while processing the request", ex);
                return CreateErrorResponse(HttpStatusCode.InternalServerError, "An unexpected error occured while processing the request");
            }
        }

        private static Response CreateErrorResponse(HttpStatusCode responseCode, string responseStatus)
        {
            // Every error response uses the message type "ApiErrorResponse", whatever the request
            // was.
            return new Response
            {
                MessageType = "ApiErrorResponse",
                ResponseCode = (int)responseCode,
                ResponseStatus = responseStatus
            };
        }

        protected override void OnDisconnect()
        {
            m_Orchestrator.OnClientDisconnected(PipeContext);
        }
    }

    internal class ApiPipeHandlerFactory : IPipeHandlerFactory
    {
        public IPipeHandler CreatePipeHandler(Stream serverStream, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration)
        {
            // Each connection gets its own handler and its own serializer.
            return new ApiPipeHandler(serverStream,
                new JsonSerializer { Encoding = IpcConst.ByteEncoding },
                orchestrator,
                servicesConfiguration);
        }
    }
}
