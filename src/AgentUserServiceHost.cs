using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Torritix.Client.Framework.Plugin.UserProcess
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Common.Exceptions;
    using Torritix.Client.Framework.Common.Extensions;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Client.Framework.Interfaces.AgentEvents;
    using Torritix.Client.Framework.Security;
    using Torritix.RPC.Management.Interfaces;
    using Torritix.RPC.Transport;
    using Torritix.RPC.Transport.Interfaces;
    using Security.Interfaces;

    /// <summary>
    /// IPC service that runs on the host (transports,client connections)
    /// </summary>
    [Plugin(AgentUserServiceHost.pluginId, AgentUserServiceHost.pluginName, Version = AgentUserServiceHost.pluginVersion)]
    [Descriptor(Description = AgentUserServiceHost.pluginDescription)]
    public sealed class AgentUserServiceHost : IAgentUserServiceHost, IDisposable
    {
        #region Constants

        /// <summary>
        /// Seconds to wait for the user process to connect, polled once per second; also the
        /// default wait for the user process to exit when the config is not IAgentConfigWindows.
        /// </summary>
        private const int numSecondsToWaitForConnect = 10;

        /// <summary>
        /// extension for executable
        /// </summary>
        private const string executableExtension = ".exe";

        /// <summary>
        /// Matches a doubled backslash or a "." or ".." segment between backslashes.
        /// </summary>
        private const string relativePathPattern = "(\\\\|\\\\\\.)(\\\\|\\.\\\\)";

        /// <summary>
        /// represents back slash
        /// </summary>
        private const string backSlash = @"\";

        /// <summary>
        /// represents forward slash
        /// </summary>
        private const string forwardSlash = @"/";

        /// <summary>
        /// Plugin Name
        /// </summary>
        private const string pluginName = "AgentUserServiceHost";

        /// <summary>
        /// Plugin API Version
        /// </summary>
        private const string pluginVersion = "1.0";

        /// <summary>
        /// Plugin ID
        /// </summary>
        private const string pluginId = "{86BD1CBA-E3BE-48FE-A23B-B1F9670D62B0}";

        /// <summary>
        /// Plugin description
        /// </summary>
        private const string pluginDescription = "This plugin will be responsible to implement AgentUserServiceHost.";

        #endregion

        #region Fields

        /// <summary>
        /// All the user sessions
        /// </summary>
        private readonly List<UserSession> sessions;

        /// <summary>
        /// Host for user service management
        /// </summary>
        private readonly UserServiceHost serverManagement;

        /// <summary>
        /// Agent code
        /// </summary>
        private readonly IAgent agent;

        /// <summary>
        /// gives lock
        /// </summary>
        private readonly object syncObject;

        /// <summary>
        /// gives suspend resume lock
        /// </summary>
        private readonly object suspendResumeObject;

        /// <summary>
        /// Logger.
        /// </summary>
        private readonly Log log;

        /// <summary>
        /// string that holds the user process executable
        /// </summary>
        private readonly string userProcessExecutable;

        /// <summary>
        /// Full path of the .dll next to the executable with the same base name; set only when that
        /// file exists and passes the redirection check, otherwise null and skipped by the trust
        /// check.
        /// </summary>
        private readonly string userProcessDll;
        /// <summary>
        /// string that holds the regKeyDataName path
        /// </summary>
        private readonly string regKeyDataName;

        /// <summary>
        /// gets the number of seconds to wait for the user process to signal to stop
        /// before killing it.
        /// </summary>
        private readonly int numSecondsToWaitForUserProcessExit;

        /// <summary>
        /// Registry wrapper
        /// </summary>
        private IRegistryWrapper registryWrapper;

        #endregion

        #region Constructors & destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentUserServiceHost"/> class.
        /// </summary>
        /// <param name="agent">Agent interface instance.</param>
        public AgentUserServiceHost(IAgent agent)
            : this(agent, ValidateAgent(agent).AgentConfig, ValidateAgent(agent).RegKeyAgentData.ToString())
        {
        }

        /// <summary>
        /// The chained public constructor calls ValidateAgent twice, so a null agent throws
        /// ArgumentNullException before AgentConfig is read.
        /// </summary>
        internal AgentUserServiceHost(IAgent agent, IAgentConfig agentConfig, string regKeyDataName)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            if (agentConfig == null)
            {
                throw new ArgumentNullException(nameof(agentConfig));
            }

            if (regKeyDataName == null)
            {
                throw new ArgumentNullException(nameof(regKeyDataName));
            }

            // The agentConfig argument may differ from agent.AgentConfig, but agent.AgentConfig is
            // still read later for the mutex guid, so it must not be null.
            if (agent.AgentConfig == null)
            {
                throw new InvalidOperationException(nameof(agent.AgentConfig));
            }

            this.agent = agent;
            this.log = agent.CreateLog("UserSrvcHost");

            // Only the file name is taken from configuration; the executable is always resolved
            // next to this assembly. If the directory is null or empty, userProcessExecutable
            // stays null and StartUserProcess refuses to start.
            var currentAssemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(currentAssemblyDir))
            {
                if (!string.IsNullOrWhiteSpace(agentConfig.UserProcessExecutable))
                {
                    string fileName = ExtractUserProcessExecutableFileName(agentConfig.UserProcessExecutable);
                    this.userProcessExecutable = Path.Combine(currentAssemblyDir, fileName);
                    // For example "C:\Tools\Helper.exe" becomes "Helper.exe", so the configured
                    // value differs from the file name and a warning is logged.
                    if (!fileName.Equals(agentConfig.UserProcessExecutable.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        log?.Warning($"{nameof(AgentConfig.UserProcessExecutable)} was modified from {agentConfig.UserProcessExecutable} to {this.userProcessExecutable}");
                    }

                    // This compares the resolved full path with the configured value, so it is
                    // true whenever the configured value is not already that exact path.
                    if (!this.userProcessExecutable.Equals(agentConfig.UserProcessExecutable.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        log?.Trace($"{nameof(AgentConfig.UserProcessExecutable)} has been modified to UserProcessExecutable path {this.userProcessExecutable}");
                    }
                }
                else
                {
                    this.userProcessExecutable = Path.Combine(currentAssemblyDir, MutexHelper.UserProcessExecutableName);
                }

                // The redirection checks run only when the file exists at construction time; a
                // missing executable is not an error here and is reported later by
                // StartUserProcess.
                if (File.Exists(this.userProcessExecutable))
                {
                    var exeRedirectionState = PathHelper.CheckPathRedirection(this.userProcessExecutable);
                    if (exeRedirectionState != PathRedirectionReturn.None)
                    {
                        throw new RedirectionDetectionException($"Redirection detected along the path {this.userProcessExecutable}. " +
                                                                $"Received the following return code: {exeRedirectionState}"
                        );
                    }

                    string fileBaseName = Path.GetFileNameWithoutExtension(userProcessExecutable);
                    var userProcessDllPath = Path.Combine(Path.GetDirectoryName(this.userProcessExecutable), fileBaseName + ".dll");
                    if (File.Exists(userProcessDllPath))
                    {
                        exeRedirectionState = PathHelper.CheckPathRedirection(userProcessDllPath);
                        if (exeRedirectionState != PathRedirectionReturn.None)
                        {
                            throw new RedirectionDetectionException($"Redirection detected along the path {userProcessDllPath}. " +
                                                                    $"Received the following return code: {exeRedirectionState}"
                            );
                        }

                        this.userProcessDll = userProcessDllPath;
                    }
                }
            }

            this.registryWrapper = RegistryWrapper.LocalMachine;
            // Default exit wait is numSecondsToWaitForConnect (10 s); the Windows config overrides
            // it.
            this.numSecondsToWaitForUserProcessExit = numSecondsToWaitForConnect;
            if (agentConfig is IAgentConfigWindows agentConfigWin)
            {
                this.numSecondsToWaitForUserProcessExit = agentConfigWin.NumberSecondsToWaitForUserProcessExit;
            }
            this.regKeyDataName = regKeyDataName;
            this.syncObject = new object();
            this.suspendResumeObject = new object();
            sessions = new List<UserSession>();

            //create and start session management
            serverManagement = new UserServiceHost(agentConfig, agent.ApplicationSettings, AgentInfo.GetUserServicePipeName(agent.ServiceName), log, OnPluginRequestComplete)
            {
                OnClientConnected =
                    OnClientConnected
            };
            serverManagement.Start();

            agent.RegisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", OnSessionChangeEvent);
            agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        #endregion

        #region IAgentPlugin Members

        /// <summary>
        /// This method get called by framework when instance is needed.
        /// </summary>
        /// <returns>AgentPluginProperties structure instance with property values.</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = pluginName,
                PluginApiVersion = pluginVersion,
                PluginGuid = new Guid(pluginId),
                PluginDescription = pluginDescription
            };
        }

        /// <summary>
        /// This method get called by framework when plugin is being registered.
        /// </summary>
        public void OnStartPlugin()
        {
            log?.Info("AgentUserServiceHost plugin started");
        }

        /// <summary>
        /// This method get called by framework when plugin is being unregistered.
        /// </summary>
        public void OnStopPlugin()
        {
            log?.Info("AgentUserServiceHost plugin stopped");
        }

        #endregion

        #region IAgentUserServiceHost Members

        public event OnPluginRequestCompleteHandler OnPluginRequestCompleteProc;

        /// <summary>
        /// Returns false on any failure unless throwExceptions is set. Broadcast returns true
        /// without reporting delivery; otherwise the result of sending to the active client is
        /// returned.
        /// </summary>
        public bool SendRequest(UserProcessRequest request, UserProcessRequestData requestData, bool broadcast = false, bool throwExceptions = false)
        {
            try
            {
                // This may start the user process and block for up to numSecondsToWaitForConnect
                // seconds while holding syncObject.
                VerifyUserProcessIsReady();
                if (broadcast)
                {
                    serverManagement.BroadcastRequest(request, requestData);
                    return true;
                }

                return serverManagement.SendRequestToActiveClient(request, requestData);
            }
            catch (Exception e)
            {
                if (throwExceptions)
                {
                    throw;
                }

                log.Error("exception occurred in SendRequest - {0}", e.Message);
            }

            return false;
        }

        public void StopUserProcess()
        {
            // GetActiveUserSessionId returns uint.MaxValue when there is no active user; that case
            // is a no-op below.
            uint sessionId = Platform.Instance.GetActiveUserSessionId();
            StopUserProcess(sessionId);
        }

        /// <summary>
        /// Stops the user process
        /// </summary>
        /// <param name="sessionId">indicates the session to stop</param>
        public void StopUserProcess(uint sessionId)
        {
            if (sessionId == uint.MaxValue)
            {
                return;
            }

            // The session is only looked up under the lock. Signaling, waiting and killing happen
            // outside it so other callers are not blocked for the whole exit wait.
            UserSession session = null;
            lock (syncObject)
            {
                int idx = this.FindSessionIndex(sessionId);
                if (idx != -1)
                {
                    session = this.sessions[idx];
                }
            }

            if (session != null)
            {
                // tell user process to stop
                log.Info($"{nameof(StopUserProcess)} - Signaling stop of sessionId {sessionId}");
                // The cooperative stop signal is sent first, and Kill is only a fallback once the
                // exit wait runs out. The signal is sent even when no process object is held.
                serverManagement.SignalOnStop((int)sessionId);
                log.Info($"{nameof(StopUserProcess)} - Signaled stop of sessionId {sessionId}");

                if (session.Process != null)
                {
                    if (!session.Process.HasExited)
                    {
                        log.Info($"{nameof(StopUserProcess)} - Waiting on {sessionId} user process to exit");
                        //wait for user process to die ...give it some time
                        session.Process.WaitForExit(numSecondsToWaitForUserProcessExit * 1000);
                    }

                    // When the process exits on its own it is left to session.Dispose, which
                    // disposes it.
                    if (session.Process != null && !session.Process.HasExited)
                    {
                        //stop user process
                        try
                        {
                            log.Info($"{nameof(StopUserProcess)} - User process {sessionId} did not exit killing process");
                            session.Process.Kill();
                        }
                        catch (Exception e)
                        {
                            log?.Error(e, "StopUserProcess - exception stopping user process");
                        }

                        session.Process.Dispose();
                        session.Process = null;
                    }
                }

                // The session is looked up again before removal because another thread may have
                // removed or replaced it while the lock was released.
                session.Dispose();
                lock (syncObject)
                {
                    int idx = this.FindSessionIndex(sessionId);
                    if (idx != -1)
                    {
                        this.sessions.RemoveAt(idx);
                    }
                }
            }
        }

        /// <summary>
        /// Stops all user processes across all sessions
        /// </summary>
        public void StopAllUserProcesses()
        {
            log.Trace("StopAllUserProcesses - Enter");
            List<UserSession> localSessions;
            lock (syncObject)
            {
                localSessions = new List<UserSession>(sessions);
            }

            if (!localSessions.Any())
            {
                log.Info("StopAllUserProcesses - No sessions to remove");
            }
            else
            {
                // Sessions are stopped in parallel, so the total time is about one exit wait
                // rather than one per session. A failure in one session is logged and does not
                // stop the others.
                Parallel.ForEach(localSessions, session =>
                {
                    try
                    {
                        // tell user process to stop
                        log.Info($"{nameof(StopAllUserProcesses)} - Signaling stop of sessionId {session.SessionId}");
                        serverManagement.SignalOnStop((int)session.SessionId);
                        log.Info($"{nameof(StopAllUserProcesses)} - Signaled stop of sessionId {session.SessionId}");

                        if (session.Process != null)
                        {
                            if (!session.Process.HasExited)
                            {
                                log.Info($"{nameof(StopAllUserProcesses)} - Waiting on {session.SessionId} user process to exit");
                                //wait for user process to die ...give it some time
                                session.Process.WaitForExit(numSecondsToWaitForUserProcessExit * 1000);
                            }

                            if (session.Process != null && !session.Process.HasExited)
                            {
                                //stop user process
                                try
                                {
                                    log.Info($"{nameof(StopAllUserProcesses)} - User process {session.SessionId} did not exit killing process");
                                    session.Process.Kill();
                                }
                                catch (Exception e)
                                {
                                    log?.Error(e, "StopAllUserProcesses - exception stopping user process");
                                }

                                session.Process.Dispose();
                                session.Process = null;
                            }
                        }

                        session.Dispose();
                    }
                    catch (Exception e)
                    {
                        log.Error($"{nameof(StopAllUserProcesses)} - Error stopping session {session.SessionId} {e.Message}");
                        log.Trace(e);
                    }
                });

                localSessions.Clear();
                // This clears every session, including any added while the parallel stop was
                // running.
                lock (syncObject)
                {
                    this.sessions.Clear();
                }
            }
            log.Trace("StopAllUserProcesses - Exit");
        }

        public bool IsUserProcessConnected()
        {
            return this.IsUserProcessRunning(this.agent.AgentConfig.UserProcessMutexGuid) && serverManagement.IsActiveClientConnected();
        }

        /// <summary>
        /// A mutex that exists but cannot be opened still counts as running. Any other failure,
        /// including ArgumentException for an empty guid, counts as not running. The mutex name
        /// uses the active session id.
        /// </summary>
        public bool IsUserProcessRunning(Guid userProcessMutexGuid = default)
        {
            try
            {
                using (Mutex.OpenExisting(MutexHelper.GetRunningMutexName(userProcessMutexGuid)))
                {
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Mutex exists but we don't have acces to it - continue on as if the agent is running.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsRebootDialogActive => MutexHelper.IsRebootDialogActive;

        #endregion

        #region Private methods

        private static IAgent ValidateAgent(IAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            return agent;
        }

        /// <summary>
        /// This wraps all the verification used to ensure the user process is
        /// up and running and connected to the agent process.  If anything goes
        /// wrong with the service or if the user process exits in the meantime an
        /// exception will be thrown.
        /// </summary>
        private void VerifyUserProcessIsReady()
        {
            // The active console session is used here, not the caller's session.
            uint sessionId = Platform.Instance.GetActiveUserSessionId();

            if (sessionId == uint.MaxValue)
            {
                throw new Exception("no active user");
            }

            bool triggerEvent = false;

            lock (syncObject)
            {
                Process userProcess = null;
                //check if it's running, if not start it up
                if (!IsUserProcessRunning(this.agent.AgentConfig.UserProcessMutexGuid))
                {
                    log?.Verbose("user process is not running in active session {0}", sessionId);

                    //remove the client for the session id if it exists
                    //if the user process is not running there should not be any clients connected.
                    serverManagement.RemoveClient((int)sessionId);

                    //start user process in the session
                    if (!StartUserProcess(out userProcess))
                    {
                        throw new Exception($"User process failed to start for session {sessionId}");
                    }

                    //add exit handler with session id specified
                    userProcess.EnableRaisingEvents = true;
                    // sessionId is captured now, so the handler removes the session the process
                    // was started for even if the active session changes later.
                    userProcess.Exited += (sender, e) => OnProcessExited(sender, e, sessionId);
                    log?.Verbose("user process successfully started in session {0}", sessionId);
                }
                else
                {
                    log?.Verbose("user process is running in session {0}", sessionId);
                }

                //if the user process is not connected wait for it to connect
                if (!IsUserProcessConnected())
                {
                    log?.Trace("waiting for user process to connect");

                    // Polls once per second for up to numSecondsToWaitForConnect (10) seconds, all
                    // while holding syncObject.
                    for (int i = 0;
                        i < AgentUserServiceHost.numSecondsToWaitForConnect && !serverManagement.IsActiveClientConnected();
                        i++)
                    {
                        Thread.Sleep(1000);
                    }

                    //verify its connected
                    if (!serverManagement.IsActiveClientConnected())
                    {
                        // A process started by this call is not listed yet, so it is stopped here.
                        userProcess?.Kill();
                        userProcess?.Dispose();
                        throw new Exception($"User process failed to connect in time in session {sessionId}");
                    }

                    log?.Trace("user process is connected");
                }

                //if we started it up add it to our list or if its already in our session list replace it
                int index = FindSessionIndex(sessionId);
                // A freshly started process replaces any existing entry for the session; the old
                // entry's Dispose kills its process if that process is still running.
                if (userProcess != null && index != -1)
                {
                    UserSession session = this.sessions[index];
                    this.sessions.RemoveAt(index);
                    session.Dispose();
                    index = -1;
                }

                if (index == -1 && userProcess != null)
                {
                    this.sessions.Add(new UserSession(sessionId, userProcess, log));
                    index = FindSessionIndex(sessionId);
                    log?.Trace($"added user process to session list, session Idx: {index}");
                    triggerEvent = true;
                }
                else
                {
                    log?.Trace($"user process session Idx: {index}");
                }
            }

            // The event is raised outside the lock so handlers cannot deadlock against syncObject.
            // It is raised only when a new process was added.
            if (triggerEvent)
            {
                agent?.RaiseEvent("{18B8E655-0F23-4B96-8E92-899282744E5A}", this, EventManagerArgs.Empty, false);
            }
        }

        /// <summary>
        /// this method check for the path nonCertified(steps:- extract the file name only from the absolute path or 
        /// relative path and check it built up along with the path of current process.)
        /// </summary>
        /// <param name="userProcessExecutablePath">The user process executable path.</param>
        /// <returns>extracted file name.</returns>
        private string ExtractUserProcessExecutableFileName(string userProcessExecutablePath)
        {
            string errorMessage;
            // Mixed separators are rejected before normalizing. Otherwise, for example,
            // "a/b\c.exe" would slip through the checks as "a\b\c.exe".
            if (userProcessExecutablePath.Contains(forwardSlash) && userProcessExecutablePath.Contains(backSlash))
            {
                errorMessage = "Invalid path, contains both forward and backslash(s), passed in agentConfig.UserProcessExecutable value is " + userProcessExecutablePath + ".";
                log?.Error(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            userProcessExecutablePath = userProcessExecutablePath.Replace(forwardSlash, backSlash);

            // Rejects values matching the pattern and any value starting with a backslash,
            // including UNC-style paths such as "\\server\x.exe".
            if (Regex.IsMatch(userProcessExecutablePath, relativePathPattern) || userProcessExecutablePath.StartsWith(backSlash, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Relative paths are not allowed, passed in agentConfig.UserProcessExecutable value is " + userProcessExecutablePath + ".";
                log?.Error(errorMessage);
                throw new NotSupportedException(errorMessage);
            }

            // A value with a separator must be rooted, such as "C:\dir\x.exe"; a bare "x.exe" has
            // no backslash and passes.
            if (userProcessExecutablePath.Contains(backSlash) && !Path.IsPathRooted(userProcessExecutablePath))
            {
                errorMessage = @"Contains backslash but doesn't contain the root (ex: C:\ or D:\), passed in agentConfig.UserProcessExecutable value is " + userProcessExecutablePath + ".";
                log?.Error(errorMessage);
                throw new NotSupportedException(errorMessage);
            }

            string fileName = Path.GetFileName(userProcessExecutablePath).Trim();
            // Only ".exe" is accepted, compared case-insensitively, so "Helper.EXE" passes.
            if (!Path.GetExtension(fileName).Equals(executableExtension, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "AgentConfig.UserProcessExecutable file type is not supported or is invalid, allowed extension for UserProcessExecutable is .exe. Passed in agentConfig.UserProcessExecutable value is " + userProcessExecutablePath + ".";
                log?.Error(errorMessage);
                throw new InvalidFileTypeException(errorMessage);
            }

            return fileName;
        }

        /// <summary>
        /// Finds the session index in the sessions list
        /// </summary>
        /// <param name="sessionId">the id to find</param>
        /// <returns>the index in the list or -1 if not found</returns>
        private int FindSessionIndex(uint sessionId)
        {
            // The lock is re-entrant, so this is also safe to call from code that already holds
            // syncObject.
            lock (syncObject)
            {
                for (int i = 0; i < sessions.Count; i++)
                {
                    if (sessions[i].SessionId == sessionId)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Handles raising the OnPluginRequestComplete event
        /// </summary>
        /// <param name="pluginId">the plugin id</param>
        /// <param name="pluginMsg">the plugin message</param>
        /// <param name="parm1">the parameter to pass along</param>
        private void OnPluginRequestComplete(Guid pluginId, int pluginMsg, object parm1)
        {
            if (OnPluginRequestCompleteProc != null)
            {
                // Each subscriber is called separately so one that throws does not stop the rest
                // from receiving the notification.
                foreach (OnPluginRequestCompleteHandler subscriber in OnPluginRequestCompleteProc.GetInvocationList())
                {
                    try
                    {
                        subscriber(pluginId, pluginMsg, parm1);
                    }
                    catch (Exception e)
                    {
                        log?.Warning(e, "Exception occurred while raising the OnPluginRequestComplete event.");
                    }
                }
            }
        }

        /// <summary>
        /// Handles new client connection from the user process. This is an asynchronous call.
        /// </summary>
        /// <param name="client">the client connecting</param>
        /// <param name="sessionId">the client session id</param>
        /// <param name="context">the client context</param>
        private void OnClientConnected(IUserServiceClient client, int sessionId, IClientContext context)
        {
        }

        /// <summary>
        /// Handles removing the exited user process from the list
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">the event args</param>
        /// <param name="sessionId">the session the user process was in</param>
        private void OnProcessExited(object sender, EventArgs e, uint sessionId)
        {
            log.Trace("session {0} exited - removing client", sessionId);

            //if the process exits and the process object was removed somehow,
            //make sure to remove all connections just to be sure
            serverManagement.RemoveClient((int)sessionId);

            //user process died so remove it from the session
            lock (syncObject)
            {
                int index = FindSessionIndex(sessionId);

                //remove from session list
                if (index != -1 && !IsUserProcessConnected())
                {
                    this.sessions.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// called when there is a windows session change event
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="eventManagerArgs">The event args</param>
        private void OnSessionChangeEvent(object sender, EventManagerArgs eventManagerArgs)
        {
            if (eventManagerArgs is SessionChangeEventArgs agentEvent)
            {
                try
                {
                    // Only logoff, disconnect and lock stop the process; other reasons such as
                    // logon or unlock leave it alone, and it is restarted on demand by the next
                    // SendRequest.
                    switch (agentEvent.Description.Reason)
                    {
                        case SessionChangeEventType.SessionLogoff:
                        case SessionChangeEventType.SessionDisconnect:
                        case SessionChangeEventType.SessionLock:
                            StopUserProcess((uint)agentEvent.Description.SessionId);
                            break;
                    }
                }
                catch (Exception e)
                {
                    log?.Error(e, "OnSessionChangeEvent - Exception Received");
                    log?.Trace(e);
                }
            }
        }

        private void OnPowerBroadcastEvent(object sender, EventManagerArgs eventManagerArgs)
        {
            if (eventManagerArgs is PowerBroadcastEventArgs agentEvent)
            {
                try
                {
                    switch (agentEvent.Status)
                    {
                        case PowerBroadcastStatusChange.Suspend:
                            log?.Trace("PowerBroadcastStatus suspend...");
                            SuspendIPC();
                            break;
                        case PowerBroadcastStatusChange.ResumeAutomatic:
                        case PowerBroadcastStatusChange.ResumeCritical:
                        case PowerBroadcastStatusChange.ResumeSuspend:
                            log?.Trace("PowerBroadcastStatus resume...");
                            ResumeIPC();
                            break;
                    }
                }
                catch (Exception e)
                {
                    log?.Error(e, "OnPowerBroadcastEvent - Exception Received");
                    log?.Trace(e);
                }
            }
        }

        /// <summary>
        /// Starts the user process after verifying that its files are trusted. It does not wait for the process to
        /// spin up or connect. It is the calling method's responsibility to do this.
        /// </summary>
        /// <param name="process">the resulting process</param>
        /// <returns>if process was started</returns>
        private bool StartUserProcess(out Process process)
        {
            process = null;
            bool ret = false;
            // The exe lock is released by the using block, but the dll lock is held until the
            // finally. Both files stay locked for reading while they are verified and the process
            // is launched, so they cannot be replaced between the trust check and the start.
            FileLock dllFileLock = null;

            try
            {
                // The registry key name is wrapped in quotes so a value containing spaces reaches
                // the process as one argument.
                var regData = "\"" + regKeyDataName + "\"";

                if (string.IsNullOrEmpty(this.userProcessExecutable) || !File.Exists(this.userProcessExecutable))
                {
                    log?.Error("user process executable is empty or the user process does not exist in the location.");
                    return ret;
                }

                FileLockOptions fileLockOptions = new FileLockOptions(FileAccess.Read, FileShare.Read);

                using (FileLock fileLock = new FileLock(this.userProcessExecutable, true, fileLockOptions))
                {
                    if (!this.agent.PluginManager.IsAssemblySignedAndTrusted(fileLock, true))
                    {
                        log?.Error("File " + Path.GetFileName(userProcessExecutable) + " is not trusted.");
                        return ret;
                    }

                    if (userProcessDll != null && File.Exists(userProcessDll))
                    {
                        dllFileLock = new FileLock(this.userProcessDll, true, fileLockOptions);
                        if (!this.agent.PluginManager.IsAssemblySignedAndTrusted(dllFileLock, true))
                        {
                            log?.Error("File " + Path.GetFileName(userProcessDll) + " is not trusted.");
                            return ret;
                        }
                    }

                    //if we are running as a service start the process in the user's session
                    if (!Environment.UserInteractive)
                    {
                        ret = Platform.Instance.RunUserProcessAsSystem(this.userProcessExecutable, regData, out process, log);
                    }
                    else
                    {
                        //just make sure the user running the process is the same session id
                        if (Platform.Instance.GetActiveUserSessionId() == Platform.Instance.GetCurrentUserSessionId())
                        {
                            string action = ProcessSecurityHelperWrapper.IsCurrentProcessRunningElevated() ? "runas" : "open";

                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                UseShellExecute = false,
                                FileName = this.userProcessExecutable,
                                Verb = action,
                                Arguments = regData
                            };

                            process = Process.Start(startInfo);
                            ret = process != null;
                            // Removed first, so repeated starts keep a single subscription.
                            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                            SystemEvents.PowerModeChanged += OnPowerModeChanged;
                        }
                        else
                        {
                            log?.Trace(
                                "can't start user process in another session unless running the agent as a service");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log?.Error("exception starting user process - {0}", e.ToString());
            }
            finally
            {
                dllFileLock?.Unlock();
            }


            return ret;
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    log?.Trace("OnPower Mode resume...");
                    ResumeIPC();
                    break;
                case PowerModes.Suspend:
                    log?.Trace("OnPower Mode suspend...");
                    SuspendIPC();
                    break;
            }
        }

        private void SuspendIPC()
        {
            try
            {
                // Stop and Start are serialized so that overlapping suspend and resume
                // notifications from the two event sources cannot interleave.
                lock (suspendResumeObject)
                {
                    //stop processes running
                    serverManagement.Stop();
                }
                log?.Trace("Suspending IPC service from Host... it could be as a result of power suspend");
            }
            catch (Exception e)
            {
                log?.Error(e, "exception in suspending IPC service from Host.");
                log?.Trace(e);
            }
        }

        private void ResumeIPC()
        {
            try
            {
                lock (suspendResumeObject)
                {
                    //start processes
                    serverManagement.Start();
                }
                log?.Trace("Resuming IPC service Host ... it could be as a result of power resume");
            }
            catch (Exception e)
            {
                log?.Error(e, "exception in resuming IPC service from Host.");
                log?.Trace(e);
            }
        }

        #endregion

        #region IDisposable Members

        private bool disposedValue;

        public void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (serverManagement != null)
                    {
                        serverManagement.Stop();
                        serverManagement.Dispose();
                    }

                    // Sessions are disposed in reverse order, which kills any process still
                    // running. The list is not cleared here.
                    lock (syncObject)
                    {
                        for (int i = this.sessions.Count - 1; i >= 0; i--)
                        {
                            sessions[i].Dispose();
                        }
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Holds the information for the user session that is running the user process
        /// </summary>
        private sealed class UserSession : IDisposable
        {
            private readonly Log log;

            /// <summary>
            /// A null userProcess is allowed; only the log is required.
            /// </summary>
            public UserSession(uint sessionId, Process userProcess, Log log)
            {
                if (log == null)
                {
                    throw new ArgumentNullException(nameof(log));
                }
                this.Process = userProcess;
                this.log = log;
                this.SessionId = sessionId;
            }

            public Process Process { get; set; }
            public uint SessionId { get; private set; }


            #region IDisposable Members

            private bool disposedValue;

            private void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        if (Process != null)
                        {
                            if (!this.Process.HasExited)
                            {
                                try
                                {
                                    this.Process.Kill();
                                }
                                catch (Exception e)
                                {
                                    log?.Error(e, "exception stopping user process");
                                }
                            }

                            this.Process.Dispose();
                            this.Process = null;
                        }
                    }

                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            #endregion
        }
    }
}
