/*
 * One permission entry: an action, its granted access level and description.
 */
using ZalviRen.Redbox.Application.Enums;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.WebApiTypes
{
    public class UserAction
    {
        public UserActionType Action { get; set; }
        public UserAccessType Access { get; set; }
        public string Description { get; set; }
    }
}
