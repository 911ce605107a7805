/*
 * Maps PanId to and from a JSON string through TwoByteIdConverter, building values with the string
 * constructor and claiming PanId and any type assignable to it.
 */
using ZalviRen.nLight.Ids;
using System;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class PanIdConverter : TwoByteIdConverter<PanId>
    {
        public override
        PanId
        FromString(string id)
        {
            return new PanId(id);
        }

        public override
        bool
        CanConvert(Type objectType)
        {
            return typeof(PanId).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }
    }
}
