/*
 * Holds the state of a group firmware upload for display and JSON serialization. That state is the
 * upload state, a percent, error text, a two-element device count array and a target version for
 * each of six firmware types. Each constructor fills a different subset of the versions and leaves
 * the rest null, and the version getters turn a null version into a null string. The setters of
 * State, Error and DeviceCounts, and the Update methods, raise Updated so a listener can refresh.
 * UpdateProgress raises it only when the percent changes.
 */
using System;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using Conditions;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.ViewModels
{
    public class FirmwareUpdateStatusViewModel
    {
        private FirmwareUploadState _state;
        private int _percent;
        private NumericVersion _newMgVersion;
        private NumericVersion _newFgVersion;
        private NumericVersion _newBgVersion;
        private NumericVersion _newBg21Version;
        private NumericVersion _newStm32l07Version;
        private NumericVersion _newMaxzonm5Version;
        private string _error;
        /// <summary>
        /// Two counts; the constructors that take a device total put 0 at index 0 and the total at
        /// index 1.
        /// </summary>
        private int[] _deviceCounts;
        private const string DefaultEmptyVersion = "0.0.0";

        /// <summary>
        /// Sets only the given firmware type's version, to a 0.0 NumericVersion, and leaves the
        /// other five null, with state Ready, percent 0 and counts {0, totalDeviceCount}.
        /// </summary>
        public FirmwareUpdateStatusViewModel(string groupId, RedboxFirmwareType firmwareType, int totalDeviceCount)
            : this (groupId, new NumericVersion("0.0", false), firmwareType, totalDeviceCount)
        {
        }

        /// <summary>
        /// Parses "0.0.0" into every version, so none of the version getters returns null, and
        /// starts both counts at zero with GroupId "00".
        /// </summary>
        public FirmwareUpdateStatusViewModel()
        {
            this.GroupId = "00";
            _state = FirmwareUploadState.Ready;
            _percent = 0;
            _error = "";
            _deviceCounts = new int[2];
            _newMgVersion = NumericVersion.Parse(DefaultEmptyVersion);
            _newFgVersion = NumericVersion.Parse(DefaultEmptyVersion);
            _newBgVersion = NumericVersion.Parse(DefaultEmptyVersion);
            _newBg21Version = NumericVersion.Parse(DefaultEmptyVersion);
            _newStm32l07Version = NumericVersion.Parse(DefaultEmptyVersion);
            _newMaxzonm5Version = NumericVersion.Parse(DefaultEmptyVersion);
        }

        /// <summary>
        /// The application version goes to both MG and FG, and the BLE version to both BG and BG21.
        /// The external version fills Maxzonm5 for MGMP3Firmware and Stm32l07 for any other type,
        /// leaving the other one null; a null extFirmwareData leaves both null.
        /// </summary>
        public FirmwareUpdateStatusViewModel(NumericVersion applicationVersion, NumericVersion bleVersion, FirmwareData extFirmwareData)
        {
            this.GroupId = "00";
            _state = FirmwareUploadState.Ready;
            _percent = 0;
            _error = "";
            _deviceCounts = new int[2];
            _newMgVersion = applicationVersion;
            _newFgVersion = applicationVersion;
            _newBgVersion = bleVersion;
            _newBg21Version = bleVersion;
            if (extFirmwareData != null)
            {
                var version = extFirmwareData.Version;
                if (extFirmwareData.FirmwareType == RedboxFirmwareType.MGMP3Firmware)
                {
                    _newMaxzonm5Version = version;
                }
                else
                {
                    _newStm32l07Version = version;
                }
            }
        }

        public FirmwareUpdateStatusViewModel(string groupId, NumericVersion firmwareVersion, RedboxFirmwareType firmwareType, int totalDeviceCount)
            : this(groupId, FirmwareUploadState.Ready, firmwareVersion, firmwareType, 0, string.Empty, new int[] { 0, totalDeviceCount })
        {
        }

        private FirmwareUpdateStatusViewModel(
            string groupId,
            FirmwareUploadState state, 
            NumericVersion firmwareVersion, 
            RedboxFirmwareType firmwareType,
            int progress,
            string error,
            int[] deviceCounts)
        {
            GroupId = groupId;
            _state = state;
            _percent = progress;
            _error = error;
            _deviceCounts = deviceCounts;

            // Only the version matching firmwareType is set; a type not listed here leaves all six
            // versions null.
            switch (firmwareType)
            {
                case RedboxFirmwareType.MGFirmware:
                    _newMgVersion = firmwareVersion;
                    break;
                case RedboxFirmwareType.FGFirmware:
                    _newFgVersion = firmwareVersion;
                    break;
                case RedboxFirmwareType.BGFirmware:
                    _newBgVersion = firmwareVersion;
                    break;
                case RedboxFirmwareType.BG21Firmware:
                    _newBg21Version = firmwareVersion;
                    break;
                case RedboxFirmwareType.STM32L07ExtFirmware:
                    _newStm32l07Version = firmwareVersion;
                    break;
                case RedboxFirmwareType.MGMP3Firmware:
                    _newMaxzonm5Version = firmwareVersion;
                    break;
            }
        }
        public FirmwareUpdateStatusViewModel(string groupId, int deviceCount)
            :this(groupId, new NumericVersion("0.0", false), new NumericVersion("0.0", false), deviceCount)
        {
        }

        /// <summary>
        /// Sets only GroupId, the counts and the MG and BG versions; state keeps the enum's
        /// default, and the error stays null, so Error serializes as null.
        /// </summary>
        public FirmwareUpdateStatusViewModel(string groupId, NumericVersion mgVersion, NumericVersion bgVersion, int deviceCount)
        {
            GroupId = groupId;
            _deviceCounts = new int[] { 0, deviceCount };
            _newMgVersion = mgVersion;
            _newBgVersion = bgVersion;
        }

        public string GroupId { get; private set; }

        [JsonProperty("state")]
        public FirmwareUploadState State
        {
            get => _state;
            // Raises Updated on every assignment, even when the value is unchanged, unlike
            // UpdateProgress.
            set
            {
                _state = value;
                OnUpdated();
            }
        }

        [JsonProperty("percent")]
        public int Percent => _percent;

        [JsonProperty("newMgVersion")]
        public string NewMgVersion => _newMgVersion?.RawVersion;

        [JsonProperty("newFgVersion")]
        public string NewFgVersion => _newFgVersion?.RawVersion;

        [JsonProperty("newBgVersion")]
        public string NewBgVersion => _newBgVersion?.RawVersion;

        [JsonProperty("newBg21Version")]
        public string NewBg21Version => _newBg21Version?.RawVersion;

        [JsonProperty("newMaxzonm5Version")]
        public string NewMaxzonm5Version => _newMaxzonm5Version?.RawVersion;

        [JsonProperty("newStm32l07Version")]
        public string NewStm32l07Version => _newStm32l07Version?.RawVersion;

        [JsonProperty("error")]
        public string Error
        {
            get => _error;
            set
            {
                _error = value;
                OnUpdated();
            }
        }

        [JsonProperty("deviceCounts")]
        public int[] DeviceCounts
        {
            get => _deviceCounts;
            // Replaces the array reference, whereas UpdateStatusData writes into the current
            // array.
            set
            {
                _deviceCounts = value;
                OnUpdated();
            }
        }

        public event EventHandler Updated;

        /// <summary>
        /// Runs the handlers synchronously on the caller's thread; with no subscriber, nothing
        /// happens.
        /// </summary>
        private void OnUpdated()
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces all six versions at once and raises Updated a single time, so a listener never
        /// sees a half-updated set.
        /// </summary>
        public void UpdateNewVersions(
            NumericVersion newMgVersion,
            NumericVersion newFgVersion,
            NumericVersion newBgVersion,
            NumericVersion newBg21Version,
            NumericVersion maxzonm5Version,
            NumericVersion stm32l07Version)
        {
            _newMgVersion = newMgVersion;
            _newFgVersion = newFgVersion;
            _newBgVersion = newBgVersion;
            _newBg21Version = newBg21Version;
            _newMaxzonm5Version = maxzonm5Version;
            _newStm32l07Version = stm32l07Version;

            OnUpdated();
        }

        /// <summary>
        /// Raises Updated only on an actual change: reporting 40 and then 40 again raises it once.
        /// </summary>
        public void UpdateProgress(int value)
        {
            if (value != _percent)
            {
                _percent = value;
                OnUpdated();
            }
        }

        /// <summary>
        /// Copies the first two elements into the existing array, so statusData must hold at least
        /// two items. An array earlier handed to DeviceCounts or a constructor is modified in
        /// place.
        /// </summary>
        public void UpdateStatusData(int[] statusData)
        {
           _deviceCounts[0] = statusData[0];
          _deviceCounts[1] = statusData[1];
           OnUpdated();
        }
    }
}
