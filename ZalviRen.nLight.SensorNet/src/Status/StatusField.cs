/*
 * Describes one status value inside a packet: its bit position and length through DataField, plus
 * identifier, type, description, data type and flags. The constructor adds DisplayAsPole2 to the
 * flags whenever the type is one of the six color temperature, color number or grayscale speed
 * types listed by the static constructor, so callers need not pass it themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Status
{
    public class StatusField : DataField
    {
        public StatusField(StatusIdentifier identifier, StatusType type, string description, 
            int startByte, int startBit, int bitLength, StatusDataType dataType, StatusFieldFlags flags)
            : base(startByte, startBit, bitLength)
        {
            Identifier = identifier;
            Type = type;
            Description = description;
            DataType = dataType;

            // A linear search of the six-item list; the OR keeps any flags the caller already
            // passed.
            if (DisplayAsPole2.Contains(type))
                flags |= StatusFieldFlags.DisplayAsPole2;

            Flags = flags;
        }

        public StatusIdentifier Identifier { get; private set; }
        public StatusType Type { get; private set; }
        public string Description { get; private set; }
        public StatusDataType DataType { get; private set; }
        public StatusFieldFlags Flags { get; private set; }
        /// <summary>
        /// True whenever the DebugField bit is set, whatever other flags are also present.
        /// </summary>
        public bool IsDebugField { get { return ((Flags & StatusFieldFlags.DebugField) > 0); } }

        static List<StatusType> DisplayAsPole2;
        static StatusField()
        {
            List<StatusType> list = new List<StatusType>();

            list.Add(StatusType.ColorTemperaturePercent);
            list.Add(StatusType.ColorTemperatureSwitchTracking);
            list.Add(StatusType.ColorNumberPercent);
            list.Add(StatusType.ColorNumberSwitchTracking);
            list.Add(StatusType.GrayscaleSpeedPercent);
            list.Add(StatusType.GrayscaleSpeedSwitchTracking);

            DisplayAsPole2 = list;
        }
    }
}
