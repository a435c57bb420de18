/*
 * Answers the entitlements granted to the client: those of the shared resolver's groups that are
 * valid now in the machine's context joined with the client's own context values (organization,
 * project, license session), which win where set. With EntitlementIds given, only those of them
 * that are granted are returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class EntitlementsController : Controller<EntitlementsRequest>
    {
        private readonly IPipeContext m_PipeContext;

        public EntitlementsController(IPipeContext pipeContext)
        {
            m_PipeContext = pipeContext;
        }

        /// <summary>
        /// Collects the identifiers of every entitlement in the groups valid now, keeps only the
        /// requested ones when EntitlementIds is given (an empty list yields none), then
        /// de-duplicates and sorts them. For example, groups {x, y} and {y, z} with a request for
        /// [z, w] answer [z].
        /// </summary>
        public override Response HandleRequest(EntitlementsRequest request)
        {
            var state = StatefulEntitlementResolver.Instance;
            // The shared state's Context may be null; the wrapper then answers from the client's
            // values alone.
            var context = new ClientContextProvider(m_PipeContext, state.Context);
            var granted = state.GetEntitlementGroupsValidNow(context)
                .SelectMany(group => group.Entitlements)
                .Select(entitlement => entitlement.Identifier)
                .Where(id => request.EntitlementIds == null || request.EntitlementIds.Contains(id))
                .Distinct()
                .OrderBy(id => id)
                .ToList();

            return new EntitlementsResponse { ResponseCode = (int)HttpStatusCode.OK, ResponseStatus = "OK", Entitlements = granted };
        }

        private class ClientContextProvider : IContextProvider
        {
            private readonly IPipeContext m_PipeContext;
            private readonly IContextProvider m_MachineContext;

            public ClientContextProvider(IPipeContext pipeContext, IContextProvider machineContext)
            {
                m_PipeContext = pipeContext;
                m_MachineContext = machineContext;
            }

            public bool TryGetValue(string key, out string value)
            {
                // A client value wins only when present and non-null; a key the client holds as
                // null falls through to the machine context. Without a machine context, such a key
                // is not found.
                return (m_PipeContext.TryGetValue(key, out value) && value != null)
                       || (m_MachineContext != null && m_MachineContext.TryGetValue(key, out value));
            }

            public IDictionary<string, string> Dump()
            {
                // Starts from a copy of the machine values, or an empty set, and then overwrites
                // them with each non-null client value. This keeps Dump consistent with
                // TryGetValue.
                var values = new Dictionary<string, string>(m_MachineContext?.Dump() ?? new Dictionary<string, string>());
                foreach (var key in m_PipeContext.Keys)
                    if (m_PipeContext.TryGetValue(key, out var value) && value != null)
                        values[key] = value;
                return values;
            }
        }
    }
}
