using ZalviRen.nLight.Ids;
using System;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    /// <summary>
    /// Reads DeviceId values, including subtypes, from their string form (the base converter's
    /// string handling does not depend on the id's length).
    /// </summary>
    public class DeviceIdConverter : TwoByteIdConverter<DeviceId>
    {
        public override
        DeviceId
        FromString(string id)
        {
            return new DeviceId(id);
        }

        public override
        bool
        CanConvert(Type objectType)
        {
            return typeof(DeviceId).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }
    }
}
