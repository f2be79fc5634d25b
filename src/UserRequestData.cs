/*
 * Holds one request for a user process: its request kind, plugin and agent ids, a message code,
 * two free-form parameters and the host to report completion to. The constructors fill it from a
 * UserProcessRequestData, from bare parameters, or from plugin message fields where a flag picks
 * the sync or async kind. IsDuplicate compares two requests field by field.
 */
using System;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Plugin.UserProcess
{
    public class UserRequestData
    {
        public UserProcessRequest Request { get; set; }
        public Guid PluginId { get; set; }
        public Guid AgentId { get; set; }
        public int PluginMsg { get; set; }
        public object Param1 { get; set; }
        public object Param2 { get; set; }
        public IUserServiceHost Callback { get; set; }

        public UserRequestData()
        {
        }

        #region ctor
        /// <summary>
        /// With a null requestData, only Request and Callback are set; the ids stay Guid.Empty, so
        /// IsDuplicate never matches this request.
        /// </summary>
        public UserRequestData(UserProcessRequest request, UserProcessRequestData requestData, IUserServiceHost callback)
        {
            Request = request;
            Callback = callback;

            if(requestData != null)
            {
                AgentId = requestData.AgentPluginId;
                Param1 = requestData.Param1;
                Param2 = requestData.Param2;
                PluginId = requestData.UserProcessPluginId;
                PluginMsg = requestData.Msg;
            }
        }

        /// <summary>
        /// PluginId is left as Guid.Empty, so IsDuplicate returns false for requests built this
        /// way.
        /// </summary>
        public UserRequestData(UserProcessRequest request, object param1, object param2, IUserServiceHost callback)
        {
            Request = request;
            Param1 = param1;
            Param2 = param2;
            Callback = callback;
        }

        public UserRequestData(bool bSync, Guid pluginId, Guid agentId, int pluginMsg, object param1, object param2, IUserServiceHost callback)
        {
            PluginId = pluginId;
            AgentId = agentId;
            PluginMsg = pluginMsg;
            // For example, bSync true yields UserProcess_PluginMessageSync and false yields
            // UserProcess_PluginMessageAsync.
            Request = bSync ? UserProcessRequest.UserProcess_PluginMessageSync : UserProcessRequest.UserProcess_PluginMessageAsync;
            Param1 = param1;
            Param2 = param2;
            Callback = callback;
        }
        #endregion ctor

        /// <summary>
        /// AgentId and Callback are not compared. For example, two requests with the same PluginId,
        /// Request and PluginMsg 5, where Param1 is "a" and Param2 is null on both, are duplicates;
        /// if Param2 is set on only one, they are not.
        /// </summary>
        public bool IsDuplicate(UserRequestData obj)
        {
            if(obj == null)
            {
                return false;
            }

            // duplicate checking is disabled for informational messages
            if (PluginId == Guid.Empty)
                return false;

            if (!PluginId.Equals(obj.PluginId))
            {
                return false;
            }

            if (Request != obj.Request)
            {
                return false;
            }

            if (PluginMsg != obj.PluginMsg)
            {
                return false;
            }

            // A parameter set on one request only is a mismatch. Set parameters are compared by
            // value with the Equals checks below.
            if((Param1 == null) != (obj.Param1 == null) || (Param2 == null) != (obj.Param2 == null))
            {
                return false;
            }

            // The runtime type's Equals decides, so for a reference type that does not override
            // it, only the same instance matches.
            if (Param1 != null)
                if (!Param1.Equals(obj.Param1))
                    return false;

            if (Param2 != null)
                if (!Param2.Equals(obj.Param2))
                    return false;

            return true;
        }
    }
}
