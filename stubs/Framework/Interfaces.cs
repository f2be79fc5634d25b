// Stand-in for the agent framework's interfaces (Torritix.Client.Framework.Interfaces and
// .UserProcess.Interfaces), which are the maker's own and not to be had: what the agent hands a
// plug-in, the requests for the user process, and the agent's events.
using System;
using System.Collections.Generic;
using System.IO;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Common
{
    // The agent's config sits here, where MutexHelper finds it without importing Interfaces.
    public interface IAgentConfig
    {
        string UserProcessExecutable { get; }
        Guid UserProcessMutexGuid { get; }
        IEnumerable<byte[]> ValidCertificateHashes { get; }
    }

    public interface IAgentConfigWindows : IAgentConfig
    {
        int NumberSecondsToWaitForUserProcessExit { get; }
    }

    public class AgentConfig : IAgentConfig
    {
        public string UserProcessExecutable { get; set; }
        public Guid UserProcessMutexGuid { get; set; }
        public IEnumerable<byte[]> ValidCertificateHashes { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        IAgentConfig AgentConfig { get; }
        RegKeyAgentData RegKeyAgentData { get; }
        string ServiceName { get; }
        IApplicationSettings ApplicationSettings { get; }
        IPluginManager PluginManager { get; }
        Log CreateLog(string name);
        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        void RaiseEvent(string eventId, object sender, EventManagerArgs args, bool asynchronous);
    }

    public interface IPluginManager
    {
        bool IsAssemblySignedAndTrusted(FileLock file, bool checkSignature);
    }

    public interface IApplicationSettings
    {
        /// <summary>The settings of that type, or null when none are set.</summary>
        T GetSettings<T>();
    }

    /// <summary>
    /// Stands for the agent's registry key: a small file that holds the service name and the
    /// user-process mutex guid. Its ToString() is that file's path.
    /// </summary>
    public sealed class RegKeyAgentData
    {
        private readonly string path;

        public RegKeyAgentData(string path, string serviceName, Guid userProcessMutexGuid)
        {
            this.path = path;
            ServiceName = serviceName;
            UserProcessMutexGuid = userProcessMutexGuid;
            File.WriteAllLines(path, new[] { serviceName, userProcessMutexGuid.ToString("B") });
        }

        private RegKeyAgentData(string path, string[] lines)
        {
            this.path = path;
            ServiceName = lines[0];
            UserProcessMutexGuid = Guid.Parse(lines[1]);
        }

        public static RegKeyAgentData Open(string path) => new RegKeyAgentData(path, File.ReadAllLines(path));

        public string ServiceName { get; }
        public Guid UserProcessMutexGuid { get; }

        public override string ToString() => path;
    }

    public delegate void OnPluginRequestCompleteHandler(Guid pluginId, int pluginMsg, object parm1);

    public interface IAgentUserServiceHost
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
        event OnPluginRequestCompleteHandler OnPluginRequestCompleteProc;
        bool SendRequest(UserProcessRequest request, UserProcessRequestData requestData, bool broadcast = false, bool throwExceptions = false);
        void StopUserProcess();
        void StopUserProcess(uint sessionId);
        void StopAllUserProcesses();
        bool IsUserProcessConnected();
        bool IsUserProcessRunning(Guid userProcessMutexGuid = default);
        bool IsRebootDialogActive { get; }
    }

    public sealed class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginApiVersion { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginDescription { get; set; }
    }

    public enum UserProcessRequest
    {
        UserProcess_Nop,
        UserProcess_PluginMessageSync,
        UserProcess_PluginMessageAsync,
        UserProcess_RunApp
    }

    public class UserProcessRequestData
    {
        public Guid AgentPluginId { get; set; }
        public Guid UserProcessPluginId { get; set; }
        public int Msg { get; set; }
        public object Param1 { get; set; }
        public object Param2 { get; set; }
    }

    public class EventManagerArgs : EventArgs
    {
        public static new readonly EventManagerArgs Empty = new EventManagerArgs();
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    public enum SessionChangeEventType
    {
        SessionLogon,
        SessionLogoff,
        SessionDisconnect,
        SessionLock
    }

    public sealed class SessionChangeDescription
    {
        public SessionChangeDescription(SessionChangeEventType reason, int sessionId)
        {
            Reason = reason;
            SessionId = sessionId;
        }

        public SessionChangeEventType Reason { get; }
        public int SessionId { get; }
    }

    public sealed class SessionChangeEventArgs : EventManagerArgs
    {
        public SessionChangeEventArgs(SessionChangeDescription description)
        {
            Description = description;
        }

        public SessionChangeDescription Description { get; }
    }

    public enum PowerBroadcastStatusChange
    {
        Suspend,
        ResumeAutomatic,
        ResumeCritical,
        ResumeSuspend
    }

    public sealed class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastEventArgs(PowerBroadcastStatusChange status)
        {
            Status = status;
        }

        public PowerBroadcastStatusChange Status { get; }
    }
}

namespace Torritix.Client.Framework.UserProcess.Interfaces
{
    public interface IUserProcess
    {
        object FindPluginByGuid(Guid pluginId);
    }

    public interface IUserProcessPlugin
    {
        object OnAgentRequestReceived(int msg, object param1, object param2);
    }
}
