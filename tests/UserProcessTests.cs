/*
 * Drives the AgentUserServiceHost plug-in end to end, starting a real user process from a test
 * agent and checking what comes back. Answers are observed through OnPluginRequestCompleteProc,
 * process lifetime through IsUserProcessRunning with the agent's mutex Guid, and the pipe server
 * by connecting to it. TrustingAgent gives TestAgent.Create the user-process path. The bare Create
 * is used where the process must fail to start or is not needed. Session and power changes are
 * raised on the agent under fixed event ids, and each test then checks the plug-in's reaction.
 */
using System;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Host;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.UserProcess;
using Xunit;
using Plugin = Torritix.Client.Framework.Plugin.UserProcess.AgentUserServiceHost;

namespace AgentUserServiceHost.Tests
{
    /// <summary>The plug-in's jobs, through the real user process that it starts.</summary>
    public class UserProcessTests
    {
        /// <summary>
        /// Ids under which the tests raise session-change and power-broadcast events on the agent.
        /// </summary>
        private const string SessionChangeEvent = "{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}";
        private const string PowerBroadcastEvent = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";

        /// <summary>
        /// Passing TestAgent.UserProcessPath is what lets the user process start;
        /// UntrustedExecutable_IsNotStarted uses Create() without it and expects the start to fail.
        /// </summary>
        private static Agent TrustingAgent() => TestAgent.Create(null, TestAgent.UserProcessPath);

        /// <summary>
        /// Must be called before SendRequest so an answer that arrives early is not missed;
        /// TrySetResult keeps later callbacks from throwing once the task is already complete.
        /// </summary>
        private static Task<(Guid, int, object)> NextAnswer(Plugin plugin)
        {
            var answer = new TaskCompletionSource<(Guid, int, object)>();
            plugin.OnPluginRequestCompleteProc += (pluginId, msg, parm1) => answer.TrySetResult((pluginId, msg, parm1));
            return answer.Task;
        }

        /// <summary>
        /// Goes from sender, as the agent-side plugin, to EchoPlugin in the user process.
        /// </summary>
        private static UserProcessRequestData Message(Guid sender, int msg, object param1, object param2) =>
            new UserProcessRequestData { AgentPluginId = sender, UserProcessPluginId = EchoPlugin.Id, Msg = msg, Param1 = param1, Param2 = param2 };

        [Fact]
        public async Task PluginMessage_ComesBackWithTheSenderTheMessageAndTheUserPluginsAnswer()
        {
            using var plugin = new Plugin(TrustingAgent());
            var answer = NextAnswer(plugin);
            Guid sender = Guid.NewGuid();

            Assert.True(plugin.SendRequest(UserProcessRequest.UserProcess_PluginMessageSync, Message(sender, 7, "hello", "world")));

            // The 10-second limit keeps a lost answer from hanging the test; the sender comes back
            // as pluginId and the echo joins both parameters, e.g. 7, "hello", "world" gives
            // "message 7: hello world".
            var (pluginId, msg, parm1) = await answer.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(sender, pluginId);
            Assert.Equal(7, msg);
            Assert.Equal("message 7: hello world", parm1.ToString());
        }

        [Fact]
        public async Task Broadcast_ReachesTheConnectedUserProcess()
        {
            using var plugin = new Plugin(TrustingAgent());
            var answer = NextAnswer(plugin);

            Assert.True(plugin.SendRequest(UserProcessRequest.UserProcess_PluginMessageAsync, Message(Guid.NewGuid(), 3, "to all", null), broadcast: true));

            var (_, _, parm1) = await answer.WaitAsync(TimeSpan.FromSeconds(10));
            // Param2 is null, so the echoed text ends in a space: "message 3: to all ".
            Assert.Equal("message 3: to all ", parm1.ToString());
        }

        [Fact]
        public void UntrustedExecutable_IsNotStarted()
        {
            Agent agent = TestAgent.Create();
            using var plugin = new Plugin(agent);

            // Without the trusted path the start fails: by default SendRequest returns false,
            // while with throwExceptions true it throws an Exception mentioning "failed to start".
            Assert.False(plugin.SendRequest(UserProcessRequest.UserProcess_Nop, null));
            Exception e = Assert.Throws<Exception>(() => plugin.SendRequest(UserProcessRequest.UserProcess_Nop, null, throwExceptions: true));
            Assert.Contains("failed to start", e.Message);
            Assert.False(plugin.IsUserProcessRunning(agent.AgentConfig.UserProcessMutexGuid));
        }

        [Fact]
        public void StopUserProcess_AndStopAllUserProcesses_EndTheUserProcessAndItsMutex()
        {
            Agent agent = TrustingAgent();
            Guid mutexGuid = agent.AgentConfig.UserProcessMutexGuid;
            using var plugin = new Plugin(agent);

            // A Nop request is enough to start and connect the user process; each stop call is
            // checked with its own start, and both must release the running mutex.
            Assert.True(plugin.SendRequest(UserProcessRequest.UserProcess_Nop, null));
            Assert.True(plugin.IsUserProcessConnected());
            plugin.StopUserProcess();
            Assert.False(plugin.IsUserProcessRunning(mutexGuid));

            Assert.True(plugin.SendRequest(UserProcessRequest.UserProcess_Nop, null));
            Assert.True(plugin.IsUserProcessRunning(mutexGuid));
            plugin.StopAllUserProcesses();
            Assert.False(plugin.IsUserProcessRunning(mutexGuid));
        }

        [Theory]
        [InlineData(SessionChangeEventType.SessionLogoff, false)]
        [InlineData(SessionChangeEventType.SessionDisconnect, false)]
        [InlineData(SessionChangeEventType.SessionLock, false)]
        [InlineData(SessionChangeEventType.SessionLogon, true)]
        public void SessionChange_StopsThatSessionsUserProcessOnLogoffDisconnectOrLock(SessionChangeEventType reason, bool keepsRunning)
        {
            Agent agent = TrustingAgent();
            using var plugin = new Plugin(agent);
            Assert.True(plugin.SendRequest(UserProcessRequest.UserProcess_Nop, null));

            // The event names the active user session, where the user process was started; logoff,
            // disconnect and lock must stop it, logon must not.
            var session = new SessionChangeDescription(reason, (int)Platform.Instance.GetActiveUserSessionId());
            agent.RaiseEvent(SessionChangeEvent, this, new SessionChangeEventArgs(session), false);

            Assert.Equal(keepsRunning, plugin.IsUserProcessRunning(agent.AgentConfig.UserProcessMutexGuid));
        }

        [Fact]
        public void PowerSuspend_StopsThePipeServer_AndResumeStartsItAgain()
        {
            Agent agent = TestAgent.Create();
            using var plugin = new Plugin(agent);

            agent.RaiseEvent(PowerBroadcastEvent, this, new PowerBroadcastEventArgs(PowerBroadcastStatusChange.Suspend), false);
            // A 500 ms connect that times out shows nothing is listening on the pipe after
            // Suspend.
            Assert.Throws<TimeoutException>(() => TestAgent.ConnectToPipe(agent, 500));

            agent.RaiseEvent(PowerBroadcastEvent, this, new PowerBroadcastEventArgs(PowerBroadcastStatusChange.ResumeAutomatic), false);
            // The longer 5-second timeout gives the pipe server time to listen again after the
            // resume event.
            using var client = TestAgent.ConnectToPipe(agent, 5000);
            Assert.True(client.IsConnected);
        }
    }
}
