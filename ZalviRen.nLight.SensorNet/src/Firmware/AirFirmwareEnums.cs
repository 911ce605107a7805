/*
 * Declares the codes used around AIR firmware updates: update state, firmware type, the keys of
 * start and status data, failure reasons and the clone sub-commands. Every enum here is backed by
 * byte, so each value converts to and from a single byte. ICount lets any holder of a count be
 * read through one property.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Firmware
{
    public interface ICount
    {
        int Count { get; }
    }

    public enum AirUpdateEnums : byte
    {
        Inactive = 0x00,
        Active = 0x01,
        Stopped = 0x02,
        Completed = 0x03,
        Errored = 0x04,
    }

    public enum AirFirmwareType : byte
    {
        /// <summary>
        /// Firmware types come in Group and Local pairs with consecutive values, for example 8 and
        /// 9, or 10 and 11.
        /// </summary>
        GroupMG = 0, // Aggregate sensor
        GroupBG = 1, // Aggregate wall pod
        LocalMG = 2, // Single unit sensor
        LocalBG = 3, // Single unit wall pod
        DongleMG = 7,
        GroupFG13 = 8, // Aggregate Lumin
        LocalFG13 = 9, // Individual Lumin
        GroupBG21 = 10, // Aggregate LIGHTCTRL
        LocalBG21 = 11, // Individual LIGHTCTRL
    }

    public enum AirFirmwareStartKeys : byte
    {
        /// <summary>
        /// Start keys take implicit values 0 to 4, so reordering them changes every later key.
        /// </summary>
        Type,
        Model,
        Version,
        TagID,
        Timeout,
    }

    public enum AirUpdateStatusKey : byte
    {
        /// <summary>
        /// Status keys run implicitly from PacketCount at 0 to OtaPacketsFailed at 11.
        /// </summary>
        PacketCount,
        UpdateStatus,
        FirmwareTypeInProgress,
        BytesTransferred,
        UpdatingDeviceCount,
        SuccessfulUpdateCount,
        FailedUpdateCount,
        FailureReason,
        InDepthFailureReason,
        NonParticipatingDeviceCount,
        OtaPacketsDelivered,
        OtaPacketsFailed,
    }

    public enum AirStopUpdateFailureReason : byte
    {
        Unknown = 0,
        AlreadyStoppedForGoodReason = 0x01,
    }

    public enum AirStartUpdateFailureReason : byte
    {
        Unknown = 0,
        NoDongleConnected = 0x01,
        UpdateAlreadyInProgress = 0x02,
        NothingToClone = 0x03,
    }

    public enum AirCloneSubCommands : byte
    {
        /// <summary>
        /// Start is 0, Stop 1 and CheckStatus 2.
        /// </summary>
        Start = 0,
        Stop,
        CheckStatus
    }
}
