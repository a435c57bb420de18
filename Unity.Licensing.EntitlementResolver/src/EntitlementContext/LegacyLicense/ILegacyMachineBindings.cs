/*
 * The machine values a deprecated license is bound to; a value this machine cannot give is null.
 */
namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    public interface ILegacyMachineBindings
    {
        string MachineBinding1 { get; }
        string MachineBinding2 { get; }
        string MachineBinding4 { get; }
        string MachineBinding5 { get; }
    }
}
