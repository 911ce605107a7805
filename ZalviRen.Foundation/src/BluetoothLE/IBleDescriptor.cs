using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A GATT descriptor of a characteristic.
    /// </summary>
    public interface IBleDescriptor
    {
        /// <summary>
        /// Gets the platform's own descriptor object.
        /// </summary>
        object NativeDescriptor { get; }

        Guid Id { get; }

        string Name { get; }
    }
}
