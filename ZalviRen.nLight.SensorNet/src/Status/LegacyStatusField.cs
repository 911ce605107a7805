/*
 * Status field built with no caller flags and an extra Index value; the base constructor can still
 * add DisplayAsPole2 for certain status types.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Status
{
    public class LegacyStatusField : StatusField
    {
        public LegacyStatusField(StatusIdentifier identifier, StatusType type, string description, int startByte, int startBit, int bitLength, StatusDataType dataType, int index)
            :base(identifier, type, description, startByte, startBit, bitLength, dataType, StatusFieldFlags.None)
        {
            Index = index;
        }

        public int Index { get; private set; }

    }
}
