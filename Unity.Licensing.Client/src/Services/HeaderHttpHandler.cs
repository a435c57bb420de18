/*
 * Adds a bearer Authorization header to each outgoing request, taking the token from a static
 * value that all handler instances share.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services
{
    class HeaderHttpHandler : DelegatingHandler
    {
        public HeaderHttpHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {

        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the token is sent; the timestamp is not used here.
            request.Headers.Add("Authorization", "Bearer " + TokenInfo.Token);
            return await base.SendAsync(request, cancellationToken);
        }

        private static object s_Lock = new object();

        /// <summary>
        /// The token and its UTC timestamp are stored as one tuple and read or written under
        /// s_Lock, so a reader never sees a token paired with another token's timestamp.
        /// </summary>
        private static (string Token, DateTime TimeStampUtc) s_TokenInfo = (string.Empty, DateTime.UnixEpoch);
        public static (string Token, DateTime TimeStampUtc) TokenInfo
        {
            get
            {
                lock (s_Lock)
                    return s_TokenInfo;
            }
            set
            {
                lock (s_Lock)
                    s_TokenInfo = value;
            }
        }
    }
}
