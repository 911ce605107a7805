/*
 * Parses the three replies to firmware-clone commands. Each reply starts with 0x49, and byte 1
 * gives its kind: 0x00 for start, 0x01 for stop, 0x02 for status. Byte 2 carries a failure reason
 * or a version, and status replies then list key/value status atoms from index 3 onward.
 */
using System;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Firmware.Packets
{
    public class AirStartFirmwareCloneResponse : ImmutableBinaryChunk
    {
        public AirStartFirmwareCloneResponse(byte[] payloadBytes)
            : base(payloadBytes, true)
        { }

        public AirStartFirmwareCloneResponse(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        { }

        public AirStartFirmwareCloneResponse(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { }

        protected AirStartFirmwareCloneResponse(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        { }

        public bool IsValid
        {
            // Checks only the two header bytes; FailureReason means nothing unless this is true.
            get { return this[0] == 0x49 && this[1] == 0x00; }
        }

        public AirStartUpdateFailureReason FailureReason
        {
            get { return (AirStartUpdateFailureReason)this[2]; }
        }
    }
 
    public class AirStopFirmwareCloneResponse : ImmutableBinaryChunk
    {
        public AirStopFirmwareCloneResponse(byte[] payloadBytes)
            : base(payloadBytes, true)
        { }

        public AirStopFirmwareCloneResponse(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        { }

        public AirStopFirmwareCloneResponse(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { }

        protected AirStopFirmwareCloneResponse(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        { }

        public bool IsValid
        {
            // Byte 1 must be 0x01 for a stop reply.
            get { return this[0] == 0x49 && this[1] == 0x01; }
        }

        public AirStopUpdateFailureReason FailureReason
        {
            get { return (AirStopUpdateFailureReason)this[2]; }
        }
    }

    public class AirCheckStatusFirmwareCloneResponse : ImmutableBinaryChunk
    {
        /// <summary>
        /// Index 3 is where the atoms begin, after the header bytes 0–1 and the version byte at
        /// index 2.
        /// </summary>
        private const int KeyValuePairStartIndex = 3;
        private const int KeyLength = 1;

        public AirCheckStatusFirmwareCloneResponse(byte[] payloadBytes)
            : base(payloadBytes, true)
        { }

        public AirCheckStatusFirmwareCloneResponse(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        { }

        public AirCheckStatusFirmwareCloneResponse(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { }

        protected AirCheckStatusFirmwareCloneResponse(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        { }

        public bool IsValid
        {
            // Byte 1 must be 0x02 for a status reply.
            get { return this[0] == 0x49 && this[1] == 0x02; }
        }

        public byte Version
        {
            get { return this[2]; }
        }

        /// <summary>
        /// The payload is parsed again on every read, and each read returns a new list.
        /// </summary>
        public List<AirUpdateStatusAtom> Status
        {
            get
            {
                List<AirUpdateStatusAtom> list = new List<AirUpdateStatusAtom>();
                // Once a current-status atom reports Errored, this flag makes GetValueSkipLength
                // use the shifted value lengths for the keys that follow. A later status atom that
                // is not Errored clears it again.
                bool shifted = false;
                int valueSkipLength = 0;
                AirUpdateStatusAtom atom;

                // The loop moves forward by the key byte plus the atom's ValueLength. For example,
                // a key at index 3 whose value is 2 bytes long puts the next key at index 6.
                for (var i = KeyValuePairStartIndex; i < Length; i += KeyLength + atom.ValueLength)
                {
                    //Pull out the key
                    byte key = this[i];
                    //Check for shifted return value
                    valueSkipLength = AirUpdateStatusAtom.GetValueSkipLength((AirUpdateStatusKey)key, shifted);
                    //Pull out returned value
                    var valueSegment = new ArraySegment<byte>(GetBytes(i + KeyLength, valueSkipLength));
                    //Construct AirUpdateStatusAtom
                    atom = AirUpdateStatusAtom.Make((AirUpdateStatusKey)key, valueSegment, shifted);
                    //If the report is telling us that the update errored, we're shifted
                    if (atom is AirUpdateCurrentStatus)
                        shifted = ((AirUpdateCurrentStatus)atom).Status == AirUpdateEnums.Errored;

                    list.Add(atom);
                }
                return list;
            }
        }     
    }
}
