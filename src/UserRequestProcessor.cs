/*
 * Runs one UserRequestData, either on its own FrameworkThread or inline on the caller's thread, as
 * chosen by IsThreaded. Starting leads to OnThreadStart, which dispatches on the request kind: Nop
 * reports a null result, plugin messages go to the plugin found by id, and RunApp starts a
 * program. Results reach data.Callback through OnRequestComplete. ProcessComplete is raised once
 * after each dispatch, including one whose handler threw.
 */
using System;
using System.Diagnostics;
using System.IO;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.UserProcess.Interfaces;

namespace Torritix.Client.Framework.Plugin.UserProcess
{
    public class UserRequestProcessor : FrameworkThread
    {
        private readonly IUserProcess userProcess;

        private readonly UserRequestData data;

        public UserRequestProcessor(IUserProcess userProcess, UserRequestData data, Log log, bool bThreaded) : base(null)
        {
            this.userProcess = userProcess;
            // Log is the inherited property, and every use goes through Log?, so a null log only
            // silences errors.
            Log = log;
            this.data = data;
            IsThreaded = bThreaded;
        }

        public event EventHandler ProcessComplete;

        public bool IsThreaded
        {
            get;
            private set;
        }

        #region From FrameworkThread
        /// <summary>
        /// When not threaded, the request is handled synchronously, so ProcessComplete fires before
        /// StartThread returns.
        /// </summary>
        public override void StartThread()
        {
            if(IsThreaded)
            {
                base.StartThread();
            }
            else
            {
                OnThreadStart();
            }
        }

        public override void StopThread()
        {
            if (IsThreaded)
            {
                base.StopThread();
            }
            else
            {
                OnThreadStop();
            }
        }

        protected override void OnThreadStart()
        {
            DispatchRequest();
        }

        protected override void OnThreadStop()
        {
        }

        #endregion From FrameworkThread

        #region Private
        /// <summary>
        /// Exceptions from the host are logged and swallowed, so a failing receiver cannot keep
        /// ProcessComplete from being raised. AgentId is passed in the position that
        /// IUserServiceHost names pluginId.
        /// </summary>
        private void Callback(object obj)
        {
            if(data.Callback != null)
            {
                try
                {
                    data.Callback.OnRequestComplete(data.Request, obj, data.AgentId, data.PluginMsg);
                }
                catch(Exception e)
                {
                    Log?.Error("Exception in user process callback {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Only Nop and the plugin message kinds call Callback. RunApp and unknown codes report
        /// nothing back to data.Callback.
        /// </summary>
        private void DispatchRequest()
        {
            try
            {
                switch (data.Request)
                {
                    case UserProcessRequest.UserProcess_Nop:
                        Callback(null);
                        break;

                    case UserProcessRequest.UserProcess_PluginMessageSync:
                    case UserProcessRequest.UserProcess_PluginMessageAsync:
                        HandlePluginMessage(data);
                        break;

                    case UserProcessRequest.UserProcess_RunApp:
                        HandleRunApp(data.Param1, data.Param2);
                        break;

                    default:
                        Log?.Error("unknown user request code - {0}", data.Request.ToString());
                        break;
                }
            }
            catch (Exception e)
            {
                Log?.Error(e, "unhandled exception in request processor for command " + data.Request.ToString());
            }

            // Reached on every path, because all exceptions from the switch are caught above.
            ProcessComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// If no plugin has that id, or it is not an IUserProcessPlugin, req is null and Callback
        /// still runs with a null result. The requester therefore still gets a completion.
        /// </summary>
        private void HandlePluginMessage(UserRequestData requestData)
        {
            var req = userProcess.FindPluginByGuid(requestData.PluginId) as IUserProcessPlugin;
            var obj = req?.OnAgentRequestReceived(requestData.PluginMsg, requestData.Param1, requestData.Param2);
            Callback(obj);
        }
        
        private void HandleRunApp(object p1, object p2)
        {
            // The as casts turn parameters that are not strings into null. A non-string Param2
            // means no arguments, while a non-string Param1 ends the request below.
            var fileName = p1 as string;
            var processParams = p2 as string;

            if(fileName == null)
            {
                Log?.Error("invalid fileName on RunApp command");
                return;
            }

            // Only an existing file that passes the redirection check is started. A name that does
            // not resolve as a file, such as one found through the search path, is refused.
            if (File.Exists(fileName))
            {
                PathRedirectionReturn returnCode = PathHelper.CheckPathRedirection(fileName);
                if (returnCode != PathRedirectionReturn.SUCCESS)
                {
                    Log?.Error($"Redirection detected along the path {fileName}. Received the following return code: {returnCode}. " +
                              $"Executable path contains a redirection and will not be started.");
                    return;
                }
            }
            else
            {
                Log?.Error($"{fileName} is not an existing file and will not be started.");
                return;
            }

            // Verb "runas" only applies when UseShellExecute is true, and it asks to start the
            // program elevated. The working directory is this process's current directory.
            var startInfo = new ProcessStartInfo
            {
                Arguments = processParams ?? String.Empty,
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = fileName,
                Verb = "runas"
            };

            try
            {
                // The returned Process is not kept, so nothing waits for it or reports its exit.
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Log?.Error(e, "exception occurred attempting to run \"" + startInfo.FileName + "\"");
            }
        }
        #endregion
    }
}
