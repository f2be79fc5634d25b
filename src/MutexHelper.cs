namespace Torritix.Client.Framework.Plugin.UserProcess
{
    using System;
    using System.Threading;
    using Torritix.Client.Framework.Common;

    public static class MutexHelper
    {
        /// <summary>
        /// Gets the id of the Mutex used to mark a reboot dialog as active.
        /// </summary>
        public static string RebootRequiredMutexId => $@"Global\{"{929C39DC-4AC7-4A90-A986-4DC33D29460D}"}-{Platform.Instance.GetActiveUserSessionId()}";

        /// <summary>
        /// Gets the name with unique suffix used to mark the Agent as running.
        /// </summary>
        /// <param name="userProcessMutexGuid">The unique identifier for the user process.</param>
        public static string GetRunningMutexName(Guid userProcessMutexGuid)
        {
            if (userProcessMutexGuid == Guid.Empty)
                throw new ArgumentException("Value cannot be empty", nameof(userProcessMutexGuid));

            // The "B" format is braces plus hex, uppercased, for example "Global\{…}-1" for
            // session 1. The Global prefix lets a service in session 0 see a mutex created in the
            // user's session.
            string mutexId = @"Global\" + userProcessMutexGuid.ToString("B").ToUpper();
            uint sessionId = Platform.Instance.GetActiveUserSessionId();
            return $"{mutexId}-{sessionId}";
        }

        public static string UserProcessExecutableName = "Torritix.Client.Framework.UserProcess.exe";

        /// <summary>
        /// Gets the name with unique suffix used to mark the Agent as running.
        /// </summary>
        /// <param name="config">The IAgentConfig implementation from which <see cref="IAgentConfig.UserProcessMutexGuid"/> value is read to get the name.</param>
        public static string GetRunningMutexName(IAgentConfig config) => GetRunningMutexName(config.UserProcessMutexGuid);
        /// <summary>
        /// Gets whether a mutex indicating a reboot dialog from this agent is active (either ours or from another agent).
        /// </summary>
        public static bool IsRebootDialogActive
        {
            get
            {
                // The mutex is created and immediately closed; created is false only if some other
                // handle already holds the name open.
                new Mutex(false, RebootRequiredMutexId, out bool created).Close();
                return !created;
            }
        }
    }
}
