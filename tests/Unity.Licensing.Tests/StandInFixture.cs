/*
 * Runs the client tests against the licensing-server stand-in in stubs/, as the README starts it,
 * on a free local port, with HOME pointed at a scratch folder that holds the local services
 * configuration naming that port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Unity.Licensing.Tests
{
    public sealed class StandInFixture : IDisposable
    {
        readonly Process m_StandIn;

        public StandInFixture()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until it reaches the folder holding
            // Security.slnx, under which stubs/ is found.
            while (!File.Exists(Path.Combine(root.FullName, "Security.slnx")))
                root = root.Parent;

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Home = Path.Combine(Path.GetTempPath(), "licensing-client-tests-" + Guid.NewGuid());
            // Sets HOME for the whole test process, so every in-process client call in the
            // collection sees the scratch folder.
            Environment.SetEnvironmentVariable("HOME", Home);
            var configDirectory = Path.Combine(Home, ".local", "share", "unity3d", "Unity", "config");
            Directory.CreateDirectory(configDirectory);
            string WithPort(string file) => File.ReadAllText(Path.Combine(root.FullName, "stubs", file)).Replace(":5127", ":" + port);
            File.WriteAllText(Path.Combine(configDirectory, "services-config.json"), WithPort("services-config.json"));
            var remoteConfig = Path.Combine(Home, "remote-services-config.json");
            File.WriteAllText(remoteConfig, WithPort("remote-services-config.json"));

            m_StandIn = Process.Start(new ProcessStartInfo("dotnet", $"run {Path.Combine(root.FullName, "stubs", "LicensingServerStandIn.cs")} -- {port} {remoteConfig}")
            {
                RedirectStandardOutput = true, UseShellExecute = false
            });
            while (!(m_StandIn.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in did not start")).Contains("listening"))
            {
            }

            // Runs only after HOME and both configuration files are in place.
            Unity.Licensing.Client.Program.ConfigureServices();
        }

        public string Home { get; }

        public string Run(params string[] args)
        {
            var output = new StringWriter();
            Unity.Licensing.Client.Program.Launch(args, output);
            return output.ToString();
        }

        public void Dispose()
        {
            m_StandIn.Kill(true);
            m_StandIn.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one StandInFixture for all classes in the Client collection and does not run
    /// those classes in parallel.
    /// </summary>
    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<StandInFixture>
    {
    }
}
