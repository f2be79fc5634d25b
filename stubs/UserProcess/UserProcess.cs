// Plain stand-in for the user process, the agent framework's helper program in each user session,
// which is the maker's own. It connects back to the plug-in's pipe, holds the running mutex while it
// runs, and hands requests to UserRequestProcessor with one stand-in user-session plug-in.
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.UserProcess;
using Torritix.Client.Framework.UserProcess.Interfaces;

namespace Torritix.Client.Framework.UserProcess
{
    public sealed class UserProcessHost : IUserServiceClient, IUserProcess
    {
        private readonly Log log = new Log("UserProcess");
        private readonly EchoPlugin plugin = new EchoPlugin();
        private readonly TaskCompletionSource<bool> stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private IUserServiceHost host;

        /// <summary>The argument names the agent's key, which holds the service name and the mutex guid.</summary>
        public static void Main(string[] args)
        {
            RegKeyAgentData agentData = RegKeyAgentData.Open(args[0]);
            using var mutex = new Mutex(true, MutexHelper.GetRunningMutexName(agentData.UserProcessMutexGuid));
            using var pipe = new NamedPipeClientStream(".", AgentInfo.GetUserServicePipeName(agentData.ServiceName), PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(10000);

            var userProcess = new UserProcessHost();
            using var rpc = new JsonRpc(pipe);
            rpc.AddLocalRpcTarget<IUserServiceClient>(userProcess, null);
            userProcess.host = rpc.Attach<IUserServiceHost>();
            rpc.StartListening();

            // Ends on OnStop, or when the connection ends, so that nothing stays running after the agent.
            Task.WaitAny(rpc.Completion, userProcess.stopped.Task);
            userProcess.log.Info("user process exits");
        }

        public void ProcessRequest(UserProcessRequest request, UserProcessRequestData requestData)
        {
            var data = new UserRequestData(request, requestData, host);
            new UserRequestProcessor(this, data, log, request == UserProcessRequest.UserProcess_PluginMessageAsync).StartThread();
        }

        public ValueTask<int> GetSessionIdAsync() => new ValueTask<int>((int)Platform.Instance.GetCurrentUserSessionId());

        public void OnStop() => stopped.TrySetResult(true);

        public object FindPluginByGuid(Guid pluginId) => pluginId == EchoPlugin.Id ? plugin : null;
    }

    /// <summary>A stand-in user-session plug-in that answers with the message number and both parameters.</summary>
    public sealed class EchoPlugin : IUserProcessPlugin
    {
        public static readonly Guid Id = new Guid("{3F2B8C61-5D0A-4E7B-9C14-2A6E8F0B7D53}");

        public object OnAgentRequestReceived(int msg, object param1, object param2) => $"message {msg}: {param1} {param2}";
    }
}
