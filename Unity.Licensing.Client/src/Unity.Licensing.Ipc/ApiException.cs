/*
 * Thrown by a controller to answer with an error response of its choosing instead of a 500.
 */
using System;
using System.Net;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Ipc
{
    public class ApiException : Exception
    {
        public ApiException(HttpStatusCode responseCode, string responseStatus) : base(responseStatus)
        {
            ErrorResponse = new Response
            {
                MessageType = "ApiErrorResponse",
                ResponseCode = (int)responseCode,
                ResponseStatus = responseStatus
            };
        }

        public Response ErrorResponse { get; }
    }
}
