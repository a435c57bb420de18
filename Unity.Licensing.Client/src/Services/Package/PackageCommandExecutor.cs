/*
 * Holds the package enforcer for package commands of the pipe; no package command is registered
 * yet.
 */
namespace Unity.Licensing.Client.Services.Package
{
    internal class PackageCommandExecutor
    {
        private readonly PackageEnforcer m_PackageEnforcer;

        public PackageCommandExecutor(PackageEnforcer packageEnforcer)
        {
            m_PackageEnforcer = packageEnforcer;
        }
    }
}
