/*
 * A controller answers one API request; the handler picks it by the request's MessageType.
 */
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal interface IController
    {
        Response HandleRequest(Message request);
    }
}
