using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A characteristic that a service definition expects on the device, with the properties
    /// it must offer. An optional characteristic may be missing from the device.
    /// </summary>
    public class BleCharacteristicDefinition
    {
        public Guid Id { get; private set; }

        public BleCharacteristicProperties Properties { get; private set; }

        public bool IsOptional { get; private set; }

        public BleCharacteristicDefinition(Guid id, BleCharacteristicProperties properties, bool isOptional = false)
        {
            Id = id;
            Properties = properties;
            IsOptional = isOptional;
        }

        /// <summary>
        /// True when the definition has any of the given properties.
        /// </summary>
        public bool HasProperty(BleCharacteristicProperties properties)
        {
            return (Properties & properties) != 0;
        }

        public bool RequiresRead()
        {
            return HasProperty(BleCharacteristicProperties.Read);
        }

        /// <summary>
        /// Writes with and without response both need a writable characteristic.
        /// </summary>
        public bool RequiresWrite()
        {
            return HasProperty(BleCharacteristicProperties.Write | BleCharacteristicProperties.WriteWithoutResponse);
        }

        public bool RequiresNotify()
        {
            return HasProperty(BleCharacteristicProperties.Notify);
        }
    }
}
