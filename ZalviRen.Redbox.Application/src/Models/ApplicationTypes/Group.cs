/*
 * Models a lighting group with its radio, coordinator, group-table and firmware-update state, and
 * maps it to the stored entity type. Much of the state lives in the Flags bit set. The helper
 * methods set or clear named bits through SetFlag and UnsetFlag. IsNetworked and
 * FirmwareUpdateState read those bits together with the edge device key and the last clone device
 * and image version. The firmware setters form a cycle: Pending records the clone target, the
 * failed and timed-out setters mark its outcome, and Stable clears it all.
 */
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class Group : ApplicationTypeBase<EntityTypes.Group>, IProductType
    {
        public const int MaxGroupLabelLength = 100;

        public GroupId GroupId { get; set; }
        public override long Version { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// GridId is CloudId under another name and has no separate backing value.
        /// </summary>
        public string GridId => CloudId;
        public string Name { get; set; }
        public string GroupTableCrc { get; set; }
        public GroupTableTimestamp LastTableWrite { get; set; }
        /// <summary>
        /// A timestamp with zero minutes since the epoch counts as never written, the same as a
        /// null one.
        /// </summary>
        public bool HasGroupTableWritten => LastTableWrite != null && LastTableWrite.MinutesSinceEpoch > 0;
        public bool IsStable { get; set; }
        public NetworkAddress CoordinatorAlias { get; set; }
        public string CoordinatorId { get; set; }
        public int RfChannel { get; set; }
        public string SiteCloudId { get; set; }
        public NetworkAddress LastFirmwareCloneDevice { get; set; }
        public VersionValuePayload LastFirmwareCloneImageVersion { get; set; }
        public GroupFlags Flags { get; set; }
        public string EdgeDeviceKey { get; set; }
        public int ProductType { get; set; }
        public string Details { get; set; }

        public bool HasEdgeDevice => !string.IsNullOrWhiteSpace(EdgeDeviceKey);

        /// <summary>
        /// True only when the edge device key is non-blank and neither the radio-mismatch bit nor
        /// the not-fully-networked bit is set.
        /// </summary>
        public bool IsNetworked =>
            HasEdgeDevice &&
            !Flags.HasFlag(GroupFlags.HasRadioMismatch) &&
            !Flags.HasFlag(GroupFlags.IsNotFullyNetworked);

        /// <summary>
        /// Checks run in order. With both clone fields null the state is Stable whatever the flags
        /// say. Otherwise the failed bit beats the timed-out bit, and with neither bit set the
        /// state is Pending. Example: a set clone device plus both bits gives Failure.
        /// </summary>
        public FirmwareUpdateVerificationState FirmwareUpdateState
        {
            get
            {
                var state = FirmwareUpdateVerificationState.Pending;

                if (LastFirmwareCloneDevice == null && LastFirmwareCloneImageVersion == null)
                {
                    state = FirmwareUpdateVerificationState.Stable;
                }
                else if (Flags.HasFlag(GroupFlags.HasFailedFirmwareUpdate))
                {
                    state = FirmwareUpdateVerificationState.Failure;
                }
                else if (Flags.HasFlag(GroupFlags.HasFirmwareUpdateTimedOut))
                {
                    state = FirmwareUpdateVerificationState.Timeout;
                }

                return state;
            }
        }

        /// <summary>
        /// A null LastTableWrite is stored as 0 minutes, which HasGroupTableWritten reads back as
        /// not written. Flags are stored as their integer value.
        /// </summary>
        public override EntityTypes.Group ToEntityType()
        {
            return new EntityTypes.Group
            {
                Id = CloudId,
                GroupId = GroupId?.ToString(),
                Label = Name,
                LastTableWrite = LastTableWrite?.MinutesSinceEpoch ?? 0,
                SiteCloudId = SiteCloudId,
                IsStable = IsStable,
                RfChannel = RfChannel,
                CoordinatorAlias = CoordinatorAlias?.ToString(),
                CoordinatorId = CoordinatorId,
                LastFirmwareCloneDevice = LastFirmwareCloneDevice?.ToString(),
                LastFirmwareCloneImageVersion = LastFirmwareCloneImageVersion?.ToString(),
                Flags = (int)Flags,
                EdgeDeviceKey = EdgeDeviceKey,
                GroupTableCrc = GroupTableCrc,
                Version = BitHelper.TimestampToString(Version),
                LastUpdate = LastUpdate,
                CreationDate = CreationDate,
                ProductType = ProductType,
                Details = Details
            };
        }

        public override string ToString()
        {
            return $"[Group: GroupId={GroupId}, Name={Name}, GroupTableCrc={GroupTableCrc}, " +
                   $"LastTableWrite={LastTableWrite}, CloudId={CloudId}, Flags={Flags}, ProductType={ProductType}, Details={Details}]";
        }

        /// <summary>
        /// Names longer than MaxGroupLabelLength are cut with Remove(MaxGroupLabelLength - 1), so a
        /// 150-character name comes back with 99 characters. Names of 100 characters or fewer pass
        /// through unchanged, and a null name throws on the Length check.
        /// </summary>
        public static string ClipName(string name)
        {
            var newName = name;

            if (newName.Length > MaxGroupLabelLength)
                newName = newName.Remove(MaxGroupLabelLength - 1);

            return newName;
        }

        /// <summary>
        /// Setting the clone device or version makes FirmwareUpdateState leave Stable. The failure
        /// and timed-out flags are cleared, so the new update reports Pending.
        /// </summary>
        public void SetFirmwareUpdateStatusPending(
            NetworkAddress device, VersionValuePayload version, bool requiresExtendedOtaWatchdog)
        {
            LastFirmwareCloneDevice = device;
            LastFirmwareCloneImageVersion = version;

            UnsetFlag(GroupFlags.HasFailedFirmwareUpdate);
            UnsetFlag(GroupFlags.HasFirmwareUpdateTimedOut);

            // The watchdog bit is rewritten on every call, so it reflects only the update now
            // starting.
            if (requiresExtendedOtaWatchdog)
            {
                SetFlag(GroupFlags.RequiresExtendedOtaWatchdog);
            }
            else
            {
                UnsetFlag(GroupFlags.RequiresExtendedOtaWatchdog);
            }
        }
        /// <summary>
        /// Nulling both clone fields makes FirmwareUpdateState report Stable. The flag clears leave
        /// no outcome or watchdog bits behind.
        /// </summary>
        public void SetFirmwareUpdateStatusStable()
        {
            LastFirmwareCloneDevice = null;
            LastFirmwareCloneImageVersion = null;

            UnsetFlag(GroupFlags.HasFailedFirmwareUpdate);
            UnsetFlag(GroupFlags.HasFirmwareUpdateTimedOut);
            UnsetFlag(GroupFlags.RequiresExtendedOtaWatchdog);
        }

        /// <summary>
        /// The clone fields stay set, so FirmwareUpdateState moves to Failure, and the watchdog bit
        /// is cleared along with it.
        /// </summary>
        public void SetFirmwareUpdateFailedFlag()
        {
            SetFlag(GroupFlags.HasFailedFirmwareUpdate);
            UnsetFlag(GroupFlags.RequiresExtendedOtaWatchdog);
        }

        /// <summary>
        /// As with the failed setter, the clone fields stay set. The state becomes Timeout unless
        /// the failed bit is also set.
        /// </summary>
        public void SetFirmwareUpdateTimedOutFlag()
        {
            SetFlag(GroupFlags.HasFirmwareUpdateTimedOut);
            UnsetFlag(GroupFlags.RequiresExtendedOtaWatchdog);
        }

        public void SetDefaultedBleKeysFlag()
        {
            SetFlag(GroupFlags.HasDefaultedBleKeys);
        }

        public void SetDefaultedAesKeyFlag()
        {
            SetFlag(GroupFlags.HasDefaultedAesKey);
        }

        /// <summary>
        /// Clears both defaulted-key bits in one call and leaves every other flag untouched.
        /// </summary>
        public void ClearDefaultKeyFlags()
        {
            UnsetFlag(GroupFlags.HasDefaultedBleKeys);
            UnsetFlag(GroupFlags.HasDefaultedAesKey);
        }

        public void SetUserDefinedGroupMonitorFlag()
        {
            SetFlag(GroupFlags.HasUserDefinedGroupMonitor);
        }

        /// <summary>
        /// Bitwise OR makes setting idempotent, and a value holding several bits sets all of them.
        /// </summary>
        public void SetFlag(GroupFlags flag)
        {
            Flags |= flag;
        }

        /// <summary>
        /// AND with the complement clears exactly the given bits. Clearing a bit that is already
        /// unset has no effect.
        /// </summary>
        public void UnsetFlag(GroupFlags flag)
        {
            Flags &= ~flag;
        }
    }
}
