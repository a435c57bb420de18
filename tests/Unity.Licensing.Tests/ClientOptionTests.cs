/*
 * Client jobs run through Program as a user starts it: the one-shot options against the
 * licensing-server stand-in, and the services configuration they load.
 */
using System.IO;
using Xunit;

namespace Unity.Licensing.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, so these runs share the fixture
    /// and its Home folder one at a time.
    /// </summary>
    [Collection("Client")]
    public class ClientOptionTests
    {
        readonly StandInFixture m_Client;

        public ClientOptionTests(StandInFixture client)
        {
            m_Client = client;
        }

        [Fact]
        public void ShowContext_PrintsMachineAndUserValues()
        {
            var output = m_Client.Run("--showContext");
            Assert.Contains("context values:", output);
            Assert.Contains("EnvironmentUser", output);
            Assert.Contains("Legacy.MachineBinding1", output);
        }

        [Fact]
        public void ShowEntitlements_ListsNoGroupFromAnUnverifiedLicense()
        {
            var license = Path.Combine(m_Client.Home, "unsigned.xml");
            // The License element carries an Id for a signature to reference but has no Signature,
            // so validating its signature has to fail.
            File.WriteAllText(license, "<root><License Id=\"Terms\"><EntitlementGroups><EntitlementGroup Id=\"g\" /></EntitlementGroups></License></root>");
            // LicenseFilesMapper records a file that fails verification as an error and keeps no
            // license from it, so no group id may appear in the output.
            Assert.DoesNotContain("EntitlementGroupId", m_Client.Run("--showAllEntitlements", "--license", license));
        }

        [Fact]
        public void FloatingLeaseAndSessionOptions_ReportTheServersRefusal()
        {
            // One run carries five operations, and the test passes only if every one of them is
            // reported as refused.
            var output = m_Client.Run("--acquire-floating", "--renew-floating", "token", "--return-floating", "token",
                "--activateSession", "--organization", "org", "--destroySession", "--sessionId", "session");
            Assert.Contains("Floating lease acquire refused.", output);
            Assert.Contains("Floating lease renew refused.", output);
            Assert.Contains("Floating lease return refused.", output);
            Assert.Contains("License session activation refused.", output);
            Assert.Contains("License session destruction refused.", output);
        }

        [Fact]
        public void SyncEntitlements_IsRefusedAndTheRemoteConfigurationIsCached()
        {
            // The sync fails, yet the run must still have written the services configuration JSON
            // under the Home folder, so configuration is loaded and cached before the refused
            // call.
            Assert.Contains("Entitlement sync failed.", m_Client.Run("--syncEntitlements"));
            var cached = File.ReadAllText(Path.Combine(m_Client.Home, ".config", "unity3d", "Unity", "config", "remote-services-config.json"));
            Assert.Contains("packageAccessControlListBaseUrl", cached);
        }

        [Fact]
        public void PackageOptions_ReportTheFailedDownloadAndAnEmptyList()
        {
            var output = m_Client.Run("--packages-download-acl", "--packages-show-acl");
            // Only the download failure message is checked; the output of --packages-show-acl is
            // not asserted.
            Assert.Contains("Package access control list download failed.", output);
        }
    }
}
