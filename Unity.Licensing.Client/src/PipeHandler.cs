/*
 * Base class for the per-client handler: it reads framed messages from the client's stream, passes
 * each one to the subclass's HandleRequest, and lets the subclass answer through SendResponse.
 * StartAcceptRequests runs the read loop and blocks its caller for the whole session, then runs
 * OnDisconnect and releases the reader; Dispose later closes reader, writer and the stream.
 */
using System;
using System.IO;
using System.Threading;
using log4net;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client
{
    internal abstract class PipeHandler : IPipeHandler, IDisposable
    {
        /// <summary>
        /// Shared by all handlers so each gets its own number in its logger name; the third
        /// handler, for example, logs under its type name followed by #3.
        /// </summary>
        private static int s_InstanceCount;
        protected readonly ILog m_Log;
        private readonly Stream m_PipeStream;
        private readonly IpcMessageReader m_MessageReader;
        private readonly IpcMessageWriter m_MessageWriter;

        protected abstract void OnDisconnect();

        public abstract void HandleRequest(byte[] messageBytes);
        
        /// <summary>
        /// One context per handler, exposed to the orchestrator through IPipeHandler.PipeContext.
        /// </summary>
        protected PipeContext PipeContext { get; } = new PipeContext();

        protected PipeHandler(Stream pipeStream)
        {
            var index = Interlocked.Increment(ref s_InstanceCount);
            m_Log = LogManager.GetLogger(Constants.LoggingRepository, GetType().FullName + "#" + index);
            m_PipeStream = pipeStream ?? throw new ArgumentNullException(nameof(pipeStream));

            m_MessageReader = new IpcMessageReader(pipeStream, false);
            m_MessageWriter = new IpcMessageWriter(m_PipeStream, false);
        }
        
        IPipeContext IPipeHandler.PipeContext => PipeContext;

        /// <summary>
        /// Exceptions end the loop instead of escaping, so OnDisconnect and reader disposal run
        /// whether the client left, the token fired, or the stream failed.
        /// </summary>
        public void StartAcceptRequests(CancellationToken cancellationToken = default)
        {
            m_Log.Info("Start accepting requests");

            try
            {
                // Block until a message is received;
                foreach (var request in m_MessageReader.GetMessages())
                {
                    // The token is checked only after a message arrives, so a handler waiting for
                    // input ignores cancellation; Stop disposes such handlers to end the wait.
                    if (cancellationToken.IsCancellationRequested) break;
                    HandleRequest(request);
                }

                m_Log.Info("Detected client disconnect");
            }
            catch (Exception e)
            {
                // These two are expected when the stream is closed under the read, as Stop's
                // forced disposal does.
                if (e is IOException || e is ObjectDisposedException)
                {
                    m_Log.Error($"Caught exception {e.GetType().Name} while waiting for client requests, stream must have been disposed of by the server.", e);
                }
                else
                {
                    m_Log.Error($"Caught unexpected exception {e.GetType().Name} while waiting for client requests.", e);
                }
            }

            m_Log.Info("End accepting requests");
            m_Log.Info("Disposing named pipe");

            OnDisconnect();
            
            m_MessageReader.Dispose();
            
            // Here we don't dispose the server stream. The nuance is that pipeServer stream is owned by the MultiClientPipeServer

            // Note we don't need to call Disconnect() on the server stream after detecting client disconnect. 
            // This would allow us to do a 'quick reconnect' from the client side (e.g. to check another ownership requirement),
            // but our client is single use so this doesn't provide any benefit. Without calling Disconnect(), the server stream instance cannot be re-used, 
            // so we don't need to wait_for_connection.
            // https://dotnetcoretutorials.com/2020/01/23/reusing-named-pipes-in-c/
        }

        /// <summary>
        /// A null count sends the rest of the buffer from offset; a 64-byte buffer, for example,
        /// writes 64 bytes from index 0.
        /// </summary>
        public void SendResponse(byte[] responseBuffer, int offset = 0, int? count = null)
        {
            Write(responseBuffer, offset, count ?? responseBuffer.Length - offset);
        }

        private void Write(byte[] buffer, int index, int length)
        {
            // The IsDebugEnabled guard skips building the message string when debug logging is
            // off.
            if (m_Log.IsDebugEnabled) m_Log.Debug($"Sending {length} bytes to client ...");

            m_MessageWriter.WriteMessage(buffer, index, length);

            if (m_Log.IsDebugEnabled) m_Log.Debug($"{length} bytes sent to client ");
        }
        
        /// <summary>
        /// Called when the server's using block ends and can also be called by Stop; failures are
        /// logged as warnings, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                m_MessageReader.Dispose();
                m_MessageWriter.Dispose();
                m_PipeStream.Dispose();
            }
            catch (Exception ex)
            {
                m_Log.Warn("Exception caught while disposing client stream", ex);
            }
        }
    }
}
