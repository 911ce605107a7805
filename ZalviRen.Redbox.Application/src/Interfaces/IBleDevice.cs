/*
 * A BLE device with a read-only Id and Age, where only Rssi is settable.
 */
using System;

namespace ZalviRen.Redbox.Application.Interfaces
{
    public interface IBleDevice
    {
        TimeSpan Age { get; }
        Guid Id { get; }
        int Rssi { get; set; }
    }
}
