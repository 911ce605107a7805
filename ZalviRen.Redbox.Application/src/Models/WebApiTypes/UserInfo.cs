/*
 * Turns a raw web response object into a user record with a permission list, and answers whether
 * that user may view engineering tools. FromRawObject first maps the JSON-named fields, then
 * rebuilds UserActions from the "actions" array, which ToString and the access checks read.
 */
using ZalviRen.Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;
using System;
using ZalviRen.Redbox.Application.Enums;

namespace ZalviRen.Redbox.Application.Models.WebApiTypes
{
    public class UserInfo
    {
        [JsonProperty("userId")]
        public int UserId { get; set; }
        [JsonProperty("displayName")]
        public string UserName { get; set; }
        [JsonProperty("siteCount")]
        public int AssignedSiteCount { get; set; }
        [JsonProperty("active")]
        public bool IsActive { get; set; }
        public List<UserAction> UserActions { get; set; }

        public override string ToString()
        {
            // Needs UserActions to be set; FromRawObject always sets it, but a plainly constructed
            // instance does not. Only action and access are printed for each entry.
            return $"[UserInfo: UserId={UserId}, UserName={UserName}, " +
                $"AssignedSiteCount={AssignedSiteCount}, IsActive={IsActive}, " +
                $"UserActions={string.Join(",", UserActions.Select(a => $"{{action={a.Action}, access={a.Access}}}"))}]";
        }

        /// <summary>
        /// Goes through a JObject so any serializable shape can be read, and the JsonProperty names
        /// fill the simple fields. UserActions is then replaced with a fresh list, so after this
        /// call it is never null, only empty.
        /// </summary>
        public static UserInfo FromRawObject (object raw)
        {
            var obj = JObject.FromObject(raw);
            UserInfo result = obj.ToObject<UserInfo>();
            result.UserActions = new List<UserAction>();

            if(obj["actions"] != null)
            {
                foreach (var a in JArray.FromObject(obj["actions"]))
                {
                    // An entry missing any of the three keys is skipped rather than failing the
                    // whole parse.
                    if(a["action"] != null && a["access"] != null && a["description"] != null)
                    {
                        string rawAction = a["action"].ToString().ToLower();
                        string rawAccess = a["access"].ToString().ToLower();
                        string desc = a["description"].ToString();
                        UserActionType outAction;
                        UserAccessType outAccess;

                        // Both values must name enum members, matched without regard to case. An
                        // entry with an unknown action or access is dropped, so the list can be
                        // shorter than the array.
                        if(Enum.TryParse<UserActionType>(rawAction, true, out outAction) &&  
                        Enum.TryParse<UserAccessType>(rawAccess, true, out outAccess))
                        {
                            UserAction ua = new UserAction()
                            {
                                Action = outAction,
                                Access = outAccess,
                                Description = desc
                            };
                            result.UserActions.Add(ua);
                        }                        
                    }
                }
            }

            return result;
        }      
                

        private bool HasActionWithAccessType(UserActionType action, UserAccessType access)
        {
            return UserActions.Any(ua => ua.Action == action && ua.Access == access);
        }

        /// <summary>
        /// Grants access only for an entry with exactly EngineeringTools and View; any other access
        /// value for that action does not count.
        /// </summary>
        public bool HasAccessToEngineeringTools()
        {
            return HasActionWithAccessType(UserActionType.EngineeringTools, UserAccessType.View);
        }   
    }
}
