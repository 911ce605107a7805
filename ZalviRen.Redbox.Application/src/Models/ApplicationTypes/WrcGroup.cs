/*
 * Application model of a WRC group holding its name, addresses, keys, network identifiers, IV
 * index and pool of free unicast addresses. ToEntityType flattens it for storage, writing
 * addresses as text, the pool as JSON and Version through BitHelper.TimestampToString.
 */
using System;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Addresses;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class WrcGroup : ApplicationTypeBase<EntityTypes.WrcGroup>
    {
        /// <summary>
        /// Starts at 1 for a new group and is copied unchanged into the entity.
        /// </summary>
        public int SequenceNumber { get; set; } = 1;
        public const Int32 MaxGroupNameLengthBytes = 10;

        public string Name { get; set; }
        public UnicastAddress SmartphoneUnicastAddress { get; set; }
        public UnicastAddress ConfiguratorUnicastAddress { get; set; }
        public string SiteCloudId { get; set; }
        public string SiteId { get; set; }
        public string NetworkKey { get; set; }
        public string NetworkId { get; set; }
        public string ConfigApplicationKey { get; set; }
        public string ControlApplicationKey { get; set; }
        public UnicastAddressPool UnicastPool { get; set; }
        public string IvIndex { get; set; }
        public string ConfiguratorCRC { get; set; }
        public override Int64 Version { get; set; }

        public override EntityTypes.WrcGroup ToEntityType()
        {
            // Both unicast addresses are converted with ToString, so they must be set before this
            // call. The pool goes through Newtonsoft.Json, where a null pool becomes the text
            // null.
            return new EntityTypes.WrcGroup()
            {
                Id = CloudId,
                Name = Name,
                SmartphoneUnicastAddress = SmartphoneUnicastAddress.ToString(),
                ConfiguratorUnicastAddress = ConfiguratorUnicastAddress.ToString(),
                SiteCloudId = SiteCloudId,
                SiteId = SiteId,
                NetworkKey = NetworkKey,
                NetworkId = NetworkId,
                ConfigApplicationKey = ConfigApplicationKey,
                ControlApplicationKey = ControlApplicationKey,
                UnicastPool = Newtonsoft.Json.JsonConvert.SerializeObject(UnicastPool),
                IvIndex = IvIndex,
                ConfiguratorCRC = ConfiguratorCRC,
                SequenceNumber = SequenceNumber,
                Version = BitHelper.TimestampToString(Version),
            };
        }
    }
}
