/*
 * Tracks which devices of a group have been decommissioned, keyed by network address, and reports
 * what is still left. The constructor seeds one unmarked entry per device. MarkSuccessful flips an
 * entry, either when called directly or from DoLineDevices after an action completes. The
 * filtering properties and GetFailedReport read those flags against the device list, which is
 * split into battery and line-powered devices by IsLinePowered. The group coordinator is picked
 * out by address, so callers can judge progress with or without it.
 */
using ZalviRen.Foundation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight;
using ZalviRen.Utils.Logging;
namespace ZalviRen.Redbox.Application.Models.ViewModels
{

    public class DecommissioningSuccessTable
    {
        private static readonly ILog Log = LogProvider.For<DecommissioningSuccessTable>();

        /// <summary>
        /// Flag record for one address; once marked successful, an entry never returns to unmarked.
        /// </summary>
        private class SuccessFailEntry
        {
            public readonly NetworkAddress NetworkAddress;
            public bool WasDecommissioned { get; private set; }
            public readonly bool IsBatteryOperated;

            public SuccessFailEntry(NetworkAddress addr, bool successful, bool isBatteryOperated)
            {
                NetworkAddress = addr;
                WasDecommissioned = successful;
                IsBatteryOperated = isBatteryOperated;
            }

            public void MarkSuccessful()
            {
                WasDecommissioned = true;
            }
        }

        private readonly List<Device> _devices;
        public readonly NetworkAddress GroupCoordinatorAddress;
        /// <summary>
        /// Holds one entry per address given to the constructor; the properties below index it
        /// directly, so an address not present there throws KeyNotFoundException.
        /// </summary>
        private Dictionary<NetworkAddress, SuccessFailEntry> _successEntries;
        public IEnumerable<Device> BatteryDevices => _devices.Where(d => d.IsLinePowered == false);
        public IEnumerable<Device> LinePoweredDevices => _devices.Where(d => d.IsLinePowered == true);
        public IEnumerable<Device> NonCoordinatorLinePoweredDevices => LinePoweredDevices.Where(d => d.NetworkAddress != GroupCoordinatorAddress);

        public IEnumerable<Device> SuccessfulBatteryDevices => BatteryDevices.Where(sw => _successEntries[sw.NetworkAddress].WasDecommissioned);

        public IEnumerable<Device> SuccessfulLinePoweredDevices =>
            LinePoweredDevices.Where(d => _successEntries[d.NetworkAddress].WasDecommissioned);

        /// <summary>
        /// True when no device is unmarked, which includes an empty device list.
        /// </summary>
        public bool CompletedAll => _devices.Where(d => !_successEntries[d.NetworkAddress].WasDecommissioned).Count() == 0;

        /// <summary>
        /// Reasons this device failed 
        /// </summary>
        public string GetFailedReport()
        {
            // Line power device count
            var totalLinePowered = LinePoweredDevices.Count() - SuccessfulLinePoweredDevices.Count();

            // Battery device count
            var totalBatteryDevices = BatteryDevices.Count() - SuccessfulBatteryDevices.Count();

            // Build reports
            var battery = $"{totalBatteryDevices} battery {(totalBatteryDevices > 1 ? "devices" : "device")}";
            // The plural needs a count above 1, so 0 reads "0 line-powered device"; with 5 line
            // devices and 3 marked, the count is 2 and it reads "2 line-powered devices".
            var group = $"{totalLinePowered} line-powered {(totalLinePowered > 1 ? "devices" : "device")}";

            // Always names both categories, even when one of them has no failures.
            return $"Failed to decommission: {battery}, {group}";
        }

        /// <summary>
        /// True once every device other than the coordinator is marked; the coordinator's own flag
        /// is ignored.
        /// </summary>
        public bool CompletedAllButGroupCoordinator => _devices.Where(d => d.NetworkAddress != GroupCoordinatorAddress).Where(
            d => !_successEntries[d.NetworkAddress].WasDecommissioned).Count() == 0;

        /// <summary>
        /// True when none of the non-coordinator devices is marked, including when there are none
        /// at all.
        /// </summary>
        public bool FailedAllButGroupCoordinator => _devices.Where(d => d.NetworkAddress != GroupCoordinatorAddress).Where(
            d => _successEntries[d.NetworkAddress].WasDecommissioned).Count() == 0;

        public DecommissioningSuccessTable(List<Device> devices, NetworkAddress groupCoordinatorAddress)
        {
            _devices = devices;
            this.GroupCoordinatorAddress = groupCoordinatorAddress;
            _successEntries = new Dictionary<NetworkAddress, SuccessFailEntry>();
            foreach (var d in devices)
            {
                // Every entry starts unmarked; devices sharing an address collapse into one entry,
                // and the last one written wins.
                _successEntries[d.NetworkAddress] = new SuccessFailEntry(d.NetworkAddress, false, !d.IsLinePowered);
            }
        }

        public void MarkSuccessful(NetworkAddress address)
        {
            // Throws KeyNotFoundException for an address not passed to the constructor.
            _successEntries[address].MarkSuccessful();
        }

        /// <summary>
        /// Runs the action on every line-powered device not yet decommissioned, the group
        /// coordinator last, since the others are reached through it. A device is marked
        /// successful when the action returns; an action that throws leaves it unmarked.
        /// </summary>
        public async Task DoLineDevices(Func<NetworkAddress, Task> action)
        {
            // Non-coordinator devices come first and the coordinator last, and devices already
            // marked are skipped, so a repeat call retries only the failures. Distinct keeps a
            // shared address from running twice, and ToList fixes the list before any await, so
            // marking inside the loop does not change it.
            var pending = NonCoordinatorLinePoweredDevices
                .Concat(LinePoweredDevices.Where(d => d.NetworkAddress == GroupCoordinatorAddress))
                .Where(d => !_successEntries[d.NetworkAddress].WasDecommissioned)
                .Select(d => d.NetworkAddress)
                .Distinct()
                .ToList();

            foreach (var address in pending)
            {
                try
                {
                    // A device is marked only after its action finishes without throwing;
                    // ConfigureAwait(false) lets the rest of the loop continue off the caller's
                    // context.
                    await action(address).ConfigureAwait(false);
                    MarkSuccessful(address);
                }
                catch (Exception ex)
                {
                    // Logs the failure and moves on, so one failing device does not stop the
                    // others, and action failures never escape this method.
                    Log.Error($"Couldn't decommission device {address}: {ex}");
                }
            }
        }
    }
}
