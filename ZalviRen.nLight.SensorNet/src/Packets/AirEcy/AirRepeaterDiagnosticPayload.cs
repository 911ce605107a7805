using System;
using System.Text;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Devices;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents a payload that is sent back after a diagnostic ping.
    /// </summary>
    public class AirRepeaterDiagnosticPayload : ImmutableBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="AirRepeaterDiagnosticPayload"/>.
        /// </summary>
        /// <param name="payloadBytes">Byte array containing the values.</param>
        public AirRepeaterDiagnosticPayload(byte[] payloadBytes) : base(payloadBytes, true) { }

        #endregion

        #region Methods

        /// <summary>
        /// Any payload that is not exactly 4 bytes yields a default address, layer 0, not a
        /// repeater, and Failed set to true.
        /// </summary>
        [CLSCompliant(false)]
        public AirRepeaterDiagnostics GetValues()
        {
            return new AirRepeaterDiagnostics
            {
                DeviceId = this.TargetNetworkAddress.ToDeviceId(),
                IsRepeater = this.IsRepeater,
                HopLayer = this.HopLayer,
                DaughterCount = this.DaughterCount,
                Failed = this.HasError
            };
        }

        #endregion

        #region Properties

        /// <summary>
        /// Address of the target device being interogated.
        /// </summary>
        public NetworkAddress TargetNetworkAddress
        {
            get
            {
                if (this.Length != 4)
                {
                    // For some reason the response was malformed... not the correct length
                    return NetworkAddress.Default;
                }

                // The target address is taken from bytes 0 and 1.
                return new NetworkAddress(BitHelper.BytesToHex(this.GetBytes(0, 2)));
            }
        }

        /// <summary>
        /// How deep in the chain the target device is, 0 being closest to the web server and incrementing
        /// after every hop. value
        /// </summary>
        public int HopLayer
        {
            get
            {
                if (this.Length != 4)
                {
                    // For some reason the response was malformed... not the correct length
                    return 0;
                }

                // AND byte 2 with 0x1E to 'mask off' the relevant bits
                // then shift 1 bit right to obtain the value.
                return (this[2] >> 1) & 0x0F;
            }
        }

        /// <summary>
        /// Count of the number of daughter devices the target device is feeding.
        /// </summary>
        public int DaughterCount
        {
            get
            {
                if (this.Length != 4 || !this.IsRepeater)
                {
                    // For some reason the response was malformed... not the correct length
                    // or the target device isn't a repeater.
                    return 0;
                }

                // Byte 3 is only read as a daughter count when the repeater bit is set.
                return this[3];
            }
        }

        /// <summary>
        /// The condition that states whether or not the target device is acting as repeater.
        /// </summary>
        public bool IsRepeater
        {
            get
            {
                if (this.Length != 4)
                {
                    // For some reason the response was malformed... not the correct length
                    return false;
                }

                // Bit 0 of byte 2 is the repeater flag.
                return (this[2] & 1) > 0;
            }
        }

        /// <summary>
        /// The condition that states whether or not the response returned an error in the payload.
        /// </summary>
        public bool HasError { get { return this.Length != 4; } }

        #endregion
    }
}
