/*
 * Wraps a 21-byte global settings payload for one pole, together with the flags that say which
 * global features that pole supports. Byte 0 holds the zero-based pole index, and the other bytes
 * are read and written only through the global setting bindings from SettingHelper, looked up by
 * setting type or encoding. Flag-gated queries check Flags first and read the matching boolean or
 * channel setting from Segment only after that, so a cleared flag makes them report false whatever
 * the stored bytes hold. FromValues builds the byte array in the reverse direction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.Iteration;

namespace ZalviRen.nLight.SensorNet.Packets.Settings
{
    public class GlobalSettingsPayload : ImmutableBinaryChunk
    {
        /// <summary>
        /// The public constructors pass this size to the base chunk, and GetValues returns an empty
        /// list when Length is below it.
        /// </summary>
        private const int ExpectedPayloadLength = 21;

        public GlobalSettingsPayload(GlobalPoleFlags flags, byte[] payloadBytes)
            : this(flags, new ArraySegment<byte>(payloadBytes))
        {
        }

        /// <summary>
        /// The segment goes through Freeze with the expected length, and the result goes to the
        /// chunk constructor at offset 0.
        /// </summary>
        public GlobalSettingsPayload(GlobalPoleFlags flags, ArraySegment<byte> payloadSegment)
            : this(flags, Freeze(payloadSegment, ExpectedPayloadLength))
        {
        }

        public GlobalSettingsPayload(GlobalPoleFlags flags, ImmutableBinaryChunk chunk, int offset = 0)
            : base(chunk, offset, ExpectedPayloadLength, false)
        {
            Flags = flags;
        }

        protected GlobalSettingsPayload(GlobalPoleFlags flags, byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            Flags = flags;
        }

        public GlobalPoleFlags Flags { get; private set; }

        public int PoleNumber
        {
            // The pole is stored zero-based, so a byte 0 of 3 gives pole 4.
            get { return this[0] + 1; }
        }

        public List<SettingValue> GetValues()
        {
            var ret = new List<SettingValue>();
            if (Length < ExpectedPayloadLength)
                return ret;

            // Each global binding reads its value for this pole from the shared Segment, in the
            // order that SettingHelper.GlobalBindings lists them.
            foreach (var binding in SettingHelper.GlobalBindings)
            {
                var value = (LazySettingValue) binding.ReadFromBytes(PoleNumber, Segment);
                ret.Add(value);
            }

            return ret;
        }

        public static GlobalSettingsPayload FromValues(int poleNumber, IEnumerable<SettingValue> values,
            GlobalPoleFlags flags)
        {
            // A new array starts all zero, so any setting skipped below stays zero; pole 2 is
            // stored as 1.
            var bytes = new byte[ExpectedPayloadLength];
            bytes[0] = (byte) (poleNumber - 1);

            foreach (var val in values)
            {
                var flag = SettingHelper.GetGlobalPoleFlag(val.Type);
                // A value is written only when its pole flag, found from the value's Type, is set
                // in flags.
                if ((flags & flag) > 0)
                    WriteToBytes(val, bytes);
            }

            return new GlobalSettingsPayload(flags, bytes, false);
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
            SettingHelper.GetGlobalBinding(value.Encoding).WriteToBytes(value.RawSettingValue, bytes);
        }

        #region Flags

        public bool CanTrack()
        {
            return (Flags & GlobalPoleFlags.CanTrackChannels) > 0;
        }

        public bool CanBroadcast(ControlSignalType signal)
        {
            // Any signal other than occupancy, photocell and switch leaves flag null, so it cannot
            // be broadcast.
            GlobalPoleFlags? flag = null;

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
            }

            if (flag == null)
                return false;

            return ((Flags & flag.Value) > 0);
        }

        public bool IsTracking(ControlSignalType signal)
        {
            // Tracking needs the CanTrackChannels flag first; only after that is the signal's
            // tracking setting read.
            if (!CanTrack())
                return false;

            var settingType = SettingHelper.GetGlobalTrackingFlagSettingType(signal);
            return GetBinding(settingType).ReadBool(Segment);
        }

        public bool IsBroadcasting(ControlSignalType signal)
        {
            if (!CanBroadcast(signal))
                return false;

            var settingType = SettingHelper.GetGlobalBroadcastFlagSettingType(signal);
            return GetBinding(settingType).ReadBool(Segment);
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
            // The channel is stored zero-based, so a stored 0 gives channel 1; the two-argument
            // IsBroadcasting compares against this one-based number.
            return GetBinding(SettingHelper.GetGlobalBroadcastChannelSettingType(signal)).ReadInt32(Segment) + 1;
        }

        public bool IsBroadcasting(ControlSignalType signal, int chanNumber)
        {
            return IsBroadcasting(signal) && GetBroadcastChannelNumber(signal) == chanNumber;
        }

        public bool IsBroadcastingOutputFeedback
        {
            // Unlike the other queries, this one reads the setting directly without checking
            // Flags.
            get { return GetBinding(SettingType.GlobalOutputFeedback).ReadBool(Segment); }
        }

        #endregion

        #region Tracking Channels

        public List<int> GetTrackingChannels()
        {
            var ret = new List<int>();
            if (!IsTrackingAnySignal)
                return ret;

            // Bit i marks channel i + 1, so with bits 0 and 2 set the result is channels 1 and 3.
            var bits = GetBinding(SettingType.GlobalTrackingChannels).ReadBitArray(Segment);

            for (var i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                    ret.Add(i + 1);
            }

            return ret;
        }

        public byte[] GetTrackingChannelsBitmask()
        {
            // When no signal is tracked, the method returns 16 zero bytes and does not read the
            // stored mask.
            return !IsTrackingAnySignal ? new byte[16] : GetBinding(SettingType.GlobalTrackingChannels).ReadByteArray(Segment);
        }

        #endregion
    }

}
