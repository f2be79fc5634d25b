// The start: does the agent's part and no more. It loads the plug-in in the stand-in agent, sends
// each command-line argument to the stand-in user-session plug-in and prints the answers.
using System;
using System.IO;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Host;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.UserProcess;
using Torritix.Client.Framework.UserProcess;

// Builds an agent with a fresh mutex guid, so the run does not clash with other instances, and
// with only the user-process executable beside the host assembly as its file list. It then starts
// the host, hooks the answer handler, sends every argument and waits. Shutdown runs in a fixed
// order: stop the user processes, stop the plug-in, then dispose.
var config = new AgentConfig { UserProcessMutexGuid = Guid.NewGuid() };
string pluginFolder = Path.GetDirectoryName(typeof(AgentUserServiceHost).Assembly.Location);
var agent = new Agent("Example" + Environment.ProcessId, config, new[] { Path.Combine(pluginFolder, MutexHelper.UserProcessExecutableName) });

var plugin = new AgentUserServiceHost(agent);
plugin.OnStartPlugin();
// The count starts at the number of arguments, and each argument signals once, either through its
// answer or through a failed send. With no arguments the event is already set and Wait returns at
// once.
using var answered = new CountdownEvent(args.Length);
plugin.OnPluginRequestCompleteProc += (pluginId, pluginMsg, answer) =>
{
    Console.WriteLine($"answer for plug-in {pluginId}: {answer}");
    answered.Signal();
};

Guid agentPluginId = plugin.GetAgentPluginInfo().PluginGuid;
for (int i = 0; i < args.Length; i++)
{
    // Msg numbers the requests from 1, so the third argument goes out with Msg 3.
    var data = new UserProcessRequestData { AgentPluginId = agentPluginId, UserProcessPluginId = EchoPlugin.Id, Msg = i + 1, Param1 = args[i] };
    if (!plugin.SendRequest(UserProcessRequest.UserProcess_PluginMessageSync, data))
    {
        Console.WriteLine($"not sent: {args[i]}");
        answered.Signal();
    }
}

// Waits at most ten seconds; if answers are still missing, the program reports state and shuts
// down anyway.
answered.Wait(TimeSpan.FromSeconds(10));
Console.WriteLine($"user process running: {plugin.IsUserProcessRunning(config.UserProcessMutexGuid)}, connected: {plugin.IsUserProcessConnected()}");

plugin.StopAllUserProcesses();
plugin.OnStopPlugin();
plugin.Dispose();
