/*
 * Test helpers. Create builds an agent whose service name is AUSH plus the first 12 hex characters
 * of a new guid, with its own new mutex guid. ConnectToPipe opens a client on the user-service
 * pipe whose name is derived from that service name.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Host;
using Torritix.Client.Framework.Plugin.UserProcess;

namespace AgentUserServiceHost.Tests
{
    /// <summary>Stand-in agents with a service name and mutex guid of their own, so tests run side by side.</summary>
    internal static class TestAgent
    {
        public static readonly string PluginFolder = Path.GetDirectoryName(typeof(Torritix.Client.Framework.Plugin.UserProcess.AgentUserServiceHost).Assembly.Location);

        public static readonly string UserProcessPath = Path.Combine(PluginFolder, MutexHelper.UserProcessExecutableName);

        /// <summary>
        /// A null executable passes into the config unchanged, and trustedFiles is an empty array
        /// when no files are given.
        /// </summary>
        public static Agent Create(string userProcessExecutable = null, params string[] trustedFiles) =>
            new Agent("AUSH" + Guid.NewGuid().ToString("N").Substring(0, 12),
                new AgentConfig { UserProcessExecutable = userProcessExecutable, UserProcessMutexGuid = Guid.NewGuid() },
                trustedFiles);

        public static NamedPipeClientStream ConnectToPipe(Agent agent, int timeout)
        {
            var client = new NamedPipeClientStream(".", AgentInfo.GetUserServicePipeName(agent.ServiceName), PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect waits at most the given milliseconds and throws TimeoutException if no
            // server accepts. The caller owns the returned stream and must dispose it.
            client.Connect(timeout);
            return client;
        }
    }
}
