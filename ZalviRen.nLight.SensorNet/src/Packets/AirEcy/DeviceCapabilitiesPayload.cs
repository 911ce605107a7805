using System;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a DeviceCapabilities message sent on the SensorNet.
    /// </summary>
    public class DeviceCapabilitiesPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceCapabilitiesPayload(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Device Capabilities information.</param>
        public DeviceCapabilitiesPayload(byte[] payloadBytes) : base(payloadBytes) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceCapabilitiesPayload(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Device Capabilities information.</param>
        public DeviceCapabilitiesPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceCapabilitiesPayload(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Device Capabilities information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public DeviceCapabilitiesPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) { }

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Device Capabilities information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected DeviceCapabilitiesPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) { }

        #endregion

        #region Methods

        /// <summary>
        /// Method to retrieve the device id associated with this payload.
        /// </summary>
        public DeviceId GetDeviceId()
        {
            return new DeviceId(this.GetBytes(0, 4));
        }

        /// <summary>
        /// Method to retrieve the capabilities payload associated with this payload.
        /// </summary>
        public CapabilitiesPayload GetCapabilitiesPayload()
        {
            // Everything after the 4-byte device id belongs to the capabilities payload.
            return new CapabilitiesPayload(this.GetBytes(4));
        }

        /// <summary>
        /// Used to create a <see cref="DeviceCapabilitiesPayload"/> from the specified values.
        /// </summary>
        /// <param name="deviceId">The device id to use when creating the payload.</param>
        /// <param name="capabilitiesPayload">The capabilities payload to use when creating the payload.</param>
        public static DeviceCapabilitiesPayload FromValues(DeviceId deviceId, CapabilitiesPayload capabilitiesPayload)
        {
            if (deviceId == null)
            {
                throw new ArgumentNullException("deviceId");
            }

            var deviceIdBytes = deviceId.ToBytes();

            return new DeviceCapabilitiesPayload(CollectionHelper.FlattenList(deviceIdBytes, capabilitiesPayload), false);
        } 

        #endregion
    }
}
