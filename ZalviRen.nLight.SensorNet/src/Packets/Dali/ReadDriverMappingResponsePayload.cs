using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Devices;

namespace ZalviRen.nLight.SensorNet.Packets.Dali
{
    /// <summary>
    /// This represents a payload used in a response to a read message to the <c>Dali</c> extended subject.
    /// </summary>
    public class ReadDriverMappingResponsePayload : ImmutableBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="ReadDriverMappingResponsePayload"/>.
        /// </summary>
        /// <param name="payloadBytes">Byte array containing the values.</param>
        public ReadDriverMappingResponsePayload(byte[] payloadBytes)
            : base(payloadBytes, true) {}

        #endregion

        #region Methods

        /// <summary>
        /// Returns a list of DALI Driver Output Mappings.
        /// </summary>
        [System.CLSCompliant(false)]
        public List<DaliDriverOutputMapping> GetValues()
        {
            var mappingList = new List<DaliDriverOutputMapping>();
            // Start At 2 to get past 0x02 and the Command Type
            for (var i = 2; i < this.Length; i++)
            {
                // Each byte holds two 4-bit virtual device numbers: the low nibble is the even
                // driver and the high nibble the odd driver. For example, 0x3A gives driver 0 as
                // 10 and driver 1 as 3.
                var firstByte = this[i];
                var first6 = (byte) (firstByte & 0x0F);
                var second4 = (byte) ((firstByte & 0xF0) >> 4);

                // DriverNumber comes from the list count, so drivers are numbered in sequence from
                // 0 across all bytes.
                mappingList.Add(
                    new DaliDriverOutputMapping
                    {
                        // Each time this is the first time we return, so add the Count onto it
                        DriverNumber = mappingList.Count,
                        VirtualDeviceNumber = first6
                    });
                mappingList.Add(
                    new DaliDriverOutputMapping
                    {
                        // Same as above
                        DriverNumber = mappingList.Count,
                        VirtualDeviceNumber = second4
                    });
            }
            return mappingList;
        }

        #endregion
    }
}
