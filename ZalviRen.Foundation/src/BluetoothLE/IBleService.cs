using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A GATT service of a device and the characteristics found on it.
    /// </summary>
    public interface IBleService : IDisposable
    {
        Guid Id { get; }

        string Name { get; }

        bool IsPrimary { get; }

        /// <summary>
        /// Gets the characteristics found so far; DiscoverCharacteristicsAsync fills it.
        /// </summary>
        IList<BleCharacteristicBase> Characteristics { get; }

        Task DiscoverCharacteristicsAsync(CancellationToken ct = default(CancellationToken));
    }
}
