// Stand-in for the maker's RPC library (Torritix.RPC.*), which is not to be had. It does the real
// work: a named-pipe server over System.IO.Pipes and one StreamJsonRpc connection per client.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using StreamJsonRpc;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Transport.Interfaces
{
    public interface IPipeSecuritySettings
    {
        /// <summary>The pipe's ACL; null means a plain pipe.</summary>
        PipeSecurity PipeSecurity { get; }
    }
}

namespace Torritix.RPC.Transport
{
    public sealed class PipeSecuritySettings : IPipeSecuritySettings
    {
        public PipeSecuritySettings(IFileSigningVerifier signingVerifier, PipeSecurity pipeSecurity)
        {
            PipeSecurity = pipeSecurity;
        }

        public PipeSecurity PipeSecurity { get; }

        /// <summary>
        /// Full control for SYSTEM and administrators, read and write for signed-in users; null off
        /// Windows, where pipe ACLs throw PlatformNotSupportedException.
        /// </summary>
        public static PipeSecurity CreateElevatedPipeSecurity()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return security;
        }
    }

    /// <summary>Listens on a named pipe and takes several clients at once, each on a pipe of its own.</summary>
    public sealed class PipeServer : IDisposable
    {
        private readonly string pipeName;
        private readonly IPipeSecuritySettings securitySettings;
        private readonly TraceSource traceSource;
        private readonly List<NamedPipeServerStream> connections = new List<NamedPipeServerStream>();
        private NamedPipeServerStream waiting;

        public PipeServer(string pipeName, IPipeSecuritySettings securitySettings, TraceSource traceSource)
        {
            this.pipeName = pipeName;
            this.securitySettings = securitySettings;
            this.traceSource = traceSource;
        }

        internal event Action<NamedPipeServerStream> ClientConnected;

        public bool IsStarted => waiting != null;

        public void Start()
        {
            lock (connections)
            {
                if (waiting == null)
                {
                    waiting = CreatePipe();
                    _ = ListenAsync(waiting);
                }
            }
        }

        public void Stop()
        {
            lock (connections)
            {
                waiting?.Dispose();
                waiting = null;
                connections.ForEach(c => c.Dispose());
                connections.Clear();
            }
        }

        public void Dispose() => Stop();

        private NamedPipeServerStream CreatePipe()
        {
            PipeSecurity security = securitySettings?.PipeSecurity;
            if (security != null && OperatingSystem.IsWindows())
            {
                return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            }

            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        /// <summary>Hands on each client that connects, and waits for the next on a new pipe, until Stop.</summary>
        private async Task ListenAsync(NamedPipeServerStream pipe)
        {
            while (true)
            {
                try
                {
                    await pipe.WaitForConnectionAsync();
                }
                catch (Exception e)
                {
                    pipe.Dispose();
                    if (waiting == pipe)
                    {
                        traceSource?.TraceEvent(TraceEventType.Error, 0, $"pipe {pipeName} stopped listening: {e}");
                    }
                    return;
                }

                NamedPipeServerStream connected = pipe;
                lock (connections)
                {
                    if (waiting != connected)
                    {
                        connected.Dispose();
                        return;
                    }

                    connections.RemoveAll(c => !c.IsConnected);
                    connections.Add(connected);
                    pipe = waiting = CreatePipe();
                }

                ClientConnected?.Invoke(connected);
            }
        }
    }
}

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>One connected client; compared by reference.</summary>
    public interface IClientContext
    {
    }
}

namespace Torritix.RPC.Management.JsonRPC.Server
{
    /// <summary>Makes one JsonRpc for each connection of the pipe server.</summary>
    public sealed class JsonRpcServerManagement : IDisposable
    {
        private readonly PipeServer server;
        private readonly TraceSource traceSource;
        private readonly List<ClientContext> clients = new List<ClientContext>();

        public JsonRpcServerManagement(PipeServer server, TraceSource traceSource)
        {
            this.server = server;
            this.traceSource = traceSource;
            server.ClientConnected += OnClientConnected;
        }

        public event EventHandler<IClientContext> RemoteClientRegisteredEvent;

        public event EventHandler<IClientContext> RemoteClientLostEvent;

        /// <summary>Adds a local RPC target for that client alone.</summary>
        public Task PublishInterfaceAsync(Type type, object target, IClientContext context)
        {
            ((ClientContext)context).Rpc.AddLocalRpcTarget(type, target, null);
            return Task.CompletedTask;
        }

        /// <summary>A proxy of the interface that calls that client.</summary>
        public Task<object> GetInterfaceAsync(Type type, IClientContext context) =>
            Task.FromResult(((ClientContext)context).Rpc.Attach(type));

        public void Dispose()
        {
            server.ClientConnected -= OnClientConnected;
            ClientContext[] all;
            lock (clients)
            {
                all = clients.ToArray();
            }

            foreach (ClientContext client in all)
            {
                client.Rpc.Dispose();
            }
        }

        private void OnClientConnected(NamedPipeServerStream pipe)
        {
            var rpc = new JsonRpc(pipe) { TraceSource = traceSource, AllowModificationWhileListening = true };
            var context = new ClientContext(rpc);
            lock (clients)
            {
                clients.Add(context);
            }

            rpc.Disconnected += (sender, e) =>
            {
                lock (clients)
                {
                    clients.Remove(context);
                }

                rpc.Dispose();
                RemoteClientLostEvent?.Invoke(this, context);
            };
            rpc.StartListening();
            RemoteClientRegisteredEvent?.Invoke(this, context);
        }

        private sealed class ClientContext : IClientContext
        {
            public ClientContext(JsonRpc rpc)
            {
                Rpc = rpc;
            }

            public JsonRpc Rpc { get; }
        }
    }
}
