/*
 * Holds the per-connection state shared by the controllers. It has a session GUID created at
 * construction, a protocol version and user agent that Update sets together, and licence session,
 * organisation and project IDs assigned from outside. It also offers a fixed three-key lookup over
 * those IDs. ProjectId has a private getter, so outside code can read it only through TryGetValue
 * with "ProjectId".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Communication
{
    internal class PipeContext : IMutablePipeContext
    {
        public const string LicenseSessionIdKeyName = "GUID";
        public const string OrganizationKeyName = "OrgId";
        public const string ProjectKeyName = "ProjectId";

        /// <summary>
        /// These defaults remain until Update is called, and they appear in the handler's debug
        /// request log.
        /// </summary>
        public string ProtocolVersion { get; private set; } = "UnknownProtocolVersion";

        public string UserAgent { get; private set; } = "UnknownUserAgent";

        public Guid SessionId { get; } = Guid.NewGuid();
        public string LicenseSessionId { get; set; }

        public string OrgId { get; set; }
        
        public string ProjectId { private get; set; }

        public void Update(string protocolVersion, string userAgent)
        {
            ProtocolVersion = protocolVersion;
            UserAgent = userAgent;
        }

        public Guid ContextId { get; }

        /// <summary>
        /// The keys are always yielded in this order: organisation, licence session, project.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get
            {
                yield return OrganizationKeyName;
                yield return LicenseSessionIdKeyName;
                yield return ProjectKeyName;
            }
        }

        public bool TryGetValue(string key, out string value)
        {
            // The switch compares keys exactly, including case. Known keys return true even when
            // their value is null, and any other key returns false with a null value.
            switch(key)
            {
                case OrganizationKeyName:
                    value = OrgId;
                    return true;
                case ProjectKeyName:
                    value = ProjectId;
                    return true;
                case LicenseSessionIdKeyName:
                    value = LicenseSessionId;
                    return true;
                default:
                    value = null;
                    return false;
            }
        }

    }
}
