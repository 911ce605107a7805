using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Mesh;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.WRC.Core.Nodes
{
    /// <summary>
    /// Wraps one fixed 8-byte sensor descriptor record.
    /// </summary>
    public class SensorDescriptor
    {
        private const int Size = 8;  // bytes

        private readonly byte[] _data;

        public SensorDescriptor(byte[] data)
        {
            if (data == null)
                throw new ArgumentException("Sensor descriptor data cannot be null");
            // Hi/Lo Sensor Values in Positions [5]-[2] may contain any values, do not enforce. Can be all 00s, etc.
            if (data.Length != Size)
                throw new ArgumentOutOfRangeException($"Sensor descriptor data must be {Size} bytes");
            // The array is kept without copying, so later changes by the caller show through
            // State.
            _data = data;
        }

        // Position: [6]-[7]
        public State State
        {
            get
            {
                // Reads the first two bytes, swapped: 0x01 0x00 becomes 0x0001.
                int stateHex = BitHelper.BytesToUInt16(_data.Take(2).Reverse().ToArray());
                if (Enum.IsDefined(typeof(State), stateHex))
                    return (State)stateHex;
                // Values outside the State enum map to None instead of throwing.
                return State.None;
            }
        }

        /// <summary>
        /// Converts raw bytes from MCU into array of sensor descriptor objects
        /// </summary>
        public static List<SensorDescriptor> FromData(byte[] data)
        {
            var results = new List<SensorDescriptor>();
            if (data != null && data.Length >= Size)
            {
                // Integer division drops trailing bytes: 20 bytes give 2 descriptors, and the last
                // 4 bytes are ignored.
                var numberOfSDs = data.Length / Size;
                for (int i = 0; i < numberOfSDs; i++)
                {
                    results.Add(new SensorDescriptor(data.Skip(i * Size).Take(Size).ToArray()));
                }
            }
            return results;
        }
    }
}
