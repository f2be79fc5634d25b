using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Transport.Interfaces;
using Torritix.RPC.Transport;
using StreamJsonRpc;
using System.Diagnostics;
using Torritix.RPC.Management.JsonRPC.Server;
using System.Threading.Tasks;


namespace Torritix.Client.Framework.Plugin.UserProcess
{
    public interface IUserServiceHost
    {
        void OnRequestComplete(UserProcessRequest request, object o, Guid pluginId, int cmd);
    }

    public interface IUserServiceClient
    {
        void ProcessRequest(UserProcessRequest request, UserProcessRequestData requestData);
        ValueTask<int> GetSessionIdAsync();
        void OnStop();   
    }

    /// <summary>
    /// Service-side endpoint. It listens on a pipe, keeps one ServiceClient per connected session
    /// context, and routes requests to the active session or to every session. The clients list is
    /// guarded by locking on itself.
    /// </summary>
    public sealed class UserServiceHost : IUserServiceHost, IDisposable
    {
        #region local members
        /// <summary>Callback to be invoked when plugin messages complete.</summary>
        public delegate void OnRequestCompleteProc(Guid pluginId, int pluginMsg, object parm1);

        /// <summary>Proc for remote client connnecting.</summary>
        public delegate void OnClientConnectProc(IUserServiceClient client, int sessionId, IClientContext context);

        /// <summary>Proc for remote client disconnnecting.</summary>
        public delegate void OnClientDisconnectProc(IUserServiceClient client, int sessionId);

        private readonly List<ServiceClient> clients;

        private readonly IAgentConfig _config;
        private readonly IApplicationSettings _settingsHelper;

        private readonly Log log;

        private JsonRpcServerManagement host;
        private PipeServer serverPipe;
        private bool bServiceRunning;

        #endregion

        #region local forward declarations

        /// <summary>
        /// Pairs the session id reported by the remote helper with its callback proxy and its
        /// connection context. The context is the key used to remove the entry.
        /// </summary>
        private class ServiceClient
        {
            public readonly int SessionId;
            public readonly IUserServiceClient Proxy;
            public readonly IClientContext Context;

            public ServiceClient(int sessionId, IUserServiceClient proxy, IClientContext context)
            {
                SessionId = sessionId;
                Proxy = proxy;
                Context = context;
            }
        }
        #endregion


        /// <summary>
        /// config and settingsHelper are required. The pipe is not opened until Start is called.
        /// </summary>
        public UserServiceHost(IAgentConfig config, IApplicationSettings settingsHelper, string uri, Log log = null, OnRequestCompleteProc proc = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _settingsHelper = settingsHelper ?? throw new ArgumentNullException(nameof(settingsHelper));
            this.clients = new List<ServiceClient>();
            this.log = log;

            EndpointUri = uri;
            PluginRequestComplete = proc;
        }

        /// <summary>
        /// Frees the pipe and RPC host but leaves the client list and running flag unchanged. Stop
        /// resets both.
        /// </summary>
        public void Dispose()
        {
            if(serverPipe != null)
            {
                serverPipe.Stop();
                serverPipe.Dispose();
                serverPipe = null;
            }

            if (host != null)
            {
                host.Dispose();
                host = null;
            }
        } 

        /// <summary>Invoked by remote clients when a request completes.</summary>
        public void OnRequestComplete(UserProcessRequest request, object o, Guid pluginId, int cmd)
        {
            // Only plugin-message completions are forwarded. Nop and RunApp completions are
            // dropped here.
            switch (request)
            {
                case UserProcessRequest.UserProcess_PluginMessageSync:
                case UserProcessRequest.UserProcess_PluginMessageAsync:
                    PluginRequestComplete?.Invoke(pluginId, cmd, o);
                    break;
            }
        }

        /// <summary>Gets the endpoint URI of the PluginServiceHost.</summary>
        public string EndpointUri { get; private set; }

        /// <summary>Gets or sets the buffer size of a PluginServiceHost.</summary>
        public int BufferSize { get; set; }

        /// <summary>Gets or sets the buffer pool size of a PluginServiceHost.</summary>
        public int BufferPoolSize { get; set; }

        /// <summary>Gets or sets the maximum size of a received message.</summary>
        public int ReceivedMessageSize { get; set; }

        /// <summary>Gets the number of connected remote clients. (synchronous)</summary>
        public int NumConnectedClients => clients.Count;

        /// <summary>Gets or sets a callback to be invoked when plugin messages complete.</summary>
        public OnRequestCompleteProc PluginRequestComplete { get; set; }

        /// <summary>Gets or sets a callback to be invoked when remote clients connect.</summary>
        public OnClientConnectProc OnClientConnected { get; set; }

        /// <summary>Gets or sets a callback to be invoked when remote clients disconnect.</summary>
        public OnClientDisconnectProc OnClientDisconnected { get; set; }

        /// <summary>Invokes the ProcessRequest method on all remote clients.</summary>
        public void BroadcastRequest(UserProcessRequest request, UserProcessRequestData requestData)
        {
            // A null requestData is replaced by an empty one so clients always receive an object.
            requestData = requestData ?? new UserProcessRequestData();
            // The lock is held for every remote call, so a slow client delays all other users of
            // the list.
            lock (clients)
            {
                // go in reverse order
                for (int i = clients.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        // transmit it
                        clients[i].Proxy.ProcessRequest(request, requestData);
                    }
                    catch (RemoteRpcException e)
                    {
                        log?.Error("exception in BroadcastRequest", e);

                        // client went away without notifying us
                        clients.RemoveAt(i);
                    }
                    catch (Exception e)
                    {
                        // Any other exception stops the broadcast. Clients at lower indexes are
                        // not sent the request.
                        log?.Error(e, "exception in BroadcastRequest");
                        throw;
                    }
                }
            }
        }

        //used on the service side to find the remote client matching the active session on Windows
        public IUserServiceClient FindActiveClient()
        {
            // The platform's session id is unsigned, while stored ids are int. UInt32.MaxValue
            // means no interactive user.
            uint sid = Platform.Instance.GetActiveUserSessionId();
            if (sid == UInt32.MaxValue)
                return null; // ignore, no user logged in.

            lock (clients)
            {
                foreach (ServiceClient c in clients)
                {
                    if (c.SessionId == sid)
                        return c.Proxy;
                }
            }

            return null;
        }

        public bool IsActiveClientConnected()
        {
            return FindActiveClient() != null;
        }

        //removes a remote client from our records by session ID
        public void RemoveClient(int sessionId)
        {
            ServiceClient c = FindSession(sessionId);
            if (c != null)
            {
                RemoveClient(c.Context);
            }
        }

        /// <summary>Disconnects and deauthenticates a remote client.</summary>
        public void RemoveClient(IClientContext context)
        {
            if (FindSession(context) != null)
            {
                RemoveSession(context);
            }
        }

        //sends the given message to the remote client matching the active user session
        public bool SendRequestToActiveClient(UserProcessRequest request, UserProcessRequestData requestData)
        {
            IUserServiceClient c = FindActiveClient();

            if (c != null)
                return SendRequest(c, request, requestData);

            return false;
        }

        //sends the given plugin message to a remote client
        public bool SendRequest(IUserServiceClient client, UserProcessRequest request, UserProcessRequestData requestData)
        {
            try
            {
                requestData = requestData ?? new UserProcessRequestData();

                // Runs on the caller's thread outside the client lock.
                client.ProcessRequest(request, requestData);
            }
            catch (Exception e)
            {
                log?.Error(e, "exception in SendRequest");
                throw;
            }

            return true;
        }

        /// <summary>Starts listening over the configured endpoint.</summary>
        public void Start()
        {
            // Calling Start again while running does nothing. On failure the flag stays false, so
            // Start can be retried.
            if (!bServiceRunning)
            {
                try
                {
                    if(string.IsNullOrEmpty(EndpointUri))
                    {
                        throw new Exception("endpointUri can not be null or empty");
                    }

                    SetupServer();

                    bServiceRunning = true;
                }
                catch (Exception)
                {
                    // A failed start frees the pipe and RPC host it made, so a retry or Stop finds none.
                    Dispose();
                    throw;
                }
            }
        }

        /// <summary>Stops the PluginServiceHost.</summary>
        public void Stop()
        {
            // Drops every tracked client without raising OnClientDisconnected.
            if(bServiceRunning)
            {
                if(serverPipe != null)
                {
                    serverPipe.Stop();
                    serverPipe.Dispose();
                    serverPipe = null;
                }

                if (host != null)
                {
                    host.Dispose();
                    host = null;
                }

                lock (clients)
                {
                    clients.Clear();
                }

                bServiceRunning = false;
            }
        }

        private void SetupServer()
        {
            TraceSource traceSource;

            // Missing settings count as disabled, which keeps RPC tracing at Warning level.
            bool enableRPCLogs = _settingsHelper.GetSettings<LogSettings>()?.EnableRPCLogs ?? false;

            log?.Info($"{nameof(LogSettings.EnableRPCLogs)} is set to : {enableRPCLogs}");

            if (enableRPCLogs)
                traceSource = new TraceSource("USvcHost", SourceLevels.All);
            else
                traceSource = new TraceSource("USvcHost", SourceLevels.Warning);

            // Removes the default listener so trace output goes only through the application log.
            traceSource.Listeners.Remove("Default");
            traceSource.Listeners.Add(new CustomTraceListener(log));
            // pipe security settings
            IPipeSecuritySettings ps = TransportSecurityHelper.GetPipeSecurity(_config.ValidCertificateHashes, log);

            // create a pipe server
            serverPipe = new PipeServer(EndpointUri, ps, traceSource);

            // create an rpc management server which uses the pipe server
            host = new JsonRpcServerManagement(serverPipe, traceSource);

            // start the server, which will start listening on the pipe
            serverPipe.Start();
            // Both event handlers are attached only after the pipe is confirmed started. A failed
            // start leaves no handlers attached, and Start frees serverPipe and host.
            if (!serverPipe.IsStarted)
            {
                throw new Exception("Could not start PipeServer.");
            }

            // handle client registration
            host.RemoteClientRegisteredEvent += OnClientRegistered;
            host.RemoteClientLostEvent += OnClientUnRegistered;
        }

        /// <summary>
        /// Clients removed by name, by Stop or by a failed broadcast are no longer found here, so
        /// the disconnect callback fires only for clients still tracked.
        /// </summary>
        private void OnClientUnRegistered(object sender, IClientContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            try
            {
                // see if we know about it
                ServiceClient sc = FindSession(context);
                if (sc != null)
                {
                    RemoveSession(sc.Context);
                    OnClientDisconnected?.Invoke(sc.Proxy, sc.SessionId);
                }
            }
            catch (Exception e)
            {
                log?.Error(e, "exception in UnregisterClient");
            }
        }

        /// <summary>
        /// The handshake makes three awaited RPC calls, so it runs off the event thread. A client
        /// that fails any step is logged and never tracked.
        /// </summary>
        private void OnClientRegistered(object sender, IClientContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The interface is published before the proxy is fetched and the session id requested,
            // so the client can already make callbacks while it is being asked for its id.
            Task.Run(async () =>
            {
                try
                {
                    // publish local interface to remote callers
                    await host.PublishInterfaceAsync(typeof(IUserServiceHost), this, context);

                    // get proxy object for client callbacks
                    IUserServiceClient proxy = (IUserServiceClient)await host.GetInterfaceAsync(typeof(IUserServiceClient), context);

                    // get session id of remote caller
                    int sessionId = await proxy.GetSessionIdAsync();

                    // track them locally
                    AddSession(sessionId, proxy, context);
                    OnClientConnected?.Invoke(proxy, sessionId, context);
                }
                catch (Exception e)
                {
                    log?.Error(e, "exception in OnClientRegistered");
                }
            });
        }

        #region lookup helpers

        /// <summary>Tracks remote clients.</summary>
        private void AddSession(int sessionId, IUserServiceClient proxy, IClientContext context)
        {
            // Removing first by context means a context re-registering replaces its entry instead
            // of adding a second one. Two contexts with the same session id can both exist, and
            // FindSession returns the first.
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            lock (clients)
            {
                // remove any existing sessions(in case they're tracked)
                RemoveSession(context);

                // add the new one
                clients.Add(new ServiceClient(sessionId, proxy, context));
            }
        }

        /// <summary>Finds a tracked session by id and returns it.</summary>
        private ServiceClient FindSession(int sessionId)
        {
            lock (clients)
            {
                foreach (ServiceClient c in clients)
                {
                    if (c.SessionId == sessionId)
                        return c;
                }
            }

            return null;
        }

        /// <summary>Finds a tracked session by context and returns it.</summary>
        private ServiceClient FindSession(IClientContext context)
        {
            lock (clients)
            {
                foreach (ServiceClient c in clients)
                {
                    if (c.Context == context)
                        return c;
                }
            }

            return null;
        }

        /// <summary>Stops tracking a remote client.</summary>
        private void RemoveSession(IClientContext context)
        {
            // Removing by reference stops at the first match. Breaking right away avoids changing
            // the list while it is still being enumerated.
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            lock (clients)
            {
                foreach (ServiceClient c in clients)
                {
                    if (c.Context == context)
                    {
                        clients.Remove(c);
                        break;
                    }
                }
            }
        }
        #endregion

        #region signalling members

        /// <summary>Signals a remote client that OnStop is wanted.</summary>
        public void SignalOnStop(int sessionId)
        {
            log?.Trace($"{nameof(SignalOnStop)} - Enter");

            // OnStop runs outside the lock, and exceptions from the proxy reach the caller.
            ServiceClient sc = FindSession(sessionId);
            if (sc != null)
            {
                log?.Info($"{nameof(SignalOnStop)} - Signaled OnStop to sessionId {sessionId}");
                sc.Proxy.OnStop();
            }
            else
            {
                log?.Info($"{nameof(SignalOnStop)} - No client attached to sessionId {sessionId}");
            }
            log?.Trace($"{nameof(SignalOnStop)} - Exit");
        }

        /// <summary>Signals all remote clients that OnStop is wanted.</summary>
        public void SignalOnStopAll()
        {
            log?.Trace($"{nameof(SignalOnStopAll)} - Enter");
            // The lock is held across remote OnStop calls. A throwing proxy aborts the loop, so
            // later clients are not signalled.
            lock (clients)
            {
                foreach (ServiceClient sc in clients)
                {
                    log?.Info($"{nameof(SignalOnStopAll)} - Signaling sessionId {sc.SessionId} to stop");
                    sc.Proxy.OnStop();
                }
            }
            log?.Trace($"{nameof(SignalOnStopAll)} - Exit");
        }
        #endregion Events
    }
}
