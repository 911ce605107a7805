/*
 * Application-side model of a zone tied to a site and a group. ToEntityType builds the stored
 * entity form by copying the fields, mapping CloudId to Id and turning the numeric Version into
 * text through BitHelper.TimestampToString.
 */
using System;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
	public class Deprecated_Zone : ApplicationTypeBase<ZalviRen.Redbox.Application.Models.EntityTypes.Deprecated_Zone>
	{
		public string Name { get; set; }
		public override Int64 Version { get; set; }
		public string SiteCloudId { get; set; }
        public string GroupCloudId { get; set; }

		public override EntityTypes.Deprecated_Zone ToEntityType()
		{
			return new EntityTypes.Deprecated_Zone()
			{
				Id = CloudId,
				Name = Name,
                SiteCloudId = SiteCloudId,
                GroupCloudId = GroupCloudId,
				Version = BitHelper.TimestampToString(Version)
			};
		}

		public override string ToString()
		{
            // Text form for logs; Version is not included.
            return string.Format("[Zone: Name={0}, SiteCloudId={1}, GroupCloudId={2}, CloudId={3}]", Name, SiteCloudId, GroupCloudId, CloudId);
		}
	}
}
