/*
 * Describes where each nLight status value sits in a device's status payload, and turns decoded
 * values into derived ones. StatusFields lists fields by identifier, each with a byte offset
 * inside that identifier's block, a bit position, a bit length and a data type. GetDataLength
 * gives each block's size and GetSplit gives the label that separates repeated blocks. LegacyRules
 * instead places fields at absolute payload offsets, and each entry is guarded by a predicate over
 * named device flags, so the fields present depend on the device. Both tables are static and built
 * once at type initialization, and no method here changes them. GetVirtualStatusValues groups
 * decoded StatusValue objects by type and derives photocell inhibit, transition time and occupancy
 * values from them.
 */
using System;
using System.Collections.Generic;
using ZalviRen.Utils.Collections;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.nLight.SensorNet.Status
{ 
    /// <summary>
    /// Provides static access to a list of known status value fields from the nLight specification. 
    /// </summary>
    public static class StatusHelper
    {
        /// <summary>
        /// Built once at type initialization and shared by every lookup below. Field order matters
        /// because GetField returns the first entry whose type matches.
        /// </summary>
        internal static readonly List<StatusField> StatusFields = GetFields();
        /// <summary>
        /// Initialized after StatusFields in textual order. GetLegacyRules does not read
        /// StatusFields, so the order of these two lines carries no dependency.
        /// </summary>
        internal static readonly SchemeMaskFormatRuleProcessor<LegacyStatusField> LegacyRules = GetLegacyRules();
        
        /// <summary>
        /// Builds the layout table for older device types. Each entry pairs a status field with a
        /// predicate over the device's named flag values (d["PIR"], d["SCHEME"], d["MASK"] and so
        /// on). The entry applies only when its predicate holds for that device. The constructor
        /// arguments follow the StatusField order: identifier, type, display name, byte offset, bit
        /// position, bit length and data type. The last argument is the instance number (pole, port
        /// or scene), counted from 1. Offsets here reach 33, well beyond any block length in
        /// GetDataLength, so they are positions in the whole legacy payload rather than inside one
        /// block. Several entries share a type and instance but differ in offset and predicate.
        /// Each predicate must stay narrow enough that only one of them holds for a given device.
        /// </summary>
        private static SchemeMaskFormatRuleProcessor<LegacyStatusField> GetLegacyRules()
        {
               // The processor is filled in the order the rules are added and returned whole,
               // once, when LegacyRules is initialized. Entries are grouped by status type and,
               // within a group, by instance number, with scheme-specific alternatives placed next
               // to each other. Keeping fields apart depends entirely on the predicates, because
               // several offsets are reused. Byte 13, for instance, starts the pole 1 time delay,
               // the pole 1 tracked time delay, the NIOLED accumulated hours and the third scene
               // timer, each behind a different predicate. A new entry needs an offset that no
               // other entry whose predicate can hold for the same device already reads.
               var rulesProcessor = new SchemeMaskFormatRuleProcessor<LegacyStatusField>();

                // Occupancy activity bits are single flags in byte 0: bit 0 holds PIR activity and
                // bit 1 holds microphone activity. Each entry is present only when the device
                // reports that sensor.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.Pir,                       "PIR",                            0, 0,  1,  StatusDataType.UInt,    1), d => d["PIR"] == 1);
                // Unlike the PIR entry, which tests the PIR flag, this entry is gated on PDT. Its
                // bit length of 1 means the UInt value can only be 0 or 1. Both activity entries
                // exist for instance 1 only.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.Microphone,                "Microphone",                     0, 1,  1,  StatusDataType.UInt,    1), d => d["PDT"] == 1);
                // Pole 1's relay is the top bit of byte 1, and pole 2's relay is the next bit
                // down. Pole 2 additionally requires TWOPOLE, so single-pole relay devices expose
                // one relay state.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output,    StatusType.RelayState,                "Relay State",                    1, 7,  1,  StatusDataType.UInt,    1), d => d["RELAY"] == 1);
                // Pole 2 reads bit 6 of the same byte that holds pole 1 at bit 7. With byte 1
                // equal to 0xC0 both poles read 1. With 0x80, pole 1 reads 1 and pole 2 reads 0.
                // The low nibble of this byte is occupancy broadcast channel 1, so the relay bits
                // and that channel never overlap.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output,    StatusType.RelayState,                "Relay State",                    1, 6,  1,  StatusDataType.UInt,    2), d => d["RELAY"] == 1 && d["TWOPOLE"] == 1);
                // The inhibit timer needs a photocell plus one of the three flags DASH_P, INHIBIT
                // or DUO. The second pole's timer also needs TWOOUTS. Both are 16-bit TimeSpans
                // spanning two bytes, so pole 1 covers bytes 17-18 and pole 2 covers bytes 21-22.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Daylight,  StatusType.PhotocellInhibitTimer,     "Photocell Inhibit Timer",        17, 0,  16, StatusDataType.TimeSpan,1), d => d["PHOTOCELL"] == 1 && (d["DASH_P"] == 1 || d["INHIBIT"] == 1 || d["DUO"] == 1));
                // Pole 2's timer starts four bytes after pole 1's (21 versus 17). Bytes 19-20
                // between them are read as pole 1's occupancy tracking mask. The predicate is pole
                // 1's condition with TWOOUTS added, so a pole 2 inhibit timer can never appear
                // without a pole 1 timer.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Daylight,  StatusType.PhotocellInhibitTimer,     "Photocell Inhibit Timer",        21, 0,  16, StatusDataType.TimeSpan,2), d => d["PHOTOCELL"] == 1 && (d["DASH_P"] == 1 || d["INHIBIT"] == 1 || d["DUO"] == 1) && d["TWOOUTS"] == 1);
                // Measured light is a 16-bit value covering bytes 28-29. Any device with a
                // photocell reports it.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.LightLevel,StatusType.MeasuredLight,             "Measured Light Level",           28, 0,  16, StatusDataType.UInt,    1), d => d["PHOTOCELL"] == 1);
                
                // The dimming output byte moves with IO. With IO set it is byte 27, because byte
                // 26 holds the dimming input level (see the DimmingInput rule further down).
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output,    StatusType.DimmingOutput,             "Dimming Output Level",           27, 0,  8,  StatusDataType.Int,     1), d => d["IO"] == 1 && d["DIMMING"] == 1);
                // This applies to a dimming device that has neither IO, DUAL_DIM nor PANEL. It
                // describes the same field as the next entry. The two predicates split on DUAL_DIM
                // and PANEL, so for IO 0 and DIMMING 1 exactly one of them holds, and pole 1's dim
                // level is read from byte 26 either way.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output,    StatusType.DimmingOutput,             "Dimming Output Level",           26, 0,  8,  StatusDataType.Int,     1), d => d["IO"] == 0 && d["DIMMING"] == 1 && d["DUAL_DIM"] == 0 && d["PANEL"] == 0);
                // With DUAL_DIM or PANEL set, pole 1 stays at byte 26 and the following entry adds
                // pole 2 at byte 27. For example, IO 0, DIMMING 1 and PANEL 1 give two dimming
                // outputs, at bytes 26 and 27. IO 1 with DIMMING 1 gives a single output, at byte
                // 27.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output,    StatusType.DimmingOutput,             "Dimming Output Level",           26, 0,  8,  StatusDataType.Int,     1), d => d["IO"] == 0 && d["DIMMING"] == 1 && (d["DUAL_DIM"] == 1 || d["PANEL"] == 1));
                // Byte 27 is pole 2 here but pole 1 in the IO entry above. The IO flag keeps the
                // two apart, because this predicate needs IO 0 and that one needs IO 1.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output,    StatusType.DimmingOutput,             "Dimming Output Level",           27, 0,  8,  StatusDataType.Int,     2), d => d["IO"] == 0 && d["DIMMING"] == 1 && (d["DUAL_DIM"] == 1 || d["PANEL"] == 1));

                // Temperature sits in byte 17 for scheme 9 and in byte 30 for the listed other
                // schemes. Schemes missing from both lists have no temperature entry.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Temperature,StatusType.Temperature,               "Temperature",                    17, 0,  8,  StatusDataType.UInt,    1), d => d["SCHEME"] == 9);
                // Seven schemes share offset 30. With scheme 9 the temperature moves to byte 17,
                // which is also where pole 1's photocell inhibit timer starts. The two would
                // overlap only on a scheme 9 device that also meets the inhibit timer predicate.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Temperature,StatusType.Temperature,               "Temperature",                    30, 0,  8,  StatusDataType.UInt,    1), d => d["SCHEME"] == 2 || d["SCHEME"] == 3 || d["SCHEME"] == 4 || d["SCHEME"] == 6 || d["SCHEME"] == 8 || d["SCHEME"] == 10 || d["SCHEME"] == 11);
                
                // The time delay remaining is 16 bits per pole, in consecutive 2-byte slots: pole
                // 1 covers bytes 13-14 and pole 2 covers bytes 15-16. The tracked time delay
                // entries below reuse the same offsets. Their predicates require SENSOR == 0,
                // which keeps a device with no sensor from matching both.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.TimeDelay,                 "Time Delay Remaining",           13, 0,  16, StatusDataType.TimeSpan,1), d => d["PIR"] == 1);
                // Pole 2 is gated on TWOP, not on TWOPOLE, which the relay, state reason and
                // tracking entries use. For example, PIR 1 with TWOP 1 gives two time delays, at
                // bytes 13-14 and 15-16. PIR 1 alone gives only the first.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.TimeDelay,                 "Time Delay Remaining",           15, 0,  16, StatusDataType.TimeSpan,2), d => d["PIR"] == 1 && d["TWOP"] == 1);
                // This shares bytes 13-14 with the plain time delay above but reports them as an
                // OccupancyTracking value. GetVirtualStatusValues turns both TimeDelay and
                // TrackedTimeDelay values into Occupancy values, so a device matching both
                // predicates would yield two occupancy entries for pole 1.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.OccupancyTracking, StatusType.TrackedTimeDelay,  "Tracked Time Delay",             13, 0,  16, StatusDataType.TimeSpan,1), d => d["SENSOR"] == 0 && d["OUTPUTS"] == 1);
                // Pole 2 of the tracked delay needs TWOPOLE on top of pole 1's conditions. Pole 2
                // of the plain delay needs TWOP instead, so the two second poles can appear
                // independently of each other.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.OccupancyTracking, StatusType.TrackedTimeDelay,  "Tracked Time Delay",             15, 0,  16, StatusDataType.TimeSpan,2), d => d["SENSOR"] == 0 && d["OUTPUTS"] == 1 && d["TWOPOLE"] == 1);

                // For scheme 5, voltage is a 16-bit value at the start of the payload. Devices
                // with PP or NIOLED instead carry one voltage byte per port, in bytes 32 and 33.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Voltage,   StatusType.Voltage,                   "Voltage",                        0,  0,  16, StatusDataType.UInt,    1), d => d["SCHEME"] == 5);
                // Here each port's voltage is a single 8-bit byte, whereas scheme 5 reads one
                // 16-bit value from bytes 0-1. Byte 32 also carries failed packet count 7, and
                // byte 33 count 8, for scheme 5 with MASK 1. Those entries are kept apart from
                // these only by the PP and NIOLED flags against the scheme test.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Voltage,   StatusType.Voltage,                   "Voltage",                        32, 0,  8,  StatusDataType.UInt,    1), d => d["PP"] == 1 || d["NIOLED"] == 1);
                // Port 2 uses the same predicate as port 1, so a PP or NIOLED device always gets
                // both voltages or neither.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Voltage,   StatusType.Voltage,                   "Voltage",                        33, 0,  8,  StatusDataType.UInt,    2), d => d["PP"] == 1 || d["NIOLED"] == 1);
                
                // Scheme 5 reports active device counts, one byte per port starting at byte 2. The
                // number of ports depends on MASK. Ports 1-2 are always present, ports 3-4 appear
                // unless MASK is 5, and ports 5-8 appear only for MASK 1 or 2. For example, MASK 5
                // yields two counts (bytes 2-3) and MASK 1 yields eight (bytes 2-9).
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 2,  0,  8,  StatusDataType.UInt,    1), d => d["SCHEME"] == 5);
                // Ports 1 and 2 need only scheme 5, so every scheme 5 device reports at least two
                // active device counts, whatever its MASK.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 3,  0,  8,  StatusDataType.UInt,    2), d => d["SCHEME"] == 5);
                // The test is an inequality, so any MASK other than 5 keeps ports 3-4, including
                // values that no other rule names. MASK 3 or 4 stops after this pair, giving four
                // counts in bytes 2-5.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 4,  0,  8,  StatusDataType.UInt,    3), d => d["SCHEME"] == 5 && d["MASK"] != 5);
                // This uses the same predicate as port 3, so ports 3 and 4 always appear or
                // disappear together.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 5,  0,  8,  StatusDataType.UInt,    4), d => d["SCHEME"] == 5 && d["MASK"] != 5);

                // Ports 5-8 need MASK 1 or 2. With MASK 2, for example, a device has eight active
                // device counts and eight LED status bytes but no failed packet counts, because
                // those need MASK 1 or 3.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 6,  0,  8,  StatusDataType.UInt,    5), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 7,  0,  8,  StatusDataType.UInt,    6), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 8,  0,  8,  StatusDataType.UInt,    7), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));
                // Port 8 ends the run at byte 9, so bytes 2-9 hold the eight counts. Together with
                // the scheme 5 voltage at bytes 0-1, these entries use the first ten bytes of a
                // scheme 5 payload with no gap.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Port,      StatusType.DeviceCount,               "Active Devices",                 9,  0,  8,  StatusDataType.UInt,    8), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));

                // Failed packet counts are not contiguous. Ports 1-2 use bytes 16-17 and ports 3-8
                // use bytes 28-33. Ports 1-4 need MASK 1 or 3; ports 5-8 need MASK 1.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 16, 0,  8,  StatusDataType.UInt,    1), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 3));
                // Port 2 follows port 1 at byte 17 under the same predicate, so failed packet
                // counts for ports 1-2 come as a pair.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 17, 0,  8,  StatusDataType.UInt,    2), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 3));
                // Port 3 jumps from byte 17 to byte 28, so a port's byte cannot be computed from
                // its number across the whole range. Between the two runs, bytes 19-26 hold the
                // LED status bytes.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 28, 0,  8,  StatusDataType.UInt,    3), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 3));
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 29, 0,  8,  StatusDataType.UInt,    4), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 3));

                // Ports 5-8 need exactly MASK 1. So MASK 3 gets four failed counts (bytes 16, 17,
                // 28 and 29) and MASK 1 gets eight (adding 30-33).
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 30, 0,  8,  StatusDataType.UInt,    5), d => d["SCHEME"] == 5 && d["MASK"] == 1);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 31, 0,  8,  StatusDataType.UInt,    6), d => d["SCHEME"] == 5 && d["MASK"] == 1);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 32, 0,  8,  StatusDataType.UInt,    7), d => d["SCHEME"] == 5 && d["MASK"] == 1);
                // Byte 33 is the highest offset in the legacy table. Port 2's PP or NIOLED voltage
                // reads the same byte.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                 33, 0,  8,  StatusDataType.UInt,    8), d => d["SCHEME"] == 5 && d["MASK"] == 1);

                // Scene states are packed. Scheme 13 uses 2 bits per scene, four scenes per byte
                // from the high bits down: scenes 1-4 are in byte 10 at bits 6, 4, 2 and 0, and
                // scenes 5-8 are in byte 11. Scheme 9 uses 4 bits per scene: scenes 1-2 are in
                // byte 7 and scenes 3-4 in byte 8, high nibble first. The entries interleave the
                // two schemes by scene number. The NPODM* flags strip the higher scheme-9 scenes
                // from devices that have fewer of them.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    10, 6,  2,  StatusDataType.UInt,    1), d => d["SCHEME"] == 13);
                // Scheme 9 scene 1 is the high nibble of byte 7 (position 4, length 4), and scene
                // 2 is the low nibble. So byte 7 equal to 0x52 gives scene 1 the value 5 and scene
                // 2 the value 2.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    7,  4,  4,  StatusDataType.UInt,    1), d => d["SCHEME"] == 9 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0);
                // Scheme 13 scene 2 is bits 4-5 of byte 10. With byte 10 equal to 0x1B (binary
                // 00011011), scenes 1 to 4 read 0, 1, 2 and 3.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    10, 4,  2,  StatusDataType.UInt,    2), d => d["SCHEME"] == 13);
                // Scheme 9 scene 2 adds NPODM1S == 0 to scene 1's condition, so a device with
                // NPODM1S set reports only scene 1.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    7,  0,  4,  StatusDataType.UInt,    2), d => d["SCHEME"] == 9 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0 && d["NPODM1S"] == 0);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    10, 2,  2,  StatusDataType.UInt,    3), d => d["SCHEME"] == 13);
                // Scenes 3 and 4 also require NPODM2S == 0. For example, NPODM2S 1 with the other
                // three flags 0 yields scenes 1 and 2, all four flags 0 yields scenes 1 to 4, and
                // NPODM4P or NPODM4PDX set yields no scheme 9 scenes at all.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    8,  4,  4,  StatusDataType.UInt,    3), d => d["SCHEME"] == 9 && d["NPODM2S"] == 0 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0 && d["NPODM1S"] == 0);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    10, 0,  2,  StatusDataType.UInt,    4), d => d["SCHEME"] == 13);
                // Scheme 9 stops at scene 4, in the low nibble of byte 8. Scenes 5-8 below exist
                // only for scheme 13.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    8,  0,  4,  StatusDataType.UInt,    4), d => d["SCHEME"] == 9 && d["NPODM2S"] == 0 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0 && d["NPODM1S"] == 0);
                // Scheme 13 scenes 5-8 repeat the bit 6, 4, 2, 0 pattern one byte later. Scene n
                // therefore sits in byte 10 + (n-1)/4 at bit 6 - 2*((n-1) mod 4); scene 7, for
                // example, is byte 11, bit 2.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    11, 6,  2,  StatusDataType.UInt,    5), d => d["SCHEME"] == 13);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    11, 4,  2,  StatusDataType.UInt,    6), d => d["SCHEME"] == 13);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    11, 2,  2,  StatusDataType.UInt,    7), d => d["SCHEME"] == 13);
                // Scene 8 is the last scheme 13 scene. Scheme 13 has state entries only, because
                // every scene timer entry below requires scheme 9.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneState,                "Scene State",                    11, 0,  2,  StatusDataType.UInt,    8), d => d["SCHEME"] == 13);
                // The dimming input level occupies byte 26 whenever IO is set, which is why IO
                // devices place their dimming output at byte 27.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.InputLevel, StatusType.DimmingInput,             "Dimming Input Level",            26, 0,  8,  StatusDataType.UInt,    1), d => d["IO"] == 1);

                // LED status uses one byte per port in a contiguous run starting at byte 19 (ports
                // 1-8 map to bytes 19-26). Port availability follows the same MASK rules as the
                // active device counts.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     19, 0,  8,  StatusDataType.UInt,    1), d => d["SCHEME"] == 5 && d["MASK"] != 5);
                // Port 2's LED byte is 20, directly after port 1's, unlike the split runs of the
                // failed packet counts. The legacy LED status is a full byte, while LedBlinks in
                // the StatusFields PortErrors block is only the low nibble of its byte.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     20, 0,  8,  StatusDataType.UInt,    2), d => d["SCHEME"] == 5 && d["MASK"] != 5);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     21, 0,  8,  StatusDataType.UInt,    3), d => d["SCHEME"] == 5 && d["MASK"] != 5);
                // Ports 1-4 are present for any MASK except 5. For MASK 3, four LED bytes (19-22)
                // appear alongside four failed packet counts.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     22, 0,  8,  StatusDataType.UInt,    4), d => d["SCHEME"] == 5 && d["MASK"] != 5);

                // Ports 5-8 need MASK 1 or 2, the same as the active device counts. Byte 23 is
                // also where pole 2's occupancy tracking mask starts on TWOPOLE devices.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     23, 0,  8,  StatusDataType.UInt,    5), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     24, 0,  8,  StatusDataType.UInt,    6), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     25, 0,  8,  StatusDataType.UInt,    7), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));
                // Port 8's byte 26 is also the byte read by the dimming output entries for IO 0
                // and by the dimming input entry for IO 1.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                     26, 0,  8,  StatusDataType.UInt,    8), d => d["SCHEME"] == 5 && (d["MASK"] == 1 || d["MASK"] == 2));

                // Scene expiration timers are 16-bit values in consecutive 2-byte slots starting
                // at byte 9, so scene n starts at 9 + 2*(n-1). Their NPODM* conditions match those
                // on the scheme-9 scene state entries for the same scene number, so a scene's
                // state and its timer appear or disappear together.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneExpirationTime,       "Scene Expiration Timer",         9,  0,  16, StatusDataType.TimeSpan,1), d => d["SCHEME"] == 9 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0);
                // Scene 2's timer at bytes 11-12 follows scene 1's at bytes 9-10. It has the same
                // extra NPODM1S test as scene 2's state.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneExpirationTime,       "Scene Expiration Timer",         11, 0,  16, StatusDataType.TimeSpan,2), d => d["SCHEME"] == 9 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0 && d["NPODM1S"] == 0);
                // By 9 + 2*(3-1), scene 3's timer starts at byte 13 and runs through byte 14.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneExpirationTime,       "Scene Expiration Timer",         13, 0,  16, StatusDataType.TimeSpan,3), d => d["SCHEME"] == 9 && d["NPODM2S"] == 0 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0 && d["NPODM1S"] == 0);
                // Scene 4 ends at byte 16, so the four scheme 9 timers fill bytes 9-16 with no
                // gap.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Scene,     StatusType.SceneExpirationTime,       "Scene Expiration Timer",         15, 0,  16, StatusDataType.TimeSpan,4), d => d["SCHEME"] == 9 && d["NPODM2S"] == 0 && d["NPODM4P"] == 0 && d["NPODM4PDX"] == 0 && d["NPODM1S"] == 0);
                // For NIOLED devices, accumulated hours take a full 32 bits (bytes 13-16) and the
                // compensated output level takes 16 bits (bytes 28-29).
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.IO,        StatusType.AccumulatedHours,          "Accumulated Hours",              13, 0,  32, StatusDataType.UInt,    1), d => d["NIOLED"] == 1);
                // Hours at bytes 13-16 and the compensated level at bytes 28-29 are the same two
                // fields as the StatusFields IO block. There they sit at offsets 0 and 4 of a
                // 6-byte block.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.IO,        StatusType.CompensatedOutputLevel,    "Compensated Output Level",       28, 0,  16, StatusDataType.UInt,    1), d => d["NIOLED"] == 1);

                // The profile, scene and relay presence flags are bits 5, 4 and 3 of byte 0. They
                // are excluded for schemes 5 and 13 and for scene-scheme devices, whose byte 0 is
                // laid out differently (see the scheme 5 voltage entry).
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.SensorViewInfo, StatusType.ProfileActive,    "Profile Active",             0, 5,  1,  StatusDataType.Bool,    1), d => d["SCENESCHEME"] == 0 && d["SCHEME"] != 5 && d["SCHEME"] != 13);
                // In StatusFields the same two SensorViewInfo flags are bits 7 and 6 of their
                // block, not bits 5 and 4. The legacy table sets its own positions independently
                // of the block table.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.SensorViewInfo, StatusType.SceneActive,      "Scene Active",               0, 4,  1, StatusDataType.Bool,    1),   d => d["SCENESCHEME"] == 0 && d["SCHEME"] != 5 && d["SCHEME"] != 13);
                // RelayPresent belongs to the Pole identifier, although it sits in the same byte 0
                // as the SensorViewInfo flags. In the StatusFields Pole block it is bit 2. Only
                // pole 1 has a legacy entry.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Pole, StatusType.RelayPresent,               "Relay Present",              0, 3,  1, StatusDataType.Bool,    1),   d => d["SCENESCHEME"] == 0 && d["SCHEME"] != 5 && d["SCHEME"] != 13);

                // Both poles' state reasons share byte 25: pole 1 takes the high nibble and pole 2
                // the low nibble.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Pole, StatusType.StateReason,                "State Reason",               25, 4,  4, StatusDataType.UInt,    1), d => d["OUTPUTS"] == 1);
                // The two predicates are independent. Pole 1's state reason tests OUTPUTS and pole
                // 2's tests TWOPOLE, so each nibble appears on its own condition.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Pole, StatusType.StateReason,                "State Reason",               25, 0,  4, StatusDataType.UInt,    2), d => d["TWOPOLE"] == 1);
          
                // Tracking channel masks are 16 bits per pole. Occupancy masks sit at bytes 19-20
                // and 23-24, photocell masks at 5-6 and 7-8, and switch masks at 9-10 and 11-12.
                // Pole 1 needs OUTPUTS and pole 2 needs TWOPOLE.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.OccupancyTracking, StatusType.OccupancyTrackingChannels, "Occupancy Tracking Channels",19, 0, 16, StatusDataType.ChannelMask, 1), d => d["OUTPUTS"] == 1);
                // Pole 2's occupancy mask at bytes 23-24 sits four bytes after pole 1's. Bytes
                // 21-22 between them are pole 2's inhibit timer.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.OccupancyTracking, StatusType.OccupancyTrackingChannels, "Occupancy Tracking Channels",23, 0, 16, StatusDataType.ChannelMask, 2), d => d["TWOPOLE"] == 1);
                // Photocell and switch masks fall under the Output identifier here, as in the
                // StatusFields Output block, where they sit at offsets 1 and 3. The legacy offsets
                // step by two: photocell pole 1 at 5, photocell pole 2 at 7, switch pole 1 at 9
                // and switch pole 2 at 11.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output, StatusType.PhotocellTrackingChannels,  "Photocell Tracking Channels",       5,  0,  16, StatusDataType.ChannelMask, 1), d => d["OUTPUTS"] == 1);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output, StatusType.PhotocellTrackingChannels,  "Photocell Tracking Channels",       7,  0,  16, StatusDataType.ChannelMask, 2), d => d["TWOPOLE"] == 1);
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output, StatusType.SwitchTrackingChannels,     "Switch Tracking Channels",       9,  0,  16, StatusDataType.ChannelMask, 1), d => d["OUTPUTS"] == 1);
                // Switch pole 2 covers bytes 11-12 and ends just before the time delay that starts
                // at byte 13.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Output, StatusType.SwitchTrackingChannels,     "Switch Tracking Channels",       11, 0,  16, StatusDataType.ChannelMask, 2), d => d["TWOPOLE"] == 1);

                // Byte 31 holds the broadcast-enable bits, two per kind, from the high bit down:
                // occupancy in bits 5-4, photocell in bits 3-2 and switch in bits 1-0. The first
                // of each pair belongs to pole 1.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.BroadcastingOccupancy,     "Broadcasting Occupancy",         31, 5,  1,  StatusDataType.Bool,    1), d => d["PIR"] == 1);
                // Pole 2's broadcast bit is gated on TWOP, as pole 2's time delay is, rather than
                // on TWOPOLE.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.BroadcastingOccupancy,     "Broadcasting Occupancy",         31, 4,  1,  StatusDataType.Bool,    2), d => d["TWOP"] == 1);
                // Broadcast channels are 4-bit values packed across bytes 1-4: occupancy 1 in the
                // low nibble of byte 1, occupancy 2 in the high nibble of byte 2, photocell 1 in
                // the low nibble of byte 2, photocell 2 in the high nibble of byte 3, switch 1 in
                // the low nibble of byte 3, and switch 2 in the high nibble of byte 4.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.OccupancyBroadcastChannel, "Occupancy Broadcasting Channel",   1,  0,  4,  StatusDataType.Channel, 1), d => d["PIR"] == 1);
                // Occupancy channel 1 is bits 0-3 of byte 1, below the relay bits 7 and 6 of that
                // byte. Channel 2 is bits 4-7 of byte 2. A 4-bit channel ranges from 0 to 15.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Occupancy, StatusType.OccupancyBroadcastChannel, "Occupancy Broadcasting Channel",   2,  4,  4,  StatusDataType.Channel, 2), d => d["TWOP"] == 1);
                // Pole 1's photocell broadcast bit needs a photocell or IO. IO alone is enough, so
                // an IO device without a photocell still reports this bit and the matching
                // channel.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Daylight,  StatusType.BroadcastingPhotocell,     "Broadcasting Photocell",         31, 3,  1,  StatusDataType.Bool,    1), d => d["PHOTOCELL"] == 1 || d["IO"] == 1);
                // In C#, && binds tighter than ||, so this predicate reads (PHOTOCELL 1 and
                // TWOOUTS 1) or DUO 1. A DUO device therefore gets pole 2's bit even without a
                // photocell.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Daylight,  StatusType.BroadcastingPhotocell,     "Broadcasting Photocell",         31, 2,  1,  StatusDataType.Bool,    2), d => d["PHOTOCELL"] == 1 && d["TWOOUTS"] == 1 || d["DUO"] == 1);
                // Photocell channel 1 is the low nibble of byte 2, which it shares with occupancy
                // channel 2 in the high nibble.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Daylight,  StatusType.PhotocellBroadcastChannel, "Photocell Broadcasting Channel",   2,  0,  4,  StatusDataType.Channel, 1), d => d["PHOTOCELL"] == 1 || d["IO"] == 1);
                // The grouping is the same as for the broadcast bit above: (PHOTOCELL and TWOOUTS)
                // or DUO. For example, DUO 1 with PHOTOCELL 0 gives pole 2 a photocell channel but
                // no pole 2 inhibit timer, because those entries require PHOTOCELL.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Daylight,  StatusType.PhotocellBroadcastChannel, "Photocell Broadcasting Channel",   3,  4,  4,  StatusDataType.Channel, 2), d => d["PHOTOCELL"] == 1 && d["TWOOUTS"] == 1 || d["DUO"] == 1);
                // The second switch broadcast bit and channel apply to devices with either two
                // outputs or MLOABLE. Both still require SWBROADCASTER.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Switch,    StatusType.BroadcastingSwitch,        "Broadcasting Switch",            31, 1,  1,  StatusDataType.Bool,    1), d => d["SWBROADCASTER"] == 1);
                // Pole 2 accepts either TWOOUTS or MLOABLE. The parentheses make SWBROADCASTER
                // required in both cases.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Switch,    StatusType.BroadcastingSwitch,        "Broadcasting Switch",            31, 0,  1,  StatusDataType.Bool,    2), d => (d["TWOOUTS"] == 1 || d["MLOABLE"] == 1) && d["SWBROADCASTER"] == 1);
                // Switch channel 1 is the low nibble of byte 3, which it shares with photocell
                // channel 2 in the high nibble.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Switch,    StatusType.SwitchBroadcastChannel,    "Switch Broadcasting Channel",    3,  0,  4,  StatusDataType.Channel, 1), d => d["SWBROADCASTER"] == 1);
                // Switch channel 2 is the high nibble of byte 4, the last of the packed broadcast
                // channels.
                rulesProcessor.Add(new LegacyStatusField(StatusIdentifier.Switch,    StatusType.SwitchBroadcastChannel,    "Switch Broadcasting Channel",    4,  4,  4,  StatusDataType.Channel, 2), d => (d["TWOOUTS"] == 1 || d["MLOABLE"] == 1) && d["SWBROADCASTER"] == 1);

                // The processor is returned with all rules already added. The static LegacyRules
                // field keeps this one instance for the life of the type.
                return rulesProcessor;
        }

        /// <summary>
        /// Gets whether or not the status identifier is known.
        /// </summary>
        /// <param name="identifier">The status identifier to check.</param>
        /// <returns>Whether or not the status identifier is known.</returns>
        public static bool IsKnownIdentifier(StatusIdentifier identifier)
        {
            // True when at least one entry in StatusFields has this identifier. An identifier that
            // GetDataLength and GetSplit handle but that has no field entries (such as
            // VirtualWallPod) returns false here.
            return StatusFields.Exists(s => s.Identifier == identifier);
        }

        /// <summary>
        /// Gets the status fields for the provided status identifier.
        /// </summary>
        /// <param name="identifier">The status identifier to retrieve the fields for.</param>
        /// <returns>The status fields for the provided status identifier.</returns>
        public static List<StatusField> GetFields(StatusIdentifier identifier)
        {
            // Returns a new list in table order, which may be empty. Callers may change the
            // returned list without affecting StatusFields.
            return StatusFields.FindAll(s => s.Identifier == identifier);
        }

        /// <summary>
        /// Gets the status field for the provided status type.
        /// </summary>
        /// <param name="type">The status type to retrieve the field for.</param>
        /// <returns>The status fields for the provided status type.</returns>
        public static StatusField GetField(StatusType type)
        {
            // Returns the first matching entry, or null when no entry has this type. Several types
            // appear under more than one identifier (RelayState under Output and OutputNoLocal,
            // TrueDimLevel, LedcodeSetPoint, DeviceCount, Address). For those, the entry listed
            // earliest wins.
            return StatusFields.Find(s => s.Type == type);
        }

        /// <summary>
        /// Virtual status values are calculated values based on a specific <see cref="StatusIdentifier"/>.
        /// </summary>
        /// <param name="collection">The collection of <see cref="StatusValue"/> objects to build the virtual status values.</param>
        /// <returns>The collection of calculated values</returns>
        public static List<VirtualStatusValue> GetVirtualStatusValues(IEnumerable<StatusValue> collection)
        {
            // Derived values are emitted in a fixed order: inhibit and transition values per
            // inhibit timer, then occupancy values from time delays, then from tracked time
            // delays.
            var result = new List<VirtualStatusValue>();
            // Indexing a missing type creates an empty collection, so the lookups below need no
            // presence checks. A device that reports no inhibit timers simply skips the first
            // loop.
            var dictionary = new DefaultDictionary<StatusType, StatusValueCollection>(() => new StatusValueCollection());

            // The input is enumerated once. An empty collection leaves every lookup below empty,
            // so the method returns an empty list.
            foreach (var value in collection)
            {
                // Values are grouped by type only. Several poles of the same type land in one
                // collection and are told apart by PoleNumber.
                dictionary[value.Type].Add(value);
            }

            // Iteration is driven by inhibit timers. A non-inhibit timer without an inhibit timer
            // on the same pole produces no derived value.
            foreach (var inhibitTimer in dictionary[StatusType.PhotocellInhibitTimer])
            {
                // The inhibit timer's TimeSpan is read once and used only for the transition
                // comparison. The PhotocellInhibit entry below wraps the StatusValue itself.
                var inhibitTimerValue = inhibitTimer.GetValueTimeSpan();

                // Every inhibit timer yields a PhotocellInhibit value, even one at zero. The
                // number of PhotocellInhibit results therefore equals the number of inhibit timers
                // in the input.
                result.Add(new VirtualStatusValue(VirtualStatusType.PhotocellInhibit, inhibitTimer));

                // Matches by pole, so pole 2's inhibit timer pairs only with pole 2's non-inhibit
                // timer. If the same pole appears twice, the first value wins.
                var nonInhibitTimer = dictionary[StatusType.PhotocellNonInhibitTimer].Find(i => i.PoleNumber == inhibitTimer.PoleNumber);
                // A missing non-inhibit timer counts as zero, so the transition time falls back to
                // the inhibit timer alone.
                var nonInhibitTimerValue = nonInhibitTimer != null ? nonInhibitTimer.GetValueTimeSpan() : TimeSpan.Zero;
                
                // The transition time is the longer of the two timers. For example, inhibit
                // 00:00:30 and non-inhibit 00:01:30 give 90 seconds.
                var actualTransitionTimerValue = (new[] {inhibitTimerValue, nonInhibitTimerValue}).Max();

                // A transition value is emitted only when at least one timer is running. When both
                // are zero, only the PhotocellInhibit value is added for that pole.
                if (actualTransitionTimerValue > TimeSpan.Zero)
                {
                    // The cast to int drops fractional seconds, so 90.8 s is stored as 90.
                    result.Add(new VirtualStatusValue(VirtualStatusType.TransitionTime, inhibitTimer, (int)actualTransitionTimerValue.TotalSeconds));
                }
            }

            // Both plain and tracked time delays map to Occupancy, so consumers cannot tell them
            // apart by virtual type alone.
            Func<StatusValue, VirtualStatusValue> convert = v => new VirtualStatusValue(VirtualStatusType.Occupancy, v);

            // Plain time delays come after all photocell-derived values, converted one for one in
            // the order they were grouped.
            result.AddRange(dictionary[StatusType.TimeDelay].ConvertAll(convert));
            // Tracked time delays come last, also one occupancy value per input value.
            result.AddRange(dictionary[StatusType.TrackedTimeDelay].ConvertAll(convert));            

            // The list can hold inhibit, transition and occupancy values for the same pole.
            // Consumers tell them apart by VirtualStatusType and by the StatusValue each one
            // wraps.
            return result;
        }
        
        /// <summary>
        /// Each entry gives identifier, type, display name, byte offset within the identifier's
        /// block, bit position, bit length, data type and flags. A bit position of 7 with length 1
        /// is the top bit of its byte. Position 0 with length 7 covers the low seven bits, so
        /// Output byte 0 splits into the state bit and a 0-127 dim level. A 16- or 32-bit field
        /// starting at offset n covers n..n+1 or n..n+3. The last byte any field reaches, plus one,
        /// must not exceed GetDataLength for its identifier. For example, Occupancy's TimeDelay at
        /// offset 1 with 16 bits ends at byte 2, giving length 3. Bit positions can exceed 7, as in
        /// PhaseCutDimmingFault (bits 9-12 over a 2-byte block), so positions count across the
        /// whole field rather than within one byte. Debug-flagged entries are marked
        /// StatusFieldFlags.Debug, unlike the rest.
        /// </summary>
        private static List<StatusField> GetFields()
        {
            // A fresh list is built for the one call made by the StatusFields initializer. Some
            // status types repeat: StatusType.NA covers the VLPStatus and PanelMaster entries,
            // Address repeats across ArpAddressingDebug including the two Locked bits, and RgbID
            // covers the Red, Blue and Green bytes at offsets 0, 1 and 2. GetField returns only
            // the first such entry, so NA gives the VLP command entry and RgbID gives Red. In
            // BTStatus, LastPacketStatus (bits 3-4) covers the same bits as the ACK and NACK
            // flags, so ACK alone reads 1 and NACK alone reads 2.
            return new List<StatusField>
            {
                new StatusField(StatusIdentifier.Bridge, StatusType.BridgeOutboundPacketPending, "Packet pending",                                          0, 7, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Bridge, StatusType.UsurpControl,                "Request to take over polling",                             0, 6, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Bridge, StatusType.MetadataPending,             "Metadata pending",                                         0, 5, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Bridge, StatusType.PacketBusy,                  "Not ready for regular packet",                             0, 4, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Bridge, StatusType.BridgeBroadcastPacketPending, "Broadcast packet pending",                                 0, 3, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Bridge, StatusType.BridgeNotDiscoveredYet,      "Bridge not discovered",                                    0, 2, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Bridge, StatusType.BridgeStatusPending,         "Additional status packet pending",                         0, 1, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Bridge, StatusType.BroadcastBusy,               "Not ready for broadcast packet",                           0, 0, 1, StatusDataType.Bool, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.System, StatusType.OutboundPacketPending,       "Regular Packet Pending",                                   0, 7, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.System, StatusType.TimeDelayChanged,            "Time Delay Changed",                                       0, 6, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.System, StatusType.GlobalBroadcastPacketPending,"Global Broadcast Packet Pending",                          0, 3, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.System, StatusType.ButtonPress,                 "Button Press",                                             0, 2, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.System, StatusType.RelayThrow,                  "Relay Throw",                                              0, 1, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.System, StatusType.StatusPacketPending,         "Additional Status Packet Pending",                         0, 0, 1, StatusDataType.Bool, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.Output,    StatusType.RelayState,               "State",                                                    0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Output,    StatusType.DimmingOutput,            "Dim Level",                                                0, 0, 7,  StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Output,    StatusType.PhotocellTrackingChannels,"Photocell Tracking Channels",                              1, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None),    
                new StatusField(StatusIdentifier.Output,    StatusType.SwitchTrackingChannels,   "Switch Tracking Channels",                                 3, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None),    
                
                         
                new StatusField(StatusIdentifier.Occupancy, StatusType.BroadcastingOccupancy,    "Occupancy Broadcast Enabled",                              0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Occupancy, StatusType.Pir,                      "PIR Activity",                                             0, 6, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Occupancy, StatusType.Microphone,               "Mic Activity",                                             0, 5, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Occupancy, StatusType.MicPresent,               "Mic Present (for SensorView only)",                        0, 4, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Occupancy, StatusType.OccupancyBroadcastChannel,"Occupancy Broadcast Channel",                              0, 0, 4,  StatusDataType.Channel, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Occupancy, StatusType.TimeDelay,                "Time Delay Timer",                                         1, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.Daylight,  StatusType.PhotocellBroadcastChannel,"Photocell Broadcast Channel",                              0, 4, 4,  StatusDataType.Channel, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Daylight,  StatusType.FollowDimLevelActive,     "Follow Photocell Level Active",                            0, 3, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Daylight,  StatusType.BroadcastingPhotocell,    "Photocell Broadcast Enabled",                              0, 2, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Daylight,  StatusType.BroadcastingOnOffPhotocell,"On/Off Photocell Enabled",                                  0, 1, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Daylight,  StatusType.FollowDimLevel,           "Follow Photocell Level",                                   1, 0, 16, StatusDataType.Int, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Daylight,  StatusType.PhotocellInhibitTimer,    "Photocell Inhibit Timer",                                  3, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.Switch,    StatusType.SwitchOn,                 "Exert Switch On",                                          0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Switch,    StatusType.SwitchOff,                "Exert Switch Off",                                         0, 6, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Switch,    StatusType.GoToDim,                  "Exert Absolute Dim Level",                                 0, 5, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Switch,    StatusType.BroadcastingSwitch,       "Switch Broadcast Enabled",                                 0, 4, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Switch,    StatusType.SwitchBroadcastChannel,   "Switch Broadcast Channel",                                 0, 0, 4,  StatusDataType.Channel, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Switch,    StatusType.DimmingChange,            "Dimming Change/Abs Dim Level",                             1, 0, 8,  StatusDataType.Int, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.Temperature,StatusType.Temperature,             "Temperature",                                              0, 0, 8,  StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LightLevel,StatusType.MeasuredLight,            "Measured Light Level",                                     0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.NonInhibit,StatusType.PhotocellNonInhibitTimer, "Photocell Non-Inhibit Timer",                             0, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.OccupancyTracking, StatusType.OccupancyTrackingChannels,"Occupancy Tracking Channels",                      0, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None),    
                new StatusField(StatusIdentifier.OccupancyTracking, StatusType.TrackedTimeDelay,     "Tracked Occupancy Timer",                              2, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.InputLevel,StatusType.DimmingInput,             "Input Dim level",                                          0, 0, 8,  StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.SensorViewInfo, StatusType.ProfileActive,       "Profile Active",                                           0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.SensorViewInfo, StatusType.SceneActive,         "Scene Active",                                             0, 6, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Voltage,   StatusType.VoltageTooLow,            "Voltage Too Low",                                          0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Voltage,   StatusType.Voltage,                  "Voltage",                                                  0, 0, 7,  StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.IO,        StatusType.AccumulatedHours,         "Accumulated Hours",                                        0, 0, 32, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.IO,        StatusType.CompensatedOutputLevel,   "Compensated Output Level",                                 4, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                                
                new StatusField(StatusIdentifier.Scene,     StatusType.SceneState,               "Scene Status",                                             0, 4, 4,  StatusDataType.UInt, StatusFieldFlags.None),  
                new StatusField(StatusIdentifier.Scene,     StatusType.SceneExpirationTime,      "Scene Expiration Time",                                    1, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),                                            
                new StatusField(StatusIdentifier.Port,      StatusType.DeviceCount,              "Active Devices",                                           0, 0, 8,  StatusDataType.UInt, StatusFieldFlags.None),
              
                new StatusField(StatusIdentifier.Pole,      StatusType.StateReason,              "Pole State Reason",                                        0, 4, 4,  StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Pole,      StatusType.HasDimming,               "Dimming Output Present",                                   0, 3, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.Pole,      StatusType.RelayPresent,             "Relay Output Present",                                     0, 2, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DualDimLevel,StatusType.DualDimLevel,           "Dual Dim Level",                                           0, 0, 8,  StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.PortErrors,StatusType.FailedPackets,            "Failed Packets",                                           0, 4, 4,  StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PortErrors,StatusType.LedBlinks,                "LED Status",                                               0, 0, 4,  StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PortErrors,StatusType.Retries,                  "Packet Retries",                                           1, 0, 8,  StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.WifiRssi,  StatusType.WifiRssi,                 "RSSI",                                                     0, 0, 8,  StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.LouverCommand,StatusType.LouverBroadcastChannel,"Louver Broadcast Channel",                                 0, 4, 4,  StatusDataType.Channel, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverCommand,StatusType.BroadcastingLouver,    "Louver Broadcast Enabled",                                 0, 3, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverCommand,StatusType.LouverCommandSwitch,   "Louver Command Switch",                                    0, 2, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverCommand,StatusType.LouverCommandOpen,     "Louver Command Open",                                      0, 1, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverCommand,StatusType.LouverCommandClose,    "Louver Command Close",                                     0, 0, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverState,StatusType.LouverFullyOpen,         "Louver Fully Open",                                        0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverState,StatusType.LouverFullyClosed,       "Louver Fully Closed",                                      0, 6, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverState, StatusType.LouverTrackingChannels, "Louver Tracking Channels",                                  1, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LouverState, StatusType.LouverPosition,         "Louver Position",                                          3, 0, 8,  StatusDataType.Int, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.FootCandleInfo, StatusType.FootCandleSetpoint,  "Setpoint",                                                 0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.FootCandleInfo, StatusType.ModifiedLightLevel,  "Modified Light Level",                                     2, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.FootCandleInfo, StatusType.ArtificialContribution,"Artificial Contribution",                                4, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.FootCandleInfo, StatusType.SunlightContribution,"Sunlight Contribution",                                    6, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PowerSense,     StatusType.SensedPower,         "Sensed Power",                                             0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.DrataVia,      StatusType.DrataViaState,      "HD State",                                                 0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DrataVia,      StatusType.DrataViaIdNumber,   "HD ID Number",                                             0, 0, 7,  StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DrataVia,      StatusType.DrataViaSensedPower,"HD Sensed Power",                                          1, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.DrataViaSender,StatusType.ExertingSwitchOn,    "Exerting Switch On",                                       0, 7, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DrataViaSender,StatusType.SendIdNumber,        "Send ID Number",                                           0, 0, 7, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DrataViaSender,StatusType.ExertingSwitchOff,   "Exerting Switch Off",                                      1, 0, 1, StatusDataType.Bool, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.VoltageData,StatusType.VoltageSenseDataBits,    "Voltage Sense Data Bits",                                  0, 0, 32, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.VoltageData,StatusType.VoltageIs277,            "Voltage is 277VAC",                                        4, 0, 1, StatusDataType.Bool, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.PsenseBits,StatusType.PsenseADCbits,            "Psense ADC bits",                                          0, 0, 16, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.PsenseBits,StatusType.CalPulse120,              "Cal Pulse 120",                                            2, 0, 32, StatusDataType.UInt, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.DimOutputInfo,StatusType.TrueDimLevel,          "Unscaled Dim Level",                                       0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DimOutputInfo,StatusType.ActualVoltageOutput,   "Actual Voltage Output",                                    2, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.DimOutputInfoPcd,StatusType.TrueDimLevel,       "True Dim Level",                                           0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DimOutputInfoPcd,StatusType.ActualVoltageOutputPcd,"Actual Voltage Output",                                  2, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.LedcodeDebug,StatusType.LedcodeWriteFlags,      "Write Flags",                                              0, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.LedcodeDebug,StatusType.LedcodeReadFlags,       "Read Flags",                                               1, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.LedcodeDebug,StatusType.LedcodeResponseError,   "Response Error",                                           2, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.LedcodeDebug,StatusType.LedcodeCommErrors,      "Driver Comm Errors",                                       3, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.LedcodeDebug,StatusType.LedcodeDimCurve,        "Dim curve",                                                4, 3, 1, StatusDataType.Bool, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.LedcodeDebug,StatusType.LedcodeFadeTime,        "Fade Time",                                                4, 2, 1, StatusDataType.Bool, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.LedcodeDebug,StatusType.LedcodeFastFadeTime,    "Fast Fade Time",                                           4, 1, 1, StatusDataType.Bool, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.LedcodeStatus,StatusType.LedcodeOutputPowerIndication,"Output Power Indication",                            0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeStatus,StatusType.LedcodeSetPoint,       "Internal Set-point",                                       2, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeStatus,StatusType.LedcodeActualLevel,    "Actual Level",                                             3, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeStatus,StatusType.LedcodeOutputSetPointPercent, "Output Set-point Percent",                            4, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeStatus,StatusType.LedcodeInternalTemperature,"Driver Temperature",                                      6, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeStatus,StatusType.LedcodeOpenError,      "Open error",                                               7, 7, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeStatus,StatusType.LedcodeShortError,     "Short error",                                              7, 6, 1, StatusDataType.Bool, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeFullLedCurrent,   "Full LED current",                                         0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeMinimumLevel,     "Minimum Level",                                            2, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeProductID,        "Product ID",                                               3, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeOemID,            "OEM ID",                                                   4, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeFoldbackScale,    "Temperature Issue",                                        5, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeSystemFailureLevel,"System Failure Level",                                    6, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodePowerOnLevel,     "Power On Level",                                           7, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeDriverVersionMajor,"Driver version major",                                    8, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.LedcodeData,StatusType.LedcodeDriverVersionMinor,"Driver version minor",                                    9, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.BTStatus,StatusType.BLEMasterConnected,         "BLE Master is connected",                                  0, 0, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.BTStatus,StatusType.SelfTestOK,                 "Self test passed",                                         0, 1, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.BTStatus,StatusType.DiscoveryInProgress,        "Zone  discovery in progress",                              0, 2, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.BTStatus,StatusType.BLEPacketACK,               "Packet received, DEST address OK",                         0, 3, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.BTStatus,StatusType.BLEPacketNACK,              "Packet recevied, DEST address unknown, or discovery in progress",0, 4, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.BTStatus,StatusType.BLEMasterAuthenticated,     "Connected BLE master is authenticated",                    0, 5, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.BTStatus,StatusType.LastPacketStatus,           "Last packet status (1 ACK, 2 NACK)",                       0, 3, 2, StatusDataType.UInt, StatusFieldFlags.None),
                
                new StatusField(StatusIdentifier.VLPStatus,StatusType.NA,                        "VLP command was received",                                 0, 0, 1, StatusDataType.Bool, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.VLPStatus,StatusType.NA,                        "VLP locked",                                               0, 1, 1, StatusDataType.Bool, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.BTErrorCount,StatusType.BLEErrorCount,          "BLE Error Count",                                          0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.AirCoverData,StatusType.AirCoverRoomID,         "AirCover RoomID Hash",                                     0, 0, 32, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.ColorTemperaturStatus,StatusType.ColorTemperaturePercent,"Color Temperature Percent",                         0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.ColorTemperaturStatus,StatusType.ColorTemperatureSwitchTracking,"Color Temperature Switch Tracking Channel",1, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.RelayConfig,StatusType.RelayJumper1_2,          "Relays 1-2 tied together",                                 0, 0, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RelayConfig,StatusType.RelayJumper2_3,          "Relays 2-3 tied together",                                 0, 1, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RelayConfig,StatusType.RelayJumper3_4,          "Relays 3-4 tied together",                                 0, 2, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RelayConfig,StatusType.RelayJumper4_5,          "Relays 4-5 tied together",                                 0, 3, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RelayConfig,StatusType.RelayJumper5_6,          "Relays 5-6 tied together",                                 0, 4, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RelayConfig,StatusType.RelayJumper6_7,          "Relays 6-7 tied together",                                 0, 5, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RelayConfig,StatusType.RelayJumper7_8,          "Relays 7-8 tied together",                                 0, 6, 1, StatusDataType.Bool, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.FPCUnit,    StatusType.Fpc_serial_number,       "FPC serial number",                                        0, 0, 32, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.FPCUnit,    StatusType.Inhibit_count,           "Inhibit count",                                            4, 0, 8,  StatusDataType.UInt, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.PanelMaster,StatusType.NA,                      "Device is panel master",                                   0, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.ColorAccentStatus, StatusType.ColorNumberPercent, "Color Number Percent",                                    0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.ColorAccentStatus, StatusType.ColorNumberSwitchTracking,"Color Number Switch Tracking Channel",           1, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.GrayScaleStatus, StatusType.GrayscaleSpeedPercent, "Grayscale Speed Percent",                               0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.GrayScaleStatus, StatusType.GrayscaleSpeedSwitchTracking,"Grayscale Speed Switch Tracking Channel",          1, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.RubiksContrastExert, StatusType.ContrastExert,  "Exerting rubiks contrast level",                             0, 0, 1, StatusDataType.Bool, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.RubiksContrastExert, StatusType.ContrastExertLevel,"Rubiks exert contrast level",                             1, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.RubiksContrastLevel, StatusType.ContrastLevel,  "Rubiks contrast level reading",                              0, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),

                new StatusField(StatusIdentifier.AltLedcodeStatus,StatusType.LedcodeSetPoint,    "Internal Set-point",                                       0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.AltLedcodeStatus,StatusType.LedcodeActualLevel, "Actual Level",                                             1, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.AltLedcodeStatus,StatusType.LedcodeOutputSetPointPercent, "Output Set-point Percent",                         2, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.AltLedcodeStatus,StatusType.LedcodeInternalTemperature,"Driver Temperature",                                   4, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.DeviceCount,StatusType.DeviceCount,             "Device count",                                             0, 0, 16, StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.OutputNoLocal,StatusType.RelayState,            "State",                                                    0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OutputNoLocal,StatusType.DimmingOutput,         "Dim Level",                                                0, 0, 7,  StatusDataType.UInt, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.OccupancyNoLocal,StatusType.BroadcastingOccupancy,"Occupancy Broadcast Enabled",                               0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyNoLocal,StatusType.Pir,                "PIR Activity",                                             0, 6, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyNoLocal,StatusType.Microphone,                "Mic Activity",                                             0, 5, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyNoLocal,StatusType.MicPresent,         "Mic Present (for SensorView only)",                        0, 4, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyNoLocal,StatusType.TimeDelay,          "Time Delay Timer",                                         1, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.DaylightNoLocal, StatusType.FollowDimLevelActive,"Follow Photocell Level Active",                            0, 3, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DaylightNoLocal, StatusType.BroadcastingPhotocell,"Photocell Broadcast Enabled",                              0, 2, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DaylightNoLocal, StatusType.BroadcastingOnOffPhotocell,  "On/Off Photocell Enabled",                           0, 1, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DaylightNoLocal, StatusType.FollowDimLevel,     "Follow Photocell Level",                                   1, 0, 16, StatusDataType.Int, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DaylightNoLocal, StatusType.PhotocellInhibitTimer,"Photocell Inhibit Timer",                                 3, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),

                new StatusField(StatusIdentifier.OccupancyTrackingNoLocal,StatusType.TrackedTimeDelay, "Tracked Occupancy Timer",                              0, 0, 16, StatusDataType.TimeSpan, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PirMaxId, StatusType.MaxPirReading,             "Max Pir Reading",                                          0, 0, 16, StatusDataType.Int, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyDaylightSensor, StatusType.OccDaylightSensorOnlineState,"Occupancy/Daylight Sensor",               0, 0, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.BatteryLevel, StatusType.BatteryRemainingLevel,"remaining Battery level (4. >75%, 3. 75-50%, 2. 50-25%, 1. <25%, 0. <1%)",0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.DiscoveryStatus, StatusType.DiscoveryState,     "Status of Dali Discovery",                                 0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RepeaterStatus, StatusType.DaughterCount,       "Daughter count of repeater device",                        0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RepeaterStatus, StatusType.Repeater,            "Device Repeater or not",                                   1, 7, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RepeaterStatus, StatusType.IntraGroupRepeater,  "Device intra-group repeater or not",                      1, 6, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RepeaterStatus, StatusType.HopLayer,            "Hop layer of device",                                      1, 0, 4, StatusDataType.UInt, StatusFieldFlags.None),
               
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Addresss",                                                 0, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Addresss",                                                 1, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Addresss",                                                 2, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Addresss",                                                 3, 0, 8, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.SN,              "SN",                                                       4, 0, 32, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Locked",                                                   8, 0, 1, StatusDataType.Bool, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Locked",                                                   8, 1, 1, StatusDataType.Bool, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Addresss",                                                 9, 0, 16, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.ArpAddressingDebug, StatusType.Address,         "Addresss",                                                 11, 0, 16, StatusDataType.UInt, StatusFieldFlags.Debug),
                new StatusField(StatusIdentifier.PowerSenseRational, StatusType.SensedPowerRational,"Sensed Power",                                          0, 0, 16, StatusDataType.Float, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PhaseCutDimmingFault, StatusType.PhaseCutError, "Phase Cut Setting mismatch was detected",                  0, 12, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PhaseCutDimmingFault, StatusType.InputVoltageError,"AC input power fluctuation",                            0, 11, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PhaseCutDimmingFault, StatusType.CurrentError,  "Current of dimming output exceeds nominal limit",           0, 10, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PhaseCutDimmingFault, StatusType.TemperatureError,"Temperature exceeds nominal limit",                        0, 9, 1, StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.PhaseCutDimmingFault, StatusType.ActualVoltageOutputPcd,"Target Voltage Output  PCD",                         0, 0, 9, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RgbColor, StatusType.RgbID,                     "Red",                                                      0, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RgbColor, StatusType.RgbID,                     "Blue",                                                     1, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.RgbColor, StatusType.RgbID,                     "Green",                                                    2, 0, 8, StatusDataType.UInt, StatusFieldFlags.None),
                            
                new StatusField(StatusIdentifier.OccupancyNoTimer,StatusType.BroadcastingOccupancyNoTimer,"Occupancy Broadcast Enabled",                        0, 7, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyNoTimer,StatusType.PirNoTimer,         "PIR Activity",                                             0, 6, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyNoTimer,StatusType.MicrophoneNoTimer,  "Mic Activity",                                             0, 5, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyNoTimer,StatusType.MicPresentNoTimer,  "Mic Present (for SensorView only)",                        0, 4, 1,  StatusDataType.Bool, StatusFieldFlags.None),                                
                new StatusField(StatusIdentifier.OccupancyNoTimer,StatusType.OccupancyBroadcastChannelNoTimer,"Occupancy Broadcast Channel",                                 0, 0, 4,  StatusDataType.Channel, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancySensor,  StatusType.OccSensorOnlineState,"Occupancy Sensor",                                      0, 0, 1,  StatusDataType.Bool, StatusFieldFlags.None),
                new StatusField(StatusIdentifier.OccupancyTrackingNoTimer,StatusType.OccupancyTrackingChannelsNoTimer,"Occupancy Tracking Channels",           0, 0, 16, StatusDataType.ChannelMask, StatusFieldFlags.None)
            };
        }

        /// <summary>
        /// Gets the split label of the <see cref="StatusIdentifier"/>.
        /// </summary>
        /// <remarks>
        /// For example, adding the <see cref="StatusIdentifier.Pole"/> status value
        /// will separate out the values by pole number.
        /// </remarks>
        /// <param name="identifier">The status identifier to retrieve the split label for.</param>
        /// <returns></returns>
        public static String GetSplit(StatusIdentifier identifier)
        {
            // Returns the label that separates repeated values of this identifier (per pole, port,
            // scene or input wire), or null when the identifier's values are not split. A new
            // StatusIdentifier needs a case here and in GetDataLength; otherwise both throw.
            switch (identifier)
            {
                // The Bridge block is a single byte of flags, so its values are not split.
                case StatusIdentifier.Bridge:                  return null;
                case StatusIdentifier.System:                  return null;
                // Output returns Pole, so each pole's relay state and dim level stay separate,
                // matching the pole 1 and pole 2 instances of the legacy Output entries.
                case StatusIdentifier.Output:                  return "Pole";
                case StatusIdentifier.Occupancy:               return "Pole";
                case StatusIdentifier.Daylight:                return "Pole";
                case StatusIdentifier.Switch:                  return "Pole";
                // Temperature and LightLevel each hold one value per device, so they need no
                // label.
                case StatusIdentifier.Temperature:             return null;
                case StatusIdentifier.LightLevel:              return null;
                // Pole here fits GetVirtualStatusValues, which pairs non-inhibit timers with
                // inhibit timers by PoleNumber.
                case StatusIdentifier.NonInhibit:              return "Pole";
                // InputLevel is the only identifier labelled Input Wire.
                case StatusIdentifier.InputLevel:              return "Input Wire";
                case StatusIdentifier.SensorViewInfo:          return null;
                // Voltage splits by Port, matching the two per-port voltage bytes that PP and
                // NIOLED devices have in the legacy table.
                case StatusIdentifier.Voltage:                 return "Port";
                // OccupancyTracking and its NoLocal and NoTimer variants all return Pole.
                case StatusIdentifier.OccupancyTracking:       return "Pole";
                case StatusIdentifier.IO:                      return null;
                // Scene is the only identifier split by Scene. The legacy rules number up to eight
                // scene instances under it.
                case StatusIdentifier.Scene:                   return "Scene";
                // Port and PortErrors both split by Port, matching the per-port active device
                // counts, LED bytes and failed packet counts in the legacy table.
                case StatusIdentifier.Port:                    return "Port";
                // Pole splits by Pole. In the legacy table its state reason has two poles and its
                // relay presence flag has one.
                case StatusIdentifier.Pole:                    return "Pole";
                case StatusIdentifier.DualDimLevel:            return null;
                case StatusIdentifier.PortErrors:              return "Port";
                case StatusIdentifier.VirtualWallPod:          return null;
                case StatusIdentifier.WifiRssi:                return null;
                case StatusIdentifier.LouverCommand:           return null;
                case StatusIdentifier.LouverState:             return null;
                case StatusIdentifier.FootCandleInfo:          return null;
                case StatusIdentifier.PowerSense:              return null;
                case StatusIdentifier.DrataVia:               return null;
                case StatusIdentifier.DrataViaSender:         return null;
                case StatusIdentifier.VoltageData:             return null;
                case StatusIdentifier.PsenseBits:              return null;
                // Both dimming-output info blocks split by Pole, so the shared TrueDimLevel type
                // can appear once per pole under either identifier.
                case StatusIdentifier.DimOutputInfo:           return "Pole";
                case StatusIdentifier.DimOutputInfoPcd:        return "Pole";
                case StatusIdentifier.LedcodeDebug:            return null;
                case StatusIdentifier.LedcodeStatus:           return null;
                case StatusIdentifier.LedcodeData:             return null;
                case StatusIdentifier.BTStatus:                return null;
                case StatusIdentifier.VLPStatus:               return null;
                case StatusIdentifier.BTErrorCount:            return null;
                case StatusIdentifier.AirCoverData:            return null;
                case StatusIdentifier.ColorTemperaturStatus:   return null;
                case StatusIdentifier.RelayConfig:             return null;
                case StatusIdentifier.FPCUnit:                 return null;
                case StatusIdentifier.PanelMaster:             return null;
                case StatusIdentifier.ColorAccentStatus:       return null;
                case StatusIdentifier.GrayScaleStatus:         return null;
                case StatusIdentifier.RubiksContrastExert:     return null;
                case StatusIdentifier.RubiksContrastLevel:     return null;
                case StatusIdentifier.AltLedcodeStatus:        return null;
                case StatusIdentifier.DeviceCount:             return null;
                // Each NoLocal variant returns the same label as its base identifier, which is
                // Pole.
                case StatusIdentifier.OutputNoLocal:           return "Pole";
                case StatusIdentifier.OccupancyNoLocal:        return "Pole";
                case StatusIdentifier.DaylightNoLocal:         return "Pole";
                case StatusIdentifier.OccupancyTrackingNoLocal:return "Pole";
                case StatusIdentifier.PirMaxId:                return null;
                case StatusIdentifier.OccupancyDaylightSensor: return null;
                case StatusIdentifier.BatteryLevel:            return null;
                case StatusIdentifier.DiscoveryStatus:         return null;
                case StatusIdentifier.RepeaterStatus:          return null;
                // ArpAddressingDebug is not split, although it carries several Address fields.
                // Those fields differ only by offset and display name.
                case StatusIdentifier.ArpAddressingDebug:      return null;
                case StatusIdentifier.PowerSenseRational:      return null;
                // PhaseCutDimmingFault splits by Pole, so each pole gets its own 16-bit fault
                // word.
                case StatusIdentifier.PhaseCutDimmingFault:    return "Pole";
                case StatusIdentifier.RgbColor:                return null;
                // OccupancyNoTimer splits by Pole like Occupancy, while OccupancySensor, which
                // holds one online flag, is not split.
                case StatusIdentifier.OccupancyNoTimer:        return "Pole";
                case StatusIdentifier.OccupancySensor:         return null;
                case StatusIdentifier.OccupancyTrackingNoTimer:return "Pole";
                // Reached for any identifier not listed, including values cast from unchecked
                // integers.
                default: throw new Exception(string.Format("Unrecognized status identifier: {0}", identifier));
            }
        }

        /// <summary>
        /// Gets the status data length for the provided status identifier.
        /// </summary>
        /// <param name="identifier">The status identifier to retrieve the data length for.</param>
        /// <returns></returns>
        public static Int32 GetDataLength(StatusIdentifier identifier)
        {
            // Block size in bytes for each identifier. It must cover the furthest byte any
            // StatusFields entry of that identifier reaches. For example, LedcodeData ends with an
            // 8-bit field at offset 9, giving 10, and ArpAddressingDebug ends with a 16-bit field
            // at offset 11, giving 13.
            switch (identifier)
            {
                // Bridge's eight flags fill bits 7 down to 0 of a single byte, so one byte is
                // enough.
                case StatusIdentifier.Bridge:                  return 1;
                // System uses bits 7, 6, 3, 2, 1 and 0. Bits 5 and 4 have no field but still fall
                // inside the one byte.
                case StatusIdentifier.System:                  return 1;
                // In Output, the state bit and the 7-bit dim level share byte 0, the photocell
                // mask covers bytes 1-2 and the switch mask bytes 3-4, giving 5.
                case StatusIdentifier.Output:                  return 5;
                case StatusIdentifier.Occupancy:               return 3;
                // Daylight has its flags and channel in byte 0, the follow level at bytes 1-2 and
                // the inhibit timer at bytes 3-4, giving 5.
                case StatusIdentifier.Daylight:                return 5;
                // Switch has its flags and channel in byte 0 and the 8-bit dimming change in byte
                // 1, giving 2.
                case StatusIdentifier.Switch:                  return 2;
                case StatusIdentifier.Temperature:             return 1;
                // LightLevel's only field is 16 bits at offset 0, giving 2. NonInhibit has the
                // same shape.
                case StatusIdentifier.LightLevel:              return 2;
                case StatusIdentifier.NonInhibit:              return 2;
                case StatusIdentifier.InputLevel:              return 1;
                case StatusIdentifier.SensorViewInfo:          return 1;
                // Voltage packs the low-voltage flag (bit 7) and a 7-bit value (bits 0-6) into one
                // byte, so the value ranges from 0 to 127 in this block.
                case StatusIdentifier.Voltage:                 return 1;
                // OccupancyTracking has a 16-bit mask at bytes 0-1 and the tracked timer at bytes
                // 2-3, giving 4.
                case StatusIdentifier.OccupancyTracking:       return 4;
                // IO has 32-bit hours at bytes 0-3 and a 16-bit level at bytes 4-5, giving 6.
                case StatusIdentifier.IO:                      return 6;
                // Scene has a state nibble in byte 0 and a 16-bit expiration at bytes 1-2, giving
                // 3.
                case StatusIdentifier.Scene:                   return 3;
                case StatusIdentifier.Port:                    return 1;
                // Pole fits in one byte: the reason in bits 4-7, dimming present at bit 3 and
                // relay present at bit 2.
                case StatusIdentifier.Pole:                    return 1;
                case StatusIdentifier.DualDimLevel:            return 1;
                // PortErrors holds failed packets and LED status as the two nibbles of byte 0 and
                // retries in byte 1, giving 2.
                case StatusIdentifier.PortErrors:              return 2;
                // VirtualWallPod is given one byte, although StatusFields has no entry that
                // decodes it.
                case StatusIdentifier.VirtualWallPod:          return 1;
                case StatusIdentifier.WifiRssi:                return 1;
                case StatusIdentifier.LouverCommand:           return 1;
                // LouverState has flags in byte 0, a tracking mask at bytes 1-2 and the position
                // at byte 3, giving 4.
                case StatusIdentifier.LouverState:             return 4;
                // FootCandleInfo holds four 16-bit values at offsets 0, 2, 4 and 6, giving 8.
                case StatusIdentifier.FootCandleInfo:          return 8;
                case StatusIdentifier.PowerSense:              return 2;
                // DrataVia has the state bit and 7-bit ID in byte 0 and sensed power at bytes 1-2,
                // giving 3.
                case StatusIdentifier.DrataVia:               return 3;
                // DrataViaSender has the on flag and ID in byte 0 and the off flag at bit 0 of
                // byte 1, giving 2.
                case StatusIdentifier.DrataViaSender:         return 2;
                // VoltageData has 32 bits at bytes 0-3 and one bit in byte 4, giving 5.
                case StatusIdentifier.VoltageData:             return 5;
                // PsenseBits has 16 bits at bytes 0-1 and then 32 bits at bytes 2-5, giving 6.
                case StatusIdentifier.PsenseBits:              return 6;
                // Both DimOutputInfo variants hold two 16-bit values, at offsets 0 and 2, giving
                // 4.
                case StatusIdentifier.DimOutputInfo:           return 4;
                case StatusIdentifier.DimOutputInfoPcd:        return 4;
                // LedcodeDebug has four byte-sized values at offsets 0-3 and three flag bits in
                // byte 4, giving 5.
                case StatusIdentifier.LedcodeDebug:            return 5;
                // LedcodeStatus ends with the open and short error bits in byte 7, giving 8.
                case StatusIdentifier.LedcodeStatus:           return 8;
                case StatusIdentifier.LedcodeData:             return 10;
                // BTStatus uses only bits 0-5 of one byte, LastPacketStatus included.
                case StatusIdentifier.BTStatus:                return 1;
                case StatusIdentifier.VLPStatus:               return 1;
                case StatusIdentifier.BTErrorCount:            return 2;
                // AirCoverData is one 32-bit value, giving 4.
                case StatusIdentifier.AirCoverData:            return 4;
                // ColorTemperaturStatus, ColorAccentStatus and GrayScaleStatus share one shape, a
                // percent byte followed by a 16-bit mask at bytes 1-2, so each is 3.
                case StatusIdentifier.ColorTemperaturStatus:   return 3;
                // RelayConfig's seven jumper bits take bits 0-6 of one byte.
                case StatusIdentifier.RelayConfig:             return 1;
                // FPCUnit has a 32-bit serial at bytes 0-3 and the inhibit count at byte 4, giving
                // 5.
                case StatusIdentifier.FPCUnit:                 return 5;
                case StatusIdentifier.PanelMaster:             return 1;
                case StatusIdentifier.ColorAccentStatus:       return 3;
                case StatusIdentifier.GrayScaleStatus:         return 3;
                // RubiksContrastExert has a flag in byte 0 and a level in byte 1, giving 2.
                case StatusIdentifier.RubiksContrastExert:     return 2;
                case StatusIdentifier.RubiksContrastLevel:     return 1;
                // AltLedcodeStatus ends with the 8-bit temperature at offset 4, giving 5, three
                // bytes shorter than LedcodeStatus.
                case StatusIdentifier.AltLedcodeStatus:        return 5;
                // The DeviceCount identifier is 16 bits wide, unlike the 8-bit per-port count
                // under Port.
                case StatusIdentifier.DeviceCount:             return 2;
                // OutputNoLocal keeps only Output's byte 0, the state and dim level, so it is 1
                // byte instead of 5.
                case StatusIdentifier.OutputNoLocal:           return 1;
                // OccupancyNoLocal has no broadcast channel but still ends with the time delay at
                // bytes 1-2, so it is 3 bytes, like Occupancy.
                case StatusIdentifier.OccupancyNoLocal:        return 3;
                // DaylightNoLocal drops the broadcast channel nibble but keeps the same 5-byte
                // span as Daylight.
                case StatusIdentifier.DaylightNoLocal:         return 5;
                // OccupancyTrackingNoLocal keeps only the tracked timer, moved to offset 0, giving
                // 2.
                case StatusIdentifier.OccupancyTrackingNoLocal:return 2;
                case StatusIdentifier.PirMaxId:                return 2;
                case StatusIdentifier.OccupancyDaylightSensor: return 1;
                case StatusIdentifier.BatteryLevel:            return 1;
                case StatusIdentifier.DiscoveryStatus:         return 1;
                // RepeaterStatus has the daughter count in byte 0 and the repeater flags and 4-bit
                // hop layer in byte 1, giving 2.
                case StatusIdentifier.RepeaterStatus:          return 2;
                case StatusIdentifier.ArpAddressingDebug:      return 13;
                // PowerSenseRational is a single 16-bit Float field, giving 2.
                case StatusIdentifier.PowerSenseRational:      return 2;
                // PhaseCutDimmingFault's bit positions run up to 12, so its fields span 13 bits
                // and need 2 bytes.
                case StatusIdentifier.PhaseCutDimmingFault:    return 2;
                // RgbColor has three colour bytes, giving 3.
                case StatusIdentifier.RgbColor:                return 3;
                // OccupancyNoTimer keeps only Occupancy's byte 0, giving 1.
                case StatusIdentifier.OccupancyNoTimer:        return 1;
                case StatusIdentifier.OccupancySensor:         return 1;
                // OccupancyTrackingNoTimer keeps only the 16-bit mask, giving 2.
                case StatusIdentifier.OccupancyTrackingNoTimer:return 2;
                // As in GetSplit, identifiers without a case throw instead of returning a default
                // length.
                default: throw new Exception(string.Format("Unrecognized status identifier: {0}", identifier));
            }
        }
    }
}
