using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// The base immutable PDU class.
    /// </summary>
    public abstract class ImmutableProvisioningPdu : BaseImmutablePdu
    {
        /// <summary>
        /// The provisioning PDU types.
        /// </summary>
        public enum ProvisioningPduType : byte
        {
            /// <summary>
            /// The invite
            /// </summary>
            Invite,

            /// <summary>
            /// The capabilities
            /// </summary>
            Capabilities,

            /// <summary>
            /// The start
            /// </summary>
            Start,

            /// <summary>
            /// The public key
            /// </summary>
            PublicKey,

            /// <summary>
            /// The confirmation
            /// </summary>
            Confirmation = 5,

            /// <summary>
            /// The random data
            /// </summary>
            RandomData,

            /// <summary>
            /// The data
            /// </summary>
            Data,

            /// <summary>
            /// The provisioning complete
            /// </summary>
            Complete,

            /// <summary>
            /// The provisioning failed
            /// </summary>
            Failed,

            PROVISIONING_COMPLETE = Complete,
            PROVISIONING_FAILED = Failed
        }

        /// <summary>
        /// Defines the sizes of PDUs in bytes
        /// </summary>
        public static Dictionary<ProvisioningPduType, int> ProvisioningPduSizes = new Dictionary<ProvisioningPduType, int>
        {
            { ProvisioningPduType.Invite, 1 },
            { ProvisioningPduType.Capabilities, 11 },
            { ProvisioningPduType.Start, 5 },
            { ProvisioningPduType.PublicKey, 64 },
            { ProvisioningPduType.Confirmation, 16 },
            { ProvisioningPduType.RandomData, 16 },
            { ProvisioningPduType.Data, 33 },
            { ProvisioningPduType.Complete, 0 },
            { ProvisioningPduType.Failed, 1 }
        };

        /// <summary>
        /// Indicates the provisioning type.
        /// </summary>
        /// <value>
        /// The type of the pdu.
        /// </value>
        public ProvisioningPduType PduType { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImmutableProvisioningPdu"/> class.
        /// </summary>
        /// <param name="payloadBytes">The payload bytes.</param>
        /// <param name="pduType">Provisioning Pdu Type to construct.</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        protected ImmutableProvisioningPdu(byte[] payloadBytes, ProvisioningPduType pduType)
        {
            // Throws KeyNotFoundException rather than ArgumentOutOfRangeException if pduType has
            // no entry in ProvisioningPduSizes, so every enum value needs a size there.
            var size = ProvisioningPduSizes[pduType];
            // The length must match exactly; a Complete PDU therefore needs an empty array. A null
            // payload throws before any check.
            if (payloadBytes.Count() != size)
            {
                throw new ArgumentOutOfRangeException($"Payload length for {pduType} must be {size} byte(s)");
            }

            // The packet is the type byte followed by the payload, so a Start PDU is 1 + 5 = 6
            // bytes and the payload begins at offset 1.
            PduType = pduType;
            PacketBytes.Add((byte) pduType);
            PacketBytes.AddRange(payloadBytes);
        }

        /// <summary>
        /// Gets the payload bytes.
        /// </summary>
        /// <returns>The payload with PDU type filtered from payload.</returns>
        public byte[] GetPayload()
        {
            // Skips only the leading type byte. The result always has the length registered for
            // PduType.
            return PacketBytes.Skip(1).ToArray();
        }
    }
}
