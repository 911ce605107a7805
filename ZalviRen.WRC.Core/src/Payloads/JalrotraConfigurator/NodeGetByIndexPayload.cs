/*
 * Builds a request for node records by index, carrying a start index and an entry count as one
 * byte each.
 */
using System;

using ZalviRen.Utils.Validation;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class NodeGetByIndexPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.NodeGetByIndex;


        /// <summary>
        /// Both values are cast into the data before the checks in the body run, but either one out
        /// of range still throws before the object is returned.
        /// </summary>
        public NodeGetByIndexPayload(int index, int entries)
            : base(VendorModelCommandEnums.JalrotraConfigurator.NodeGetByIndex, new[] { (byte)index, (byte)entries })
        {
            // Valid range is 0-127
            ValidationHelper.ValidateNumberForOutOfRange(index, nameof(index), 0, 127);
            // Valid range is 0-128
            ValidationHelper.ValidateNumberForOutOfRange(entries, nameof(entries), 0, 128);
        }

        // Properties
        public int Index => Data[0];
        public int NumberOfEntries => Data[1];
    }
}
