/*
 * Messages exchanged with the licensing server: the client context sent with entitlement, lease
 * and session requests, and the floating license lease it answers with.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Unity.Licensing.Client.Services;

namespace Unity.Licensing.Server.Shared
{
    /// <summary>
    /// The context values that identify a user and a machine, and the keys that name the two.
    /// </summary>
    public class ClientContext
    {
        public ClientContext(string userIdentifierKey, string machineIdentifierKey, IDictionary<string, string> context)
        {
            UserIdentifierKey = userIdentifierKey;
            MachineIdentifierKey = machineIdentifierKey;
            Context = context;
        }

        public string UserIdentifierKey { get; }
        public string MachineIdentifierKey { get; }
        public IDictionary<string, string> Context { get; }

        /// <summary>
        /// Valid when the context holds a value for both the user key and the machine key.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => Context != null &&
                               UserIdentifierKey != null && Context.TryGetValue(UserIdentifierKey, out var user) && !string.IsNullOrEmpty(user) &&
                               MachineIdentifierKey != null && Context.TryGetValue(MachineIdentifierKey, out var machine) && !string.IsNullOrEmpty(machine);

        public HttpContent CreateJsonRequestContent() => HttpExtensions.CreateJsonRequestContent(this);
    }
}

namespace Unity.Licensing.Server.Shared.Contracts
{
    public enum LicenseLeaseState
    {
        new_acquisition,
        renew,
        returned,
        error
    }

    /// <summary>
    /// A floating license lease: its state, the token that names it and when it expires.
    /// </summary>
    public class LicenseLease
    {
        [JsonConstructor]
        public LicenseLease(LicenseLeaseState state, string leaseToken, DateTime expirationTime)
        {
            State = state;
            LeaseToken = leaseToken;
            ExpirationTime = expirationTime;
        }

        public LicenseLeaseState State { get; }
        public string LeaseToken { get; }
        public DateTime ExpirationTime { get; }
    }

    /// <summary>
    /// A request for a license session for an organization.
    /// </summary>
    public class LicenseSessionRequest
    {
        public string OrganizationId { get; set; }
        public string SessionId { get; set; }
        public ClientContext ClientContext { get; set; }
    }
}
