/*
 * Maps GroupId to and from a JSON string through TwoByteIdConverter, building values with the
 * string constructor and claiming GroupId and any type assignable to it.
 */
using ZalviRen.nLight.Ids;
using System;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class GroupIdConverter : TwoByteIdConverter<GroupId>
    {
        public override
        GroupId
        FromString(string id)
        {
            return new GroupId(id);
        }

        public override
        bool
        CanConvert(Type objectType)
        {
            return typeof(GroupId).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }
    }
}
