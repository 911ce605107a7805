/*
 * Views a fixed 21-byte payload holding one pole's global settings, whose first byte stores the
 * pole number minus one. Values are read and written through the global bindings supplied by
 * SettingHelper. The GlobalPoleFlags given at construction are not read from the bytes. They
 * decide which values FromValues writes, and whether the tracking and broadcast queries consult
 * the stored bits at all; those queries return false when the capability flag is missing. Equality
 * compares the string forms of two such payloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.Settings
{
    public class WideBitmaskChannelPayload : ImmutableBinaryChunk, IGlobalSettingsDetails, IEquatable<IGlobalSettingsDetails>
    {
        /// <summary>
        /// Both Freeze and the chunk constructor use this length, and GetValues returns nothing for
        /// a shorter payload.
        /// </summary>
        private const int ExpectedPayloadLength = 21;

        public WideBitmaskChannelPayload(GlobalPoleFlags flags, byte[] payloadBytes)
            : this(flags, new ArraySegment<byte>(payloadBytes))
        {}

        public WideBitmaskChannelPayload(GlobalPoleFlags flags, ArraySegment<byte> payloadSegment)
            : this(flags, Freeze(payloadSegment, ExpectedPayloadLength), 0)
        {}

        public WideBitmaskChannelPayload(GlobalPoleFlags flags, ImmutableBinaryChunk chunk, int offset = 0)
            : base(chunk, offset, ExpectedPayloadLength, false)
        {
            Flags = flags;
        }

        protected WideBitmaskChannelPayload(GlobalPoleFlags flags, byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            Flags = flags;
        }

        public GlobalPoleFlags Flags { get; private set; }

        public int PoleNumber
        {
            // Byte 0 is zero-based, e.g. 0 means pole 1; FromValues stores poleNumber - 1.
            get { return this[0] + 1; }
        }

        public List<SettingValue> GetValues()
        {
            var settings = new List<SettingValue>();
            // A payload shorter than the expected length yields an empty list rather than partial
            // values.
            if (Length < ExpectedPayloadLength)
            {
                return settings;
            }

            foreach (var binding in SettingHelper.GlobalBindings)
            {
                var valueRef = binding.ReadFromBytes(PoleNumber, Segment);
                settings.Add(valueRef);
            }

            return settings;
        }

        public static WideBitmaskChannelPayload FromValues(int poleNumber, IEnumerable<SettingValue> values, GlobalPoleFlags flags)
        {
            var bytes = new byte[ExpectedPayloadLength];
            bytes[0] = (byte)(poleNumber - 1);

            foreach (var val in values)
            {
                var mask = SettingHelper.GetGlobalPoleFlag(val.Type);
                // Values whose type maps to a flag absent from flags are dropped, so their bytes
                // stay 0.
                if ((flags & mask) > 0) {
                    WriteToBytes(val, bytes);
                }
            }

            return new WideBitmaskChannelPayload(flags, bytes, false);
        }

        protected SettingBinding GetBinding(SettingType type)
        {
            return SettingHelper.GetGlobalBinding(type);
        }

        public SettingValue GetValue(SettingType type)
        {
            return SettingHelper.GetGlobalBinding(type).ReadFromBytes(PoleNumber, Segment);
        }

        private static void WriteToBytes(SettingValue value, byte[] bytes)
        {
            // The binding is picked by the value's Encoding, while the flag check in FromValues
            // uses its Type.
            SettingHelper.GetGlobalBinding(value.Encoding).WriteToBytes(value.RawSettingValue, bytes);
        }


        private bool CanTrack()
        {
            return (Flags & GlobalPoleFlags.CanTrack) > 0;
        }

        private bool CanBroadcast(ControlSignalType signal)
        {
            GlobalPoleFlags flag;
            switch (signal)
            {
                case ControlSignalType.Occupancy:
                    flag = GlobalPoleFlags.CanBroadcastOccupancy;
                    break;
                case ControlSignalType.Photocell:
                    flag = GlobalPoleFlags.CanBroadcastPhotocell;
                    break;
                case ControlSignalType.Switch:
                    flag = GlobalPoleFlags.CanBroadcastSwitch;
                    break;
                // Signal types other than occupancy, photocell and switch can never broadcast.
                default:
                    return false;
            }
            return (Flags & flag) > 0;
        }

        public bool IsTracking(ControlSignalType signal)
        {
            // The single CanTrack flag covers all signal types; only when it is set is the
            // signal's stored tracking bit read.
            if (!CanTrack())
            {
                return false;
            }
            return GetBinding(SettingHelper.GetGlobalTrackingFlagSettingType(signal)).ReadBool(Segment);
        }

        public bool IsBroadcasting(ControlSignalType signal)
        {
            if (!CanBroadcast(signal))
            {
                return false;
            }
            return GetBinding(SettingHelper.GetGlobalBroadcastFlagSettingType(signal)).ReadBool(Segment);
        }

        
        public bool IsTrackingAnySignal
        {
            get { return ChannelHelper.Signals.Exists(IsTracking); }
        }

        public bool IsBroadcastingAnySignal
        {
            get { return ChannelHelper.Signals.Exists(IsBroadcasting); }
        }

        public int GetBroadcastChannelNumber(ControlSignalType signal)
        {
            // The channel is stored zero-based. It is read regardless of the broadcast flags, so a
            // signal that is not broadcasting still reports a channel.
            return GetBinding(SettingHelper.GetGlobalBroadcastChannelSettingType(signal)).ReadInt32(Segment) + 1;
        }

        public List<int> GetBroadcastChannels(ControlSignalType signal)
        {
            var result = new List<int>();

            // Broadcast goes to exactly one channel, so the list always has one entry.
            result.Add(GetBroadcastChannelNumber(signal));

            return result;
        }

        public bool IsBroadcasting(ControlSignalType signal, int chanNumber)
        {
            return IsBroadcasting(signal) && GetBroadcastChannelNumber(signal) == chanNumber;
        }

        public bool IsBroadcastingOutputFeedback
        {
            get { return GetBinding(SettingType.GlobalOutputFeedback).ReadBool(Segment); }
        }

        public List<int> GetTrackingChannels()
        {
            var chs = new List<int>();
            if (!IsTrackingAnySignal)
            {
                return chs;
            }

            var mask = GetBinding(SettingType.GlobalTrackingChannels).ReadBitArray(Segment);
            // Bit i of the mask means channel i + 1, e.g. bits 0 and 2 give channels 1 and 3.
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i])
                {
                    chs.Add(i + 1);
                }
            }

            return chs;
        }

        public byte[] GetTrackingChannelsBitmask()
        {
            if (!IsTrackingAnySignal)
            {
                // Returns a 16-byte mask of zeros when no signal is tracked, regardless of the
                // stored bits.
                return new byte[16];
            }
            return GetBinding(SettingType.GlobalTrackingChannels).ReadByteArray(Segment);
        }

        public bool Equals(IGlobalSettingsDetails other)
        {
            // Only another WideBitmaskChannelPayload can be equal, and equality rests entirely on
            // the ToString output of both.
            if (other as WideBitmaskChannelPayload == null)
            {
                return false;
            }
            return ToString() == (other as WideBitmaskChannelPayload).ToString();
        }
    }
}
