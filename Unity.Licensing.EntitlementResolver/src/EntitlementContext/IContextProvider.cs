/*
 * Gives the values of the current context (machine, user, environment) by key.
 */
using System.Collections.Generic;

namespace Unity.Licensing.EntitlementContext
{
    public interface IContextProvider
    {
        /// <summary>
        /// Gets the context value for a key; false when the context does not hold the key.
        /// </summary>
        bool TryGetValue(string key, out string value);

        /// <summary>
        /// All context values by key.
        /// </summary>
        IDictionary<string, string> Dump();
    }
}
