/*
 * The JSON API messages of the pipe. A message's MessageType defaults to its class name, and the
 * serializer picks the class by it. A request named X is served by the controller registered for X
 * and answered by an XResponse (or a plain Response) carrying an HTTP-style code and status text.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class Message
    {
        public Message()
        {
            MessageType = GetType().Name;
        }

        public string MessageType { get; set; }
    }

    public class Response : Message
    {
        public int ResponseCode { get; set; }
        public string ResponseStatus { get; set; }
    }

    /// <summary>
    /// Names the client and, optionally, the organization, project and license session its
    /// entitlements are asked for.
    /// </summary>
    public class HandshakeRequest : Message
    {
        public string ProtocolVersion { get; set; }
        public string UserAgent { get; set; }
        public string OrgId { get; set; }
        public string ProjectId { get; set; }
        public string LicenseSessionId { get; set; }
    }

    public class HandshakeResponse : Response { }

    /// <summary>
    /// Null EntitlementIds asks for every entitlement granted in the client's context.
    /// </summary>
    public class EntitlementsRequest : Message
    {
        public IList<string> EntitlementIds { get; set; }
    }

    public class EntitlementsResponse : Response
    {
        public IList<string> Entitlements { get; set; }
    }

    /// <summary>
    /// Expiration is in milliseconds since the Unix epoch; an empty Value means logged out.
    /// </summary>
    public class AccessTokenRequest : Message
    {
        public string Value { get; set; }
        public long Expiration { get; set; }
    }

    /// <summary>
    /// License is the signed license XML for the organization OrgId (or the handshake's).
    /// </summary>
    public class UpdateLicenseRequest : Message
    {
        public string OrgId { get; set; }
        public string License { get; set; }
    }

    public class UpdateLicenseResponse : Response { }

    public class ReturnLicenseRequest : Message
    {
        public string OrgId { get; set; }
    }

    public class ReturnLicenseResponse : Response { }
}
