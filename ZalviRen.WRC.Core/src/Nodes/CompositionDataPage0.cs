/*
 * Decodes a composition data page 0, from hex text or raw bytes, into header fields and a list of
 * elements, and keeps the hex of the whole input for ToString. The first ten bytes hold five
 * two-byte fields in fixed order. Any bytes after them go to Element.ElementsFromBytes, and
 * IndicesOfElementsOfType then scans that list for outputs, sensors or switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Nodes.Enums;

namespace ZalviRen.WRC.Core.Nodes
{
    public class CompositionDataPage0
    {
        // Fields
        private readonly string _data;

        // Const fields
        public const int CIDSize = 2;
        public const int PIDSize = 2;
        public const int VIDSize = 2;
        public const int CRPLSize = 2;
        public const int FeaturesSize = 2;
        public const int HeaderSize = 10;

        public CompositionDataPage0(string data)
            : this(BitHelper.HexToBytes(data))
        {
        }

        public CompositionDataPage0(byte[] data)
        {
            // Null or anything shorter than the ten-byte header is rejected before any field is
            // read.
            if (data == null || data.Length < HeaderSize)
            {
                throw new ArgumentException($"Composition data page 0 size is invalid: {(data == null ? 0 : data.Length)}");
            }

            // Each field is reversed before conversion, so wire bytes 0x34 0x12 are handed on as
            // 0x12 0x34.
            CID = BitHelper.BytesToHex(data.Take(CIDSize).Reverse().ToArray());
            PID = BitHelper.BytesToHex(data.Skip(CIDSize).Take(PIDSize).Reverse().ToArray());
            VID = BitHelper.BytesToHex(data.Skip(CIDSize + PIDSize).Take(VIDSize).Reverse().ToArray());
            CRPL = (int)BitHelper.BytesToUInt32(data.Skip(CIDSize + PIDSize + VIDSize).Take(CRPLSize).Reverse().ToArray());
            Features = (Feature)BitHelper.BytesToUInt32(data.Skip(CIDSize + PIDSize + VIDSize + CRPLSize)
                .Take(FeaturesSize).Reverse().ToArray());

            // With exactly ten bytes this is skipped, and Elements keeps the empty list from its
            // initializer rather than null.
            if (data.Length > HeaderSize)
            {
                Elements = Element.ElementsFromBytes(data.Skip(HeaderSize).ToArray());
            }

            _data = BitHelper.BytesToHex(data);
        }

        // Properties
        public string CID { get; private set; }
        public string PID { get; private set; }
        public string VID { get; private set; }
        public int CRPL { get; private set; }
        public Feature Features { get; private set; }

        public List<Element> Elements { get; private set; } = new List<Element>();

        // Methods
        public override string ToString()
        {
            return _data;
        }

        public List<int> IndicesOfElementsOfType(ElementType type)
        {
            var result = new List<int>();

            var count = Elements.Count();
            foreach (var (i, value) in Elements.Select((value, i) => (i, value)))
            {
                // An output is a tracking switch whose next element is a tracking sensor, and the
                // switch's index is the one returned. For example, switch, sensor, generic sensor
                // gives [0] for Output. The last element can never count as an output, and a type
                // other than these three matches nothing.
                if (((type == ElementType.Output) && value.IsOutputTrackingSwitch && ((i + 1) < count) && Elements[i + 1].IsOutputTrackingSensor) ||
                    ((type == ElementType.Sensor) && value.IsGenericSensor) ||
                    ((type == ElementType.Switch) && value.IsSwitch))
                {
                    result.Add(i);
                }
            }

            return result;
        }
    }
}
