/*
 * Tracks a BLE device seen in scans; its nLight DeviceID and display fields are set after
 * construction. Every Rssi write moves LastUpdated to the current time, and Age measures from it.
 */
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Interfaces;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class Device : IBleDevice
    {
        private int _rssi;

        /// <summary>
        /// The Guid is the Bluetooth id (Id); the page's "deviceID" is the nLight DeviceID, which the
        /// serializer sets after construction.
        /// </summary>
        public Device(Guid id, DateTime lastUpdated, int rssi)
        {
            Id = id;
            // Rssi must be assigned before LastUpdated: its setter stamps the current time, and
            // the next line replaces that with the caller's timestamp. Swapping the two lines
            // would lose the caller's timestamp.
            Rssi = rssi;
            LastUpdated = lastUpdated;
        }

        public Guid Id { get; private set; }

        public DateTime LastUpdated { get; private set; }

        public DeviceId DeviceID { get; set; }

        public String Name { get; private set; }

        public int PoleNumber { get; set; }

        public string DeviceModelName { get; set; }

        public bool IsIdentitySupport { get; set; }

        public bool IsDimmable { get; set; }

        public ControlState DimState { get; set; }
        /// <summary>
        /// Age subtracts from UtcNow, so LastUpdated is expected in UTC.
        /// </summary>
        public TimeSpan Age => DateTime.UtcNow - LastUpdated;

        public int Rssi
        {
            get => _rssi;
            set
            {
                _rssi = value;
                LastUpdated = DateTime.UtcNow;
            }
        }
    }
}
