using System;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a <c>SensorNet</c> packet 
    /// containing a a settings response payload.
    /// </summary>
    public class RemoteSettingsPayload : SimpleBinaryChunk
    {
        #region Properties

        /// <summary>
        /// Gets the parent data field namespace.
        /// </summary>
        public DataFieldNamespace DataFieldNamespace { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="RemoteSettingsPayload(DataFieldNamespace,byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="dataFieldNamespace">The data field namespace.</param>
        /// <param name="payloadBytes">Payload bytes representing remote settings information.</param>
        public RemoteSettingsPayload(DataFieldNamespace dataFieldNamespace, byte[] payloadBytes)
            : base(payloadBytes)
        {
            DataFieldNamespace = dataFieldNamespace;
        }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="RemoteSettingsPayload(DataFieldNamespace,byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="dataFieldNamespace">The data field namespace.</param>
        /// <param name="payloadSegment">Payload bytes representing remote settings information.</param>
        public RemoteSettingsPayload(DataFieldNamespace dataFieldNamespace, ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
            DataFieldNamespace = dataFieldNamespace;
        }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="RemoteSettingsPayload(DataFieldNamespace,ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="dataFieldNamespace">The data field namespace.</param>
        /// <param name="chunk">Bytes representing remote settings information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public RemoteSettingsPayload(DataFieldNamespace dataFieldNamespace, ImmutableBinaryChunk chunk, int offset = 0,
            int count = -1)
            : base(chunk, offset, count)
        {
            DataFieldNamespace = dataFieldNamespace;
        }

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="dataFieldNamespace">The data field namespace.</param>
        /// <param name="payloadBytes">Payload bytes representing remote settings information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected RemoteSettingsPayload(DataFieldNamespace dataFieldNamespace, byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            DataFieldNamespace = dataFieldNamespace;
        }

        #endregion

        #region Methods

        /// <summary>
        /// method to retrieve the <see cref="DeviceId"/> associated with this payload.
        /// </summary>
        public DeviceId GetDeviceId()
        {
            return new DeviceId(this.GetBytes(0, 4));
        }

        /// <summary>
        /// Method to get the <see cref="SettingsPayload"/> associated with this instance.
        /// </summary>
        public SettingsPayload GetSettingsPayload()
        {
            // The settings are all bytes from offset 4 to the end, and they are given this
            // payload's namespace.
            return new SettingsPayload(DataFieldNamespace, this.GetBytes(4, -1));
        }

        /// <summary>
        /// This method creates a <see cref="RemoteSettingsPayload"/> based upon the specified values.
        /// </summary>
        /// <param name="dataFieldNamespace">The data field namespace.</param>
        /// <param name="deviceId">The specified device Id.</param>
        /// <param name="settings">The device settings.</param>
        public static RemoteSettingsPayload FromValues(DataFieldNamespace dataFieldNamespace, DeviceId deviceId, SettingsPayload settings)
        {
            // Sanity check
            if (deviceId == null)
            {
                throw new ArgumentNullException("deviceId");
            }

            // Convert it to bytes
            var deviceIdBytes = deviceId.ToBytes();
            
            // Write the data to a byte array of sufficient length
            var buffer = CollectionHelper.FlattenList(deviceIdBytes, settings);

            // The namespace is stored alongside the bytes and is not encoded in them; the false
            // argument marks the buffer as trusted.
            return new RemoteSettingsPayload(dataFieldNamespace, buffer, false);
        }

        #endregion
    }
}
