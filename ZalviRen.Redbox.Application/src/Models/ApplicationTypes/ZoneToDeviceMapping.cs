/*
 * Links a device to a zone within a site at a given pole index and converts that link to its
 * stored entity form. Equality compares zone, site, device and pole, and also the cloud id when
 * the other mapping has one.
 */
using System;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class ZoneToDeviceMapping : ApplicationTypeBase<ZalviRen.Redbox.Application.Models.EntityTypes.ZoneToDeviceMapping>, IEquatable<ZoneToDeviceMapping>
    {
        public string ZoneCloudId { get; set; }
        public string SiteCloudId { get; set; }
        public string DeviceCloudId { get; set; }
        public override long Version { get; set; }

        public int PoleIndex { get; set; }

        public override ZalviRen.Redbox.Application.Models.EntityTypes.ZoneToDeviceMapping ToEntityType()
        {
            return new ZalviRen.Redbox.Application.Models.EntityTypes.ZoneToDeviceMapping()
            {
                Id = CloudId,
                ZoneCloudId = ZoneCloudId,
                PoleIndex = PoleIndex,
                SiteCloudId = SiteCloudId,
                DeviceCloudId = DeviceCloudId,
                Version = BitHelper.TimestampToString(Version)
            };
        }

		public override string ToString()
		{
            // Text form for logs; Version is not included.
            return string.Format("[ZoneToDeviceMapping: ZoneCloudId={0}, SiteCloudId={1}, DeviceCloudId={2}, PoleIndex={3}, CloudId={4}]", ZoneCloudId, SiteCloudId, DeviceCloudId, PoleIndex, CloudId);
		}


		public bool Equals(ZoneToDeviceMapping other)
		{
			// If the other mapping's cloud id is blank or whitespace, only zone, site, device and
			// pole are compared. So stored.Equals(unsaved) is true when those four match, while
			// unsaved.Equals(stored) also compares the ids and is false.
			if (string.IsNullOrWhiteSpace(other.CloudId))
			{
                return other.ZoneCloudId == ZoneCloudId &&
                    other.SiteCloudId == SiteCloudId &&
				    other.DeviceCloudId == DeviceCloudId &&
				    other.PoleIndex == PoleIndex;
			}
			else
			{
				return other.CloudId == CloudId &&
                    other.ZoneCloudId == ZoneCloudId &&
                    other.SiteCloudId == SiteCloudId &&
					other.DeviceCloudId == DeviceCloudId &&
					other.PoleIndex == PoleIndex;
			}
		}
    }
}
