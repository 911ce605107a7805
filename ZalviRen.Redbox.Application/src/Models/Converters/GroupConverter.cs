/*
 * Converts Group objects to and from a JSON shape through Newtonsoft converters, and converts
 * GroupTableTimestamp to and from a plain integer. Reading builds a Group from id, name, siteId
 * and the optional address and details. Writing emits a dynamic object whose fields depend on
 * ProductType. Group.Details holds JSON as a string: ReadJson serializes the details subtree into
 * it, and WriteJson parses it back into a nested object.
 */
using System;
using System.Dynamic;
using System.Reflection;

using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.Messages;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using GroupTableTimestamp = ZalviRen.nLight.SensorNet.Redbox.GroupTableTimestamp;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class RedboxGroupConverter : JsonConverter
    {
        private static readonly ILog Log = LogProvider.For<RedboxGroupConverter>();

        public override bool CanConvert(Type objectType)
        {
            // Matches Group and any subclass, so derived group types also go through this
            // converter.
            return typeof(Group).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var o = JObject.Load(reader);
            var cloudId = o["id"].Value<string>();
            var name = o["name"].Value<string>();
            var siteId = o["siteId"].Value<string>();
            // Kept as a token rather than a string so that its absence can be detected; a missing
            // address gives GroupId.Default instead of a parsed id.
            var address = o["address"];

            var group = new Group
            {
                CloudId = cloudId,
                GroupId = address != null ? new GroupId(address.Value<string>()) : GroupId.Default,
                SiteCloudId = siteId,
                Name = name,
                LastTableWrite = new GroupTableTimestamp(0),
                GroupTableCrc = string.Empty
            };

            if (o["details"] != null)
            {
                // The details subtree is turned back into JSON text; when "details" is absent,
                // Details keeps whatever default Group gives it.
                dynamic details = o["details"].Value<dynamic>();
                group.Details = JsonConvert.SerializeObject(details);
            }

            return group;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var g = (Group) value;

            // Groups without an address are still written when the product is the Air model,
            // because that model emits no address field; any other group with a null GroupId is
            // reported and logged instead, so only a null is written for it where a property value is due.
            if (g.GroupId != null || g.ProductType == (int) ProductModelNumber.RedboxAir)
            {
                // Create expando object for dynamic writing to JSON
                dynamic x = new ExpandoObject();
                x.name = g.Name;
                x.id = g.CloudId;
                x.siteId = g.SiteCloudId;

                // Only the Redbox model gets the network fields. The outer check lets only Air
                // through with a null GroupId, so GroupId.ToString() below always has a value
                // here.
                if (g.ProductType == (int) ProductModelNumber.Redbox)
                {
                    x.gridId = g.GridId;
                    x.address = g.GroupId.ToString();
                    x.firmwareUpdateState = g.FirmwareUpdateState;
                    x.edgeDeviceId = g.EdgeDeviceKey;
                    x.channel = g.RfChannel;
                    // These booleans come from bits in Flags rather than from their own
                    // properties.
                    x.isMigratingChannel = g.Flags.HasFlag(GroupFlags.HasRadioMismatch);
                    x.isNetworked = g.IsNetworked;
                    x.isPartiallyNetworked = g.Flags.HasFlag(GroupFlags.IsNotFullyNetworked);
                    x.coordinatorId = g.CoordinatorId ?? "";
                    x.hasUserDefinedGroupMonitor = g.Flags.HasFlag(GroupFlags.HasUserDefinedGroupMonitor);
                    x.lastUpdated = g.LastUpdate;
                    x.creationDate = g.CreationDate;
                }

                // Any other product type gets no details field and is written with just name, id
                // and siteId.
                if (g.ProductType == (int) ProductModelNumber.RedboxAir || g.ProductType == (int) ProductModelNumber.Redbox)
                {
                    // Parsing the stored string nests details as a JSON object rather than a
                    // quoted string; a null Details is written as {}.
                    x.details = g.Details != null ? JsonConvert.DeserializeObject(g.Details) : new { };
                }

                serializer.Serialize(writer, x);
            }
            else
            {
                AppAnalytics.TrackError("Missing group ID", $"Group {g.CloudId}");
                Log.Error($"Missing group ID for {g.CloudId} / {g.ProductType}");
                if (writer.WriteState == WriteState.Property)
                {
                    writer.WriteNull();
                }
            }
        }
    }

    /// <summary>
    /// Writes a GroupTableTimestamp as a bare integer of minutes since the epoch and reads it back
    /// the same way.
    /// </summary>
    public class GroupTableTimestampConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(GroupTableTimestamp).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON value of 1500, for example, becomes new GroupTableTimestamp(1500).
            return new GroupTableTimestamp(serializer.Deserialize<int>(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var t = value as GroupTableTimestamp;

            serializer.Serialize(writer, t.MinutesSinceEpoch);
        }
    }
}
