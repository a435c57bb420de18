/*
 * Serves the pipe named by --namedPipe through MultiClientPipeServer, so many local clients can
 * use it at once. Each connection gets a CommandPipeHandler: a message that is not a JSON object
 * and matches a registered command pattern (tried in registration order) is parsed into a command
 * message and given to that pattern's handler, whose text is sent back as the reply; anything
 * else goes to the JSON API of ApiPipeHandler. Both travel in the same length-prefixed frames.
 * TryStartServer reports why a start failed through PipeAlreadyOpened and MutexAlreadyExists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Message;

namespace Unity.Licensing.Client.Ipc
{
    internal class NamedPipeServer : IPipeHandlerFactory, IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(NamedPipeServer));

        private readonly string m_PipeName;
        private readonly int m_MaxConnections;
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IServicesConfiguration m_ServicesConfiguration;
        private readonly List<(Regex Pattern, Func<CommandMessage, Task<string>> Handler)> m_Commands = new List<(Regex, Func<CommandMessage, Task<string>>)>();
        private MultiClientPipeServer m_Server;
        private volatile string m_LastResponse;

        /// <summary>
        /// multipleClients false serves one client at a time.
        /// </summary>
        public NamedPipeServer(string pipeName, bool multipleClients, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration)
        {
            m_PipeName = pipeName;
            m_MaxConnections = multipleClients ? 20 : 1;
            m_Orchestrator = orchestrator;
            m_ServicesConfiguration = servicesConfiguration;
        }

        public bool PipeAlreadyOpened { get; private set; }
        public bool MutexAlreadyExists { get; private set; }

        public void RegisterCommand(string pattern, Func<CommandMessage, string> handler)
        {
            RegisterCommandAsync(pattern, message => Task.FromResult(handler(message)));
        }

        public void RegisterCommandAsync(string pattern, Func<CommandMessage, Task<string>> handler)
        {
            m_Commands.Add((new Regex(pattern), handler));
        }

        public bool TryStartServer()
        {
            m_Server = new MultiClientPipeServer(m_PipeName, this, m_Orchestrator, m_ServicesConfiguration, m_MaxConnections);
            MultiClientPipeServer.StartResult result;
            try
            {
                result = m_Server.Start();
            }
            catch (AbandonedMutexException)
            {
                // An earlier server ended without releasing the mutex; this thread owns it now.
                k_Log.Warn("The pipe mutex was abandoned by an earlier instance");
                result = m_Server.Start();
            }

            PipeAlreadyOpened = result.PipeAlreadyExists;
            MutexAlreadyExists = result.MutexAlreadyAcquired;
            return result.StartedSuccessfully;
        }

        /// <summary>
        /// Commands are answered on their connection as they arrive and nothing is queued, so this
        /// gives the last reply sent (null before any).
        /// </summary>
        public Task<string> ListenNextCommandAsync(bool lastCommand)
        {
            return Task.FromResult(m_LastResponse);
        }

        public void StopServerGracefully()
        {
            var server = m_Server;
            m_Server = null;
            server?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            StopServerGracefully();
        }

        public IPipeHandler CreatePipeHandler(Stream serverStream, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration)
        {
            return new CommandPipeHandler(this, serverStream, orchestrator, servicesConfiguration);
        }

        private class CommandPipeHandler : ApiPipeHandler
        {
            private readonly NamedPipeServer m_Server;

            public CommandPipeHandler(NamedPipeServer server, Stream pipeStream, ILicensingOrchestrator orchestrator, IServicesConfiguration servicesConfiguration)
                : base(pipeStream, new JsonSerializer { Encoding = IpcConst.ByteEncoding }, orchestrator, servicesConfiguration)
            {
                m_Server = server;
            }

            public override void HandleRequest(byte[] messageBytes)
            {
                var text = IpcConst.ByteEncoding.GetString(messageBytes).Trim();
                var command = text.StartsWith("{") ? default : m_Server.m_Commands.FirstOrDefault(c => c.Pattern.IsMatch(text));
                if (command.Handler == null)
                {
                    base.HandleRequest(messageBytes);
                    return;
                }

                string reply;
                try
                {
                    reply = command.Handler(CommandMessage.Parse(text)).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    m_Log.Error($"Command '{text}' failed", e);
                    reply = $"Error: {e.Message}";
                }

                m_Server.m_LastResponse = reply;
                SendResponse(IpcConst.ByteEncoding.GetBytes(reply ?? string.Empty));
            }
        }
    }
}
