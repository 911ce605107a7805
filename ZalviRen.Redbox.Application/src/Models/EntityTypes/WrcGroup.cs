/*
 * Cloud-side JSON record for a WRC group, mapped to JSON names by Newtonsoft attributes and turned
 * into the application group by ToAppType. The network, config and control keys are excluded from
 * JSON and pass straight through. ToAppType parses the unicast pool from its JSON text and checks
 * both unicast addresses, logging each failure. A bad pool yields a null pool, while a bad address
 * is logged and then still throws when the group is built.
 */
using System;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Addresses;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    /// <summary>
    /// The Id copied into CloudId comes from CloudEntityBase.
    /// </summary>
    public class WrcGroup : CloudEntityBase<ApplicationTypes.WrcGroup>
    {
        private static readonly ILog Log = LogProvider.For<WrcGroup>();
        
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("smartphoneUnicastAddress")]
        public string SmartphoneUnicastAddress { get; set; }
        
        [JsonProperty("siteKey")]
        public string SiteCloudId { get; set; }
        
        [JsonProperty("siteId")]
        public string SiteId { get; set; }

        /// <summary>
        /// Ignored by the JSON serializer, so this key and the two application keys are never read
        /// from or written to JSON and must be assigned directly.
        /// </summary>
        [JsonIgnore]
        public string NetworkKey { get; set; }

        [JsonProperty("meshNetworkId")]
        public string NetworkId { get; set; }

        [JsonIgnore]
        public string ConfigApplicationKey { get; set; }

        [JsonIgnore]
        public string ControlApplicationKey { get; set; }

        /// <summary>
        /// Holds the pool as JSON text; ToAppType deserializes it into UnicastAddressPool.
        /// </summary>
        [JsonProperty("unicastPool")]
        public string UnicastPool { get; set; }

        [JsonProperty("ivIndex")]
        public string IvIndex { get; set; }

        [JsonProperty("configuratorCRC")]
        public string ConfiguratorCRC { get; set; }

        [JsonProperty("configuratorAddress")]
        public string ConfiguratorUnicastAddress { get; set; }

        [JsonProperty("sequenceNumber")]
        public int SequenceNumber { get; set; }

        /// <summary>
        /// Kept as a string here; ToAppType converts it with BitHelper.StringToTimeStamp.
        /// </summary>
        [JsonProperty("version")]
        public override string Version { get; set; }

        public override ApplicationTypes.WrcGroup ToAppType()
        {
            // Stays null if deserialization throws, so the group is still built, just without a
            // pool.
            ApplicationTypes.UnicastAddressPool pool = null;
            try
            {
                var o = JsonConvert.DeserializeObject(UnicastPool, typeof(ApplicationTypes.UnicastAddressPool));
                pool = (ApplicationTypes.UnicastAddressPool)o;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to deserialize Unicast Address Pool [{UnicastPool}]: {ex}");
            }
            try
            {
                // We don't keep the address so just do this to validate the format
                var addr = new UnicastAddress(SmartphoneUnicastAddress);
            }
            catch (Exception ex)
            {
                Log.Error($"Invalid SmartphoneUnicastAddress [{SmartphoneUnicastAddress}]: {ex}");
            }
            try
            {
                // We don't keep the address so just do this to validate the format
                var addr = new UnicastAddress(ConfiguratorUnicastAddress);
            }
            catch (Exception ex)
            {
                Log.Error($"Invalid ConfiguratorUnicastAddress [{ConfiguratorUnicastAddress}]: {ex}");
            }
            // Both addresses are parsed again here outside any try, so a value that failed the
            // checks above is logged first and then throws from ToAppType.
            var group = new ApplicationTypes.WrcGroup
            {
                CloudId = Id,
                Name = Name,
                SmartphoneUnicastAddress = new UnicastAddress(SmartphoneUnicastAddress),
                ConfiguratorUnicastAddress = new UnicastAddress(ConfiguratorUnicastAddress),
                SiteCloudId = SiteCloudId,
                SiteId = SiteId,
                NetworkKey = NetworkKey,
                NetworkId = NetworkId,
                ConfigApplicationKey = ConfigApplicationKey,
                ControlApplicationKey = ControlApplicationKey,
                UnicastPool = pool,
                IvIndex = IvIndex,
                ConfiguratorCRC = ConfiguratorCRC,
                SequenceNumber = SequenceNumber,
                Version = BitHelper.StringToTimeStamp(Version)
            };
            return group;
        }
    }
}
