using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Collections;
using ZalviRen.nLight.SensorNet.Packets.Metadata;


namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a  DeviceProductNumbers response.
    /// </summary>
    public class DeviceProductDateCodesPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceProductDateCodesPayload(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Device Product Date codes.</param>
        public DeviceProductDateCodesPayload(byte[] payloadBytes) : base(payloadBytes) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceProductDateCodesPayload(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Device Product Date codes.</param>
        public DeviceProductDateCodesPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceProductDateCodesPayload(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Device Product Date codes.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public DeviceProductDateCodesPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) { }

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Device Product Date codes.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected DeviceProductDateCodesPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {}

        #endregion

        #region Methods

        /// <summary>
        /// Method to retrieve the <see cref="DeviceId"/> associated with this payload.
        /// </summary>
        public DeviceId GetDeviceId()
        {
            return new DeviceId(this.GetBytes(0, 4));
        }

        /// <summary>
        /// Method to get the model name associated with this payload.
        /// </summary>
        public string GetModelName()
        {
            // The model name is read from bytes 4 to 23, after the device id.
            return this.GetString(4 , 20);
        }

        /// <summary>
        /// Method to get the date code associated with this payload.
        /// </summary>
        public string GetDateCode()
        {
            // The date code is read from bytes 24 to 27.
            return this.GetString(24, 4);
        }

        /// <summary>
        /// Used to create a <see cref="DeviceProductDateCodesPayload"/> from the specifed values.
        /// </summary>
        /// <param name="deviceId">The device Id to use when creating the payload.</param>
        /// <param name="modelName">The model name to use when creating the payload.</param>
        /// <param name="dateCode">The date code to use when creating the payload.</param>
        public static DeviceProductDateCodesPayload FromValues(DeviceId deviceId, string modelName, string dateCode)
        {
            if (deviceId == null)
            {
                throw new ArgumentNullException("deviceId");
            }

            var deviceIdBytes = deviceId.ToBytes();


            // The model name and date code are checked here, so null or badly formed values throw.
            var modelNameAndDateCodeBytes = ModelNameAndDateCodePayload.FromValues(modelName, dateCode);

            return new DeviceProductDateCodesPayload(CollectionHelper.FlattenList(deviceIdBytes, modelNameAndDateCodeBytes), false);
        }

        #endregion
    }
}
