// Plain stand-in for the agent service, the host program that loads the plug-in and is the maker's
// own: it hands the plug-in its config, settings, logs and events, and trusts only the files that
// whoever creates it names as trusted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Host
{
    public sealed class Agent : IAgent, IApplicationSettings, IPluginManager
    {
        private readonly object[] settings;
        private readonly HashSet<string> trustedFiles;
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> events =
            new Dictionary<string, EventHandler<EventManagerArgs>>(StringComparer.OrdinalIgnoreCase);

        public Agent(string serviceName, AgentConfig config, IEnumerable<string> trustedFiles, params object[] settings)
        {
            ServiceName = serviceName;
            AgentConfig = config;
            this.trustedFiles = new HashSet<string>(trustedFiles.Select(Path.GetFullPath));
            this.settings = settings;
            RegKeyAgentData = new RegKeyAgentData(Path.Combine(Path.GetTempPath(), serviceName + ".agentdata"), serviceName, config.UserProcessMutexGuid);
        }

        public IAgentConfig AgentConfig { get; }
        public RegKeyAgentData RegKeyAgentData { get; }
        public string ServiceName { get; }
        public IApplicationSettings ApplicationSettings => this;
        public IPluginManager PluginManager => this;

        public Log CreateLog(string name) => new Log(name);

        public T GetSettings<T>() => settings.OfType<T>().FirstOrDefault();

        public bool IsAssemblySignedAndTrusted(FileLock file, bool checkSignature) => trustedFiles.Contains(file.FilePath);

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (events)
            {
                events.TryGetValue(eventId, out EventHandler<EventManagerArgs> registered);
                events[eventId] = registered + handler;
            }
        }

        public void RaiseEvent(string eventId, object sender, EventManagerArgs args, bool asynchronous)
        {
            EventHandler<EventManagerArgs> handler;
            lock (events)
            {
                events.TryGetValue(eventId, out handler);
            }

            if (handler != null && asynchronous)
            {
                Task.Run(() => handler(sender, args));
            }
            else
            {
                handler?.Invoke(sender, args);
            }
        }
    }
}
