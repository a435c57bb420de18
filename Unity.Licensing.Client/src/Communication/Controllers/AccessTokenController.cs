/*
 * Stores the client's access token and its expiry in the shared HeaderHttpHandler.TokenInfo, then
 * always answers 200 OK.
 */
using System;
using System.Net;
using log4net;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class AccessTokenController : Controller<AccessTokenRequest>
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(AccessTokenController));

        public override Response HandleRequest(AccessTokenRequest request)
        {
            // An empty string means logout: the token is cleared and its expiry set to the Unix
            // epoch. A null Value does not match this test and goes to the else branch.
            if (request.Value == string.Empty)
            {
                k_Log.Debug("Access token is empty, user logged out");
                HeaderHttpHandler.TokenInfo =
                    (string.Empty, DateTime.UnixEpoch);
            }
            else
            {
                k_Log.Debug("Got access token");
                HeaderHttpHandler.TokenInfo =
                    (request.Value, DateTime.UnixEpoch.AddMilliseconds(request.Expiration));
            }

            return new Response 
            {
                ResponseCode = (int)HttpStatusCode.OK,
            };
        }
    }
}
