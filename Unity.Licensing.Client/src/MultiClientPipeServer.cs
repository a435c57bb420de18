/*
 * Runs a named-pipe server that serves many local clients at once through a chain of listener
 * tasks. Each listener waits for one client, then starts the next listener before handing its
 * stream to a pipe handler that serves that client until it leaves. A named mutex derived from the
 * pipe name is taken in Start and keeps a second server for the same pipe from starting; Start
 * blocks until the first listener has created its pipe instance. The connection counter, the
 * handle table and the cancellation source are shared by all listeners and by Stop, which
 * DisposeAsync runs to cancel listeners, wait briefly for them to drain, force-close leftovers and
 * release the mutex.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CSharpx;
using log4net;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    class MultiClientPipeServer : IAsyncDisposable
    {
        /// <summary>
        /// Joined with the pipe name to form the mutex name, so each pipe name gets its own
        /// single-server lock.
        /// </summary>
        internal const string k_GlobalUnityLicensingClientMutexPrefix =
            @"Unity.Licensing.Client.Pipe.";

        private readonly string m_PipeName;
        private readonly IPipeHandlerFactory m_PipeHandlerFactory;
        private readonly int m_MaxConnections;
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IServicesConfiguration m_ServicesConfiguration;
        /// <summary>
        /// Set by a listener once its pipe instance exists, and again when it exits, to release
        /// Start, which blocks on it; nothing resets it, so only the first signal matters.
        /// </summary>
        private readonly ManualResetEvent m_WaitingForConnection = new ManualResetEvent(false);
        private Mutex m_ServerMutex;
        /// <summary>
        /// Counts running listener tasks, both the one waiting for a client and those serving one;
        /// it is changed with Interlocked because listeners run on many threads, and it is read by
        /// the limit check and by Stop.
        /// </summary>
        private int m_ConnectionCount;
        /// <summary>
        /// Handlers of connected clients keyed by pipe number, kept so Stop can dispose any that do
        /// not end on their own.
        /// </summary>
        private ConcurrentDictionary<long, IPipeHandler> m_ActiveHandles = new ConcurrentDictionary<long, IPipeHandler>();

        /// <summary>
        /// CompareExchange with equal values is an atomic read that never changes the counter.
        /// </summary>
        internal int ConnectionCount => Interlocked.CompareExchange(ref m_ConnectionCount,0,0);

        /// <summary>
        /// Cancelled by Stop, or by a listener that fails with IOException, which stops every
        /// listener sharing its token.
        /// </summary>
        internal CancellationTokenSource m_CancelServer = new CancellationTokenSource();

        private static readonly ILog k_Log = LogManager.GetLogger(typeof(MultiClientPipeServer));
        /// <summary>
        /// Static, so pipe numbers stay unique across server instances; they tag log lines and key
        /// m_ActiveHandles.
        /// </summary>
        private static long s_PipeNumber = 0;

        public MultiClientPipeServer(
            string pipeName,
            IPipeHandlerFactory pipeHandlerFactory,
            ILicensingOrchestrator orchestrator,
            IServicesConfiguration servicesConfiguration,
            int maxConnections = 20)
        {
            // Every served client keeps a thread blocked in its handler, so the worker-thread
            // floor is raised to 50 per processor to let a burst of clients get threads without
            // waiting for the pool to grow.
            ThreadPool.SetMinThreads(50 * Environment.ProcessorCount, Environment.ProcessorCount);
            // A blank or whitespace-only name also throws ArgumentNullException, not only null.
            if (string.IsNullOrWhiteSpace(pipeName)) throw new ArgumentNullException(nameof(pipeName));
            if (pipeHandlerFactory == null) throw new ArgumentNullException(nameof(pipeHandlerFactory));
            if (maxConnections <= 0) throw new ArgumentException("maxConnections should be greater than 0");

            m_PipeName = pipeName;
            m_PipeHandlerFactory = pipeHandlerFactory;
            // With the default of 20, the pipe allows 21 instances: up to 20 served clients plus
            // the listener that is always waiting.
            m_MaxConnections = maxConnections + 1; // +1 because we listen even if max connection is reached
            m_Orchestrator = orchestrator;
            m_ServicesConfiguration = servicesConfiguration;
            
            var mutexPath = UnityPaths.GetMutexPath(k_GlobalUnityLicensingClientMutexPrefix + m_PipeName);
            // Created without ownership; Start takes it with a zero timeout.
            m_ServerMutex = new Mutex(false, mutexPath);
        }

        /// <summary>
        /// On failure, the flags tell the caller whether the pipe already existed and whether the
        /// mutex was held elsewhere.
        /// </summary>
        public struct StartResult
        {
            public bool StartedSuccessfully;
            public bool PipeAlreadyExists;
            public bool MutexAlreadyAcquired;

            StartResult(bool startedSuccessfully, bool pipeAlreadyExists, bool mutexAlreadyAcquired)
            {
                StartedSuccessfully = startedSuccessfully;
                PipeAlreadyExists = pipeAlreadyExists;
                MutexAlreadyAcquired = mutexAlreadyAcquired;
            }

            public static StartResult FromSuccess()
            {
                return new StartResult(true, false, false);
            }

            public static StartResult FromFail(bool pipeAlreadyExists, bool mutexAlreadyAcquired)
            {
                return new StartResult(false, pipeAlreadyExists, mutexAlreadyAcquired);
            }
        }

        /// <summary>
        /// Nothing starts if the mutex is held elsewhere, or on Windows if the pipe already exists.
        /// On other platforms an existing pipe path counts as stale, because holding the mutex
        /// shows no other server owns it. On success the calling thread owns the mutex, and only
        /// that thread can release it.
        /// </summary>
        public StartResult Start()
        {
            k_Log.Info("Starting named pipe server ...");

            var pipePath = PlatformHelper.GetPipeFullPath(m_PipeName);
            var preExistingPipe = PlatformHelper.PipeIsAlreadyOpened(m_PipeName);
            var mutexAvailable = m_ServerMutex.WaitOne(0);
            if (mutexAvailable == false || (PlatformHelper.IsWindows && preExistingPipe)) {
                return StartResult.FromFail(preExistingPipe, !mutexAvailable);
            }

            if (PlatformHelper.IsWindows == false) {
                // On Mac, the pipe is a file in /tmp, make sure it is deleted to avoid "IOException: file already exists"
                try {
                    // File.Delete does nothing when the file is absent; if it throws, the finally
                    // still logs a surviving file and the exception leaves Start.
                    File.Delete(pipePath);
                } finally {
                    if (File.Exists(pipePath)) {
                        k_Log.Warn($"{m_PipeName} still exists after delete attempt");
                    }
                }
            }

            try {
                // The first listener runs on a long-running task that Start does not await; Start
                // waits on m_WaitingForConnection instead.
                Task.Factory.StartNew(() => ListenToConnection(m_CancelServer.Token), m_CancelServer.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
            }
            catch (Exception ) {
                return StartResult.FromFail(preExistingPipe, !mutexAvailable);
            }

            // yield so the base task can start before the caller thread begins 
            Thread.Sleep(10);

            // We wait for the pipe connection to be ready
            // But the client might still have to connect to it
            m_WaitingForConnection.WaitOne();
            
            k_Log.Info("Named pipe server started");
            return StartResult.FromSuccess();
        }
        
        /// <summary>
        /// ReleaseMutex throws ApplicationException when the current thread does not own the mutex,
        /// and Stop may reach here on a different thread from the one that ran Start after its
        /// awaits; that case is logged, not thrown.
        /// </summary>
        private void TryReleaseMutex()
        {
            try
            {
                m_ServerMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                k_Log.Error("Unable to release mutex, perhaps it was acquired from a different thread");
            }
        }

        /// <summary>
        /// Starts one new listener without awaiting it. Each listener calls this again when it
        /// takes or rejects a client, so one listener is normally waiting.
        /// </summary>
        private void ListenToConnection(CancellationToken token)
        {
            Task.Factory.StartNew(async () => await StartServerTaskAsync(token),
                token, TaskCreationOptions.LongRunning, TaskScheduler.Current).ConfigureAwait(false);
        }

        /// <summary>
        /// Covers one listener's lifetime: create a pipe instance, wait for a client, enforce the
        /// limit, then serve the client synchronously until it disconnects. The increment here and
        /// the decrement in the outer finally bracket the whole lifetime.
        /// </summary>
        internal async Task StartServerTaskAsync(CancellationToken token)
        {
            Interlocked.Increment(ref m_ConnectionCount);

            var localPipeNumber =
                Interlocked.Increment(ref s_PipeNumber); // Used to track independently a pipe processing in the logs
            try
            {
                // Notes about flags used:
                // * PipeOptions.Asynchronous required to avoid pipe connection requests to be processed sequentially
                var fullPipePath = PlatformHelper.GetServerPipePath(m_PipeName);

                // Each listener creates its own instance of the same pipe name; an IOException
                // here, such as when no further instance is allowed, reaches the outer catch and
                // cancels the whole server.
                var server = new NamedPipeServerStream(
                    fullPipePath, PipeDirection.InOut, m_MaxConnections,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    // Start is released only once this instance exists, so a client that connects
                    // after Start returns finds the pipe.
                    m_WaitingForConnection.Set();
                    k_Log.Info($"Waiting for a connection (pipe #{localPipeNumber})");

                    try
                    {
                        await WaitForConnection(server, token);
                    }
                    catch (IOException io)
                    {
                        k_Log.Error(
                            $"An error ({io}) occurred while waiting for a connection (pipe #{localPipeNumber}); aborting");
                        return;
                    }

                    // Off Windows, WaitForConnection completes without throwing when cancelled, so
                    // this check is what ends the listener there.
                    if (token.IsCancellationRequested)
                    {
                        k_Log.Info($"Shutting down (pipe #{localPipeNumber})");
                        return;
                    }
                    
                    // Avoid Connection Time out 5s per request by restart the connection attempt
                    if (ConnectionCount >= m_MaxConnections)
                    {
                        // Example with maxConnections 20: 20 clients are being served and this
                        // listener has just accepted another, so the count is 21 and 21 >= 21;
                        // that client is dropped and a fresh listener takes this one's place.
                        k_Log.Warn($"Maximum connection reach {m_MaxConnections-1}. Disconnect and Closing (pipe #{localPipeNumber})");
                        
                        server.Disconnect();
                        server.Close();
                        ListenToConnection(token);
                        return;
                    }

                    // The handler is disposed when serving ends, before the finally disposes the
                    // server stream.
                    using (var handler = CreateAndAttachClientHandler(server))
                    {
                        // Registered so Stop can force-dispose it; the key is this listener's
                        // unique pipe number, and the outer finally removes it.
                        m_ActiveHandles.AddOrUpdate(localPipeNumber, (key) => handler, (key, old) => handler);
                        
                        // The next listener starts before this one blocks in StartAcceptRequests,
                        // so new clients can connect while this one is served.
                        ListenToConnection(token);
                        k_Log.Info($"A new client is connecting (pipe #{localPipeNumber})");

                        // Blocks this task until the client disconnects, the token is seen between
                        // messages, or the stream fails.
                        handler.StartAcceptRequests(token);

                        k_Log.Info($"Connection closed (pipe #{localPipeNumber})");
                    }
                }
                finally
                {
                    await server.DisposeAsync();
                }
            }
            catch (IOException io)
            {
                // Cancelling here stops every other listener too, and the rethrow faults this
                // listener's task.
                k_Log.Error($"PipeServer limit has reached. Max permitted={m_MaxConnections}, Exception=({io})");
                k_Log.Error("The server will close");
                m_CancelServer.Cancel();
                throw;
            }
            catch (TaskCanceledException)
            {
                k_Log.Info($"Server shutting down: aborting connection (pipe #{localPipeNumber})");
            }
            catch (Exception e)
            {
                k_Log.Error($"Unhandled exception ({e}) occurred (pipe #{localPipeNumber}); aborting connection");
                throw;
            }
            finally
            {
                // Set again so Start is released even when this listener fails before its first
                // Set.
                m_WaitingForConnection.Set();

                Interlocked.Decrement(ref m_ConnectionCount);
                m_ActiveHandles.TryRemove(localPipeNumber, out _);
            }
        }

        /// <summary>
        /// Cancels all listeners, then polls for up to two seconds for ConnectionCount to reach
        /// zero. Handlers check the token only between messages, so a client that stays connected
        /// keeps its listener alive; on timeout each registered handler is disposed, which closes
        /// its stream so the blocked read fails and the listener finishes. The mutex is released
        /// either way.
        /// </summary>
        private async Task Stop()
        {
            k_Log.Info("Named pipe server is shutting down");

            if (!m_CancelServer.IsCancellationRequested)
            {
                m_CancelServer.Cancel();
            }

            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    // When this timeout fires, Task.Delay in WaitPipeClose throws
                    // TaskCanceledException, which is the case caught below.
                    cts.CancelAfter(TimeSpan.FromSeconds(2));

                    await WaitPipeClose(cts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                Console.WriteLine("Cancelled now cleanup");
                k_Log.Warn($"Timed-out waiting for connections to close. Now disposing open pipes");
                // ConcurrentDictionary.Values is a snapshot, so listeners removing their entries
                // meanwhile do not disturb this loop.
                m_ActiveHandles.Values.ForEach(x => x.Dispose());
            }
            TryReleaseMutex();
            k_Log.Info("Named pipe server has shutdown");
        }

        /// <summary>
        /// Tells the orchestrator about the client before any of its requests are read.
        /// </summary>
        IPipeHandler CreateAndAttachClientHandler(Stream pipeStream)
        {
            var pipeHandler = m_PipeHandlerFactory.CreatePipeHandler(pipeStream, m_Orchestrator,m_ServicesConfiguration);

            m_Orchestrator.OnClientConnected(pipeHandler.PipeContext);

            return pipeHandler;
        }

        /// <summary>
        /// Stop must run first because it releases the mutex and uses m_CancelServer, and both are
        /// disposed afterward.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Stop();
            m_ServerMutex?.Dispose();
            m_CancelServer.Dispose();
        }

        /// <summary>
        /// Polls every 3 ms; the loop ends only at zero or when the token cancels the delay with
        /// TaskCanceledException.
        /// </summary>
        private Task WaitPipeClose(CancellationToken token)
        {
            return Task.Run(async () =>
            {
                while (m_ConnectionCount != 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(3), token);
                }
            }, token);
        }

        /// <summary>
        /// Returns a task that completes once a client connects. Off Windows the wait runs on a
        /// pool thread, and the continuation rethrows a fault as its AggregateException but lets a
        /// cancelled wait complete normally, leaving the caller's token check to end the listener.
        /// </summary>
        private static Task WaitForConnection(NamedPipeServerStream server, CancellationToken token)
        {
            if (PlatformHelper.IsWindows)
            {
                // On Windows, WaitForConnectionAsync then token.ThrowIfCancellationRequested works a charm
                return server.WaitForConnectionAsync(token);
            }
            else
            {
                // On MacOS, WaitForConnectionAsync does not honor the cancellation token
                // https://github.com/dotnet/runtime/issues/41351
                return Task.Run(() =>
                    {
                        var waitConnection = server.BeginWaitForConnection(null, null);

                        // WaitAny returns the index of the first handle signalled: 0 for the
                        // connection, 1 for the token.
                        var firstSignaled = WaitHandle.WaitAny(new[] {waitConnection.AsyncWaitHandle, token.WaitHandle});
                        if (firstSignaled == 1)
                        {
                            token.ThrowIfCancellationRequested();
                        }

                        // Completes the connection begun above and rethrows any error the wait
                        // hit.
                        server.EndWaitForConnection(waitConnection);
                    }, token)
                    .ContinueWith(x => x.IsFaulted == false ? x : throw x.Exception!, TaskScheduler.Default);
            }
        }
    }
}
