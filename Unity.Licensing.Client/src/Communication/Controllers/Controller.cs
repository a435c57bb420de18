/*
 * Typed base for controllers that take one message type and return a Response.
 */
using log4net;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal abstract class Controller<TMessage> : IController
        where TMessage : Message
    {
        public abstract Response HandleRequest(TMessage request);
        Response IController.HandleRequest(Message request) => HandleRequest((TMessage)request);
    }
}
