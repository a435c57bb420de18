/*
 * Start-up checks of the licensing client. CheckLicenseAndResolverState folds the orchestrator's
 * state into a LicenseState: Valid when configured licenses give the resolver entitlement groups,
 * TRL when the seat has to come from the licensing server (remote licensing on, or a floating
 * lease held), Invalid otherwise. DisplayVersionCheckMessageAsync logs the running version.
 */
using System.Reflection;
using System.Threading.Tasks;
using log4net;

namespace Unity.Licensing.Client.Services.Helpers
{
    public enum LicenseState
    {
        Invalid,
        TRL,
        Valid
    }

    internal static class LicensingClientHelper
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingClientHelper));

        public static Task<(LicenseState LicenseState, string Message)> CheckLicenseAndResolverState(bool hasLicensesConfigured, bool hasStatefulResolver, bool isOnline, bool hasTransientEntitlement)
        {
            var state = hasLicensesConfigured && hasStatefulResolver ? (LicenseState.Valid, "licenses found")
                : isOnline || hasTransientEntitlement ? (LicenseState.TRL, "seats come from the licensing server")
                : (LicenseState.Invalid, "no valid license and no licensing server");
            k_Log.Info($"License state {state.Item1}: {state.Item2}");
            return Task.FromResult(state);
        }

        public static Task DisplayVersionCheckMessageAsync()
        {
            k_Log.Info($"Unity.Licensing.Client version {Assembly.GetExecutingAssembly().GetName().Version}");
            return Task.CompletedTask;
        }
    }
}
