// Stand-in for a device behind an nConfig (nIO-BT) access point (a fixture, a sensor, a wall pod, a graphic wall
// pod, or the access point's own unit), not the device: it keeps its label, settings, outputs, scenes and files,
// and answers the SensorNet requests addressed to it from that state. Packets and payloads are read and built with
// the project's own SensorNet classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Gfx;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Bits;

namespace NConfigAccessPoint
{
    public class Device
    {
        /// <summary>
        /// The version byte that starts every status payload.
        /// </summary>
        private const byte StatusVersion = 1;

        /// <summary>
        /// A file write at this offset commits the file that was created (see CreateFile).
        /// </summary>
        private const uint CommitOffset = 0x80000000;

        private readonly object _lock = new object();
        private readonly string _factoryLabel;
        private readonly SettingFormatKey _formatKey;
        private readonly DeviceFirmwareMetadata _firmware;
        private readonly CapabilitiesPayload _capabilities;
        private readonly bool[] _relayClosed;
        private readonly int[] _level;
        private readonly bool[] _exerted;
        private readonly bool _dimmable;
        private readonly Dictionary<int, List<byte[]>> _scenes = new Dictionary<int, List<byte[]>>();
        private readonly Dictionary<int, int> _sceneReadLine = new Dictionary<int, int>();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, byte[]> _factoryFiles = new Dictionary<string, byte[]>();
        private readonly Dictionary<byte, KeyValuePair<string, List<byte>>> _createdFiles = new Dictionary<byte, KeyValuePair<string, List<byte>>>();
        private string _openFile;
        private string _label;
        private string _model;
        private string _dateCode;
        private byte[] _default;
        private byte[] _active;
        private byte[] _master;

        /// <summary>
        /// A device with this id, model, label and firmware number, the settings layout of
        /// <paramref name="formatKey"/> (scheme and mask; its factory settings take the first option of each
        /// setting that is not the default) and these capabilities. Its outputs are the tracker poles of a device
        /// with a switched relay output; they start closed at full level.
        /// </summary>
        public Device(string id, string model, string label, string firmwareNumber, int formatKey, params CapabilityValue[] capabilities)
        {
            Id = new DeviceId(id);
            _model = model;
            _dateCode = "2401";
            _factoryLabel = label;
            _label = label;
            _firmware = DeviceFirmwareMetadata.FromStrings(firmwareNumber, "B0000000A");
            _formatKey = SettingHelper.GetSettingFormatKey(formatKey);
            _capabilities = CapabilitiesPayload.FromValues(capabilities);

            var outputs = capabilities.Any(c => c.Type == CapabilityType.OutProductSwitchedRelay)
                ? capabilities.First(c => c.Type == CapabilityType.TrackerPollCount).GetValueInt32()
                : 0;
            _dimmable = capabilities.Any(c => c.Type == CapabilityType.OutDimming);
            _relayClosed = Enumerable.Repeat(true, outputs).ToArray();
            _level = Enumerable.Repeat(100, outputs).ToArray();
            _exerted = new bool[outputs];
            RestoreFactorySettings();
        }

        public DeviceId Id { get; }

        /// <summary>
        /// A file the device keeps from the factory on (as a graphic wall pod keeps its wall pod file).
        /// </summary>
        public Device WithFactoryFile(string name, byte[] content)
        {
            lock (_lock)
            {
                _factoryFiles[name] = content;
                _files[name] = content;
            }
            return this;
        }

        public string Label
        {
            get { lock (_lock) { return _label; } }
        }

        public SettingsPayload DefaultSettings
        {
            get { lock (_lock) { return new SettingsPayload(DataFieldNamespace.StandardSettings, _default); } }
        }

        public SettingsPayload MasterSettings
        {
            get { lock (_lock) { return new SettingsPayload(DataFieldNamespace.MasterSettings, _master); } }
        }

        /// <summary>
        /// The lines of the scene behind a scene selector's button (0-based), as they were written.
        /// </summary>
        public IList<byte[]> GetSceneLines(int buttonIndex)
        {
            lock (_lock)
            {
                return _scenes.TryGetValue(buttonIndex, out var lines) ? lines.ToList() : new List<byte[]>();
            }
        }

        /// <summary>
        /// The content of a file kept by a graphic wall pod (null when there is none).
        /// </summary>
        public byte[] GetFile(string name)
        {
            lock (_lock)
            {
                return _files.TryGetValue(name, out var content) ? content.ToArray() : null;
            }
        }

        /// <summary>
        /// The answer to a request addressed to this device.
        /// </summary>
        internal SensorNetPacket Answer(SensorNetPacket request)
        {
            lock (_lock)
            {
                var payload = request.Payload.GetBytes();
                switch (request.Subject)
                {
                    case SensorNetSubject.ReadUserLabelAndFirmwareNumber:
                        return Reply(request, request.Subject, UserLabelAndFirmwareNumberPayload.FromValues(_label, _firmware).GetBytes());
                    case SensorNetSubject.WriteLabel:
                        _label = new UserLabelPayload(payload).GetUserLabel();
                        return Ack(request);
                    case SensorNetSubject.ReadModelNameAndDateCode:
                        return Reply(request, request.Subject, ModelNameAndDateCodePayload.FromValues(_model, _dateCode).GetBytes());
                    case SensorNetSubject.WriteProductCodeDateCode:
                        var modelAndDateCode = new ModelNameAndDateCodePayload(payload);
                        _model = modelAndDateCode.GetModelName();
                        _dateCode = modelAndDateCode.GetDateCode();
                        return Ack(request);
                    case SensorNetSubject.BlockRead:
                        return Ack(request, _capabilities.GetBytes());
                    case SensorNetSubject.ReadDefaultSettings:
                        return Reply(request, request.Subject, _default);
                    case SensorNetSubject.ReadActiveSettings:
                        return Reply(request, request.Subject, _active);
                    case SensorNetSubject.ReadMasterSettings:
                        return Reply(request, request.Subject, _master);
                    case SensorNetSubject.WriteDefaultSettings:
                        return WriteSettings(request, payload, ref _default);
                    case SensorNetSubject.WriteActiveSettings:
                        return WriteSettings(request, payload, ref _active);
                    case SensorNetSubject.WriteSettingsApplyNow:
                        var answer = WriteSettings(request, payload, ref _default);
                        _active = _default.ToArray();
                        return answer;
                    case SensorNetSubject.WriteMasterSettings:
                        return WriteSettings(request, payload, ref _master);
                    case SensorNetSubject.RevertToDefaults:
                        _active = _default.ToArray();
                        return Ack(request);
                    case SensorNetSubject.RestoreFactoryDefaults:
                        RestoreFactorySettings();
                        return Ack(request);
                    case SensorNetSubject.ReadStatus:
                        return Reply(request, request.Subject, GetStatus());
                    case SensorNetSubject.UnitSpecificExert:
                        return Exert(request, payload);
                    case SensorNetSubject.RecallScene:
                        return RecallScene(request, payload[0]);
                    case SensorNetSubject.DeleteScene:
                        _scenes.Remove(payload[0]);
                        return Ack(request);
                    case SensorNetSubject.LocalPresetWrite:
                        return WriteSceneLine(request, payload);
                    case SensorNetSubject.LocalPresetRead:
                        return ReadScene(request, payload[0]);
                    case SensorNetSubject.LocalPresetPoll:
                        return PollSceneLine(request, payload[0]);
                    case SensorNetSubject.ExecuteScene:
                        var isScene = _scenes.ContainsKey(payload[0]) || _files.ContainsKey(SceneFileName(payload[0] + 1));
                        return isScene ? Ack(request) : Nack(request);
                    case SensorNetSubject.GfxFileOperation:
                        return FileOperation(request, payload);
                    default:
                        return Nack(request);
                }
            }
        }

        /// <summary>
        /// A reply from this device to the sender of the request.
        /// </summary>
        internal SensorNetPacket Reply(SensorNetPacket request, SensorNetSubject subject, params IList<byte>[] payload)
        {
            return new SensorNetPacket(request.SourceID, Id, subject, payload);
        }

        /// <summary>
        /// The acknowledgment of a request: its subject, then the data the request asked for.
        /// </summary>
        internal SensorNetPacket Ack(SensorNetPacket request, params IList<byte>[] data)
        {
            return Reply(request, SensorNetSubject.Ack, new[] { (byte)request.Subject }.Concat(data.SelectMany(d => d)).ToArray());
        }

        internal SensorNetPacket Nack(SensorNetPacket request)
        {
            return Reply(request, SensorNetSubject.Nack, new[] { (byte)request.Subject });
        }

        /// <summary>
        /// A status payload: the version byte, then records of an identifier and its data with these values.
        /// </summary>
        internal static byte[] StatusPayload(params KeyValuePair<StatusIdentifier, (StatusType Type, int Value)[]>[] records)
        {
            var bytes = new List<byte> { StatusVersion };
            foreach (var record in records)
            {
                var data = new byte[StatusHelper.GetDataLength(record.Key)];
                foreach (var value in record.Value)
                {
                    StatusHelper.GetFields(record.Key).First(f => f.Type == value.Type).WriteToBytes(value.Value, data);
                }
                bytes.Add((byte)record.Key);
                bytes.AddRange(data);
            }
            return bytes.ToArray();
        }

        internal static KeyValuePair<StatusIdentifier, (StatusType, int)[]> Record(StatusIdentifier identifier, params (StatusType, int)[] values)
        {
            return new KeyValuePair<StatusIdentifier, (StatusType, int)[]>(identifier, values);
        }

        /// <summary>
        /// Each output's pole record (why it is on or off, what it has), its output record (relay and level) and,
        /// when it dims, its true level in tenths of a percent.
        /// </summary>
        private byte[] GetStatus()
        {
            var records = new List<KeyValuePair<StatusIdentifier, (StatusType, int)[]>>();
            for (var pole = 0; pole < _level.Length; pole++)
            {
                var reason = _exerted[pole]
                    ? (_relayClosed[pole] ? DeviceRelayStateReason.ForcedOnSwitch : DeviceRelayStateReason.OverrideOffManualSwitch)
                    : (_relayClosed[pole] ? DeviceRelayStateReason.ClosedNotTrackingOrNotInhibiting : DeviceRelayStateReason.Unoccupied);
                records.Add(Record(StatusIdentifier.Pole, (StatusType.StateReason, (int)reason), (StatusType.HasDimming, _dimmable ? 1 : 0), (StatusType.RelayPresent, 1)));
                records.Add(Record(StatusIdentifier.Output, (StatusType.RelayState, _relayClosed[pole] ? 1 : 0), (StatusType.DimmingOutput, _relayClosed[pole] ? _level[pole] : 0)));
                if (_dimmable)
                {
                    records.Add(Record(StatusIdentifier.DimOutputInfo, (StatusType.TrueDimLevel, _relayClosed[pole] ? _level[pole] * 10 : 0)));
                }
            }
            return StatusPayload(records.ToArray());
        }

        /// <summary>
        /// Settings are taken when they are in this device's layout: its scheme, mask and length.
        /// </summary>
        private SensorNetPacket WriteSettings(SensorNetPacket request, byte[] payload, ref byte[] settings)
        {
            if (payload.Length != settings.Length || payload[0] != settings[0] || payload[1] != settings[1])
            {
                return Nack(request);
            }
            settings = payload;
            return Ack(request);
        }

        private void RestoreFactorySettings()
        {
            _label = _factoryLabel;
            _default = FactorySettings(DataFieldNamespace.StandardSettings);
            _active = _default.ToArray();
            _master = FactorySettings(DataFieldNamespace.MasterSettings);
            _scenes.Clear();
            _files.Clear();
            foreach (var file in _factoryFiles)
            {
                _files[file.Key] = file.Value;
            }
        }

        private byte[] FactorySettings(DataFieldNamespace ns)
        {
            if (!_formatKey.IsSupported)
            {
                return new[] { (byte)_formatKey.Scheme, (byte)_formatKey.Mask };
            }
            var values = new List<SettingValue>();
            foreach (var binding in _formatKey.GetPotentialSettingBindings(ns))
            {
                var option = binding.Options.FirstOrDefault(o => !o.IsDefaultOption);
                if (option != null)
                {
                    values.Add(new SimpleSettingValue(binding.FieldWithPole, option.BinaryValue));
                }
            }
            return SettingsPayload.FromValues(ns, _formatKey, values).GetBytes();
        }

        /// <summary>
        /// Payload: pole (1-based), on/off/up/down (or no change), and a count of 5 % steps. On and up close the
        /// relay and raise the level by the steps (an output dimmed to nothing comes on full); off lowers the
        /// level by them and opens the relay when it reaches nothing or no steps are given; down, and steps
        /// without a change, dim down to 1 % at least.
        /// </summary>
        private SensorNetPacket Exert(SensorNetPacket request, byte[] payload)
        {
            var pole = payload[0] - 1;
            if (pole < 0 || pole >= _level.Length)
            {
                return Nack(request);
            }
            var step = payload[2] * 5;
            switch ((OnOffUpDown)payload[1])
            {
                case OnOffUpDown.On:
                case OnOffUpDown.Up:
                    _relayClosed[pole] = true;
                    _level[pole] = _level[pole] + step == 0 ? 100 : Math.Min(100, _level[pole] + step);
                    break;
                case OnOffUpDown.Off:
                    _level[pole] = Math.Max(0, _level[pole] - step);
                    _relayClosed[pole] = step > 0 && _level[pole] > 0;
                    break;
                default:
                    _level[pole] = Math.Max(1, _level[pole] - step);
                    break;
            }
            _exerted[pole] = true;
            return Ack(request);
        }

        /// <summary>
        /// A scene selector recalls the scene behind a button (0-based) and reads it from its first line.
        /// </summary>
        private SensorNetPacket RecallScene(SensorNetPacket request, int buttonIndex)
        {
            if (!_scenes.ContainsKey(buttonIndex))
            {
                return Nack(request);
            }
            _sceneReadLine[buttonIndex] = 0;
            return Ack(request);
        }

        /// <summary>
        /// Payload: the button (0-based), the sub-command, then the line; the line is added to the button's scene.
        /// </summary>
        private SensorNetPacket WriteSceneLine(SensorNetPacket request, byte[] payload)
        {
            if (payload.Length < 3 || payload[1] != 0)
            {
                return Nack(request);
            }
            if (!_scenes.TryGetValue(payload[0], out var lines))
            {
                _scenes[payload[0]] = lines = new List<byte[]>();
            }
            lines.Add(payload.Skip(2).ToArray());
            return Ack(request);
        }

        /// <summary>
        /// The CRC of the lines of a button's scene (big-endian after the subject); a button without a scene
        /// refuses.
        /// </summary>
        private SensorNetPacket ReadScene(SensorNetPacket request, int buttonIndex)
        {
            if (!_scenes.TryGetValue(buttonIndex, out var lines) || lines.Count == 0)
            {
                return Nack(request);
            }
            var crc = BitHelper.CalcCrc16(lines.SelectMany(l => l).ToArray(), 0x8005);
            return Ack(request, BitHelper.BigEndian.GetBytes(crc));
        }

        /// <summary>
        /// The next line of the scene being read: the button, the sub-command, then the line without its value
        /// length byte; after the last line the end of the scene, and reading starts over.
        /// </summary>
        private SensorNetPacket PollSceneLine(SensorNetPacket request, int buttonIndex)
        {
            if (!_scenes.TryGetValue(buttonIndex, out var lines))
            {
                return Nack(request);
            }
            _sceneReadLine.TryGetValue(buttonIndex, out var next);
            if (next >= lines.Count)
            {
                _sceneReadLine[buttonIndex] = 0;
                return Ack(request, new[] { (byte)buttonIndex, (byte)ZalviRen.nLight.SensorNet.Packets.Scenes.SceneSelectorSubCommand.EndOfScene, (byte)0 });
            }
            _sceneReadLine[buttonIndex] = next + 1;
            var line = lines[next];
            return Ack(request, new[] { (byte)buttonIndex, (byte)ZalviRen.nLight.SensorNet.Packets.Scenes.SceneSelectorSubCommand.SceneLine, line[0] }, line.Skip(2).ToArray());
        }

        private static string SceneFileName(int buttonId)
        {
            return $"scene{buttonId}.bin";
        }

        /// <summary>
        /// The files of a graphic wall pod. Payload: the command, then (for most) the file type and the file name
        /// padded to 12 bytes; reads and writes carry a big-endian offset instead.
        /// </summary>
        private SensorNetPacket FileOperation(SensorNetPacket request, byte[] payload)
        {
            var name = payload.Length >= 14 ? Encoding.UTF8.GetString(payload, 2, 12).TrimEnd('\0') : null;
            switch ((GfxCommand)payload[0])
            {
                case GfxCommand.FileOpenForRead:
                    _openFile = _files.ContainsKey(name) ? name : null;
                    return _openFile != null ? Ack(request) : Nack(request);
                case GfxCommand.FileSize:
                    return _files.TryGetValue(name, out var sized) ? Ack(request, BitHelper.BigEndian.GetBytes((uint)sized.Length)) : Nack(request);
                case GfxCommand.CloseFile:
                    _openFile = null;
                    return Ack(request);
                case GfxCommand.FileRead:
                    if (_openFile == null)
                    {
                        return Nack(request);
                    }
                    var content = _files[_openFile];
                    var offset = (int)BitHelper.BigEndian.ToUInt32(payload, 1);
                    return Ack(request, content.Skip(offset).Take(payload[5]).ToArray());
                case GfxCommand.CreateFile:
                    _createdFiles[payload[1]] = new KeyValuePair<string, List<byte>>(name, new List<byte>());
                    return Ack(request);
                case GfxCommand.FileWrite:
                    return WriteFile(request, payload);
                case GfxCommand.FileDelete:
                    _files.Remove(name);
                    return Ack(request);
                case GfxCommand.RefershShared:
                    return Ack(request);
                default:
                    return Nack(request);
            }
        }

        /// <summary>
        /// Payload: the command, the file type, a big-endian offset and the data, written into the file created of
        /// that type; the commit offset makes it the file of its name.
        /// </summary>
        private SensorNetPacket WriteFile(SensorNetPacket request, byte[] payload)
        {
            if (!_createdFiles.TryGetValue(payload[1], out var created))
            {
                return Nack(request);
            }
            var offset = BitHelper.BigEndian.ToUInt32(payload, 2);
            if (offset == CommitOffset)
            {
                _files[created.Key] = created.Value.ToArray();
                _createdFiles.Remove(payload[1]);
                return Ack(request);
            }
            var data = created.Value;
            for (var i = 6; i < payload.Length; i++)
            {
                var at = (int)offset + i - 6;
                while (data.Count <= at)
                {
                    data.Add(0);
                }
                data[at] = payload[i];
            }
            return Ack(request);
        }
    }
}
