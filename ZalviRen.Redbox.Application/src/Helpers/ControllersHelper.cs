using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;

namespace ZalviRen.Redbox.Application.Helpers
{
    /// <summary>
    /// A static class to help creating custom controller functions. These functions
    /// can be called by the cloud controller as a proxy service.
    /// </summary>
    public static class ControllersHelper
    {
        // .............................................................................
        // FIELDS
        // .............................................................................
        #region Fields

        private static readonly ILog Log = LogProvider.GetLogger("ZalviRen.Redbox.Application.Helpers.ControllersHelper");

        #endregion

        // .............................................................................
        // PUBLIC METHODS
        // .............................................................................
        #region Public Methods

        /// <summary>
        /// Orders the group's devices by their distance from the given address. The line-powered device with
        /// the given address, and thus the one with zero distance, is called the origin device.
        /// </summary>
        /// <remarks>
        /// Note that here the distance is a square distance, not a true one. On a 2D grid, a square distance
        /// is more efficient to compute as it avoids a square root operation, which helps when comparing distances.
        /// </remarks>
        /// <param name="devices">The list of devices in the group, including the origin device.</param>
        /// <param name="address">The network or MAC address of the origin device.</param>
        public static List<Device> DevicesSortedByDistanceFromAddress(List<Device> devices, NetworkAddress address)
        {
            // The result always holds the same devices as the input; only the order changes, and
            // the origin device comes first when one is found.
            var orderedDevices = new List<Device>();

            // Select the origin device
            var originDevice = devices.FirstOrDefault(d => d.IsLinePowered && d.NetworkAddress == (ImmutableBinaryId)address);
            // A device matching the address that is not line-powered does not count as the origin,
            // so the list is returned unordered in that case.
            if (originDevice != null)
            {
                // Put the origin device in the front of the list
                orderedDevices.Add(originDevice);

                // Order the remaining devices by distance to the origin device
                orderedDevices.AddRange(
                    devices.Where(d => d.NetworkAddress != (ImmutableBinaryId)address).OrderBy(
                        d => d.GroupCoordinates.SquareDistanceTo(originDevice.GroupCoordinates)));
            }
            else
            {
                // The caller has not provided an address for an existing device, hence
                // there can be no proper origin device to refer to. The result will be
                // a device list that is merely a copy of the original device list.
                orderedDevices = devices.ToList();
            }

            // This logging pass runs only with a debugger attached, so the extra distance
            // computations cost nothing in normal use.
            if (Debugger.IsAttached)
            {
                // Lists line-powered devices first, then battery devices, each in the order chosen
                // above; a "?" distance means no origin device was found.
                var linePowered = orderedDevices.Where(d => d.IsLinePowered).ToList();
                Log.Debug($"Ordered line-powered devices: {linePowered.Count}");
                foreach (var lpd in linePowered)
                {
                    Log.Debug(
                        $"   {lpd.NetworkAddress}: {(originDevice == null ? "?" : originDevice.GroupCoordinates.SquareDistanceTo(lpd.GroupCoordinates).ToString())}");
                }

                var batteryPowered = orderedDevices.Where(d => !d.IsLinePowered).ToList();
                Log.Debug($"Ordered battery devices: {batteryPowered.Count}");
                foreach (var lpd in batteryPowered)
                {
                    Log.Debug(
                        $"   {lpd.NetworkAddress}: {(originDevice == null ? "?" : originDevice.GroupCoordinates.SquareDistanceTo(lpd.GroupCoordinates).ToString())}");
                }
            }

            // A new list is returned; the caller's list is never reordered.
            return orderedDevices;
        }

        /// <summary>
        /// May be called after a device loop discovery has failed to find all devices in a group. This task
        /// will set line-powered devices as repeaters and then will try and find devices that could not
        /// be found without the help of the extra repeaters. This operation is expensive and should only
        /// be done if the user explicitly tells the app to do so.
        /// </summary>
        /// <remarks>
        /// The caller must ensure that all devices are known by the client object i.e. perform a device discovery
        /// before calling this method.
        /// </remarks>
        /// <param name="client">The client to use for communication with the access point.</param>
        /// <param name="deviceTask">The function to call for each device that failed its task. This function should
        /// attempt while being reentrant and with the fewest number of side effects.</param>
        /// <param name="groupMonitorAddress">The device that the client is already connected to.</param>
        /// <param name="successfulDevices">The list of devices with which the deviceTask has succeeded.</param>
        /// <param name="failedDevices">The list of devices with which the deviceTask has failed.</param>
        /// <param name="orderedIds">The list of device IDs (in hex string form) to consider and in an order
        /// such that line-powered devices are before battery devices. </param>
        public static async Task RepeaterSearch(
            RedboxBleClient client,
            Func<RedboxBleClient, Device, DeviceId, Task> deviceTask,
            NetworkAddress groupMonitorAddress,
            List<Device> successfulDevices,
            List<Device> failedDevices,
            List<string> orderedIds)
        {
            // Set repeaters and run the task on the failed devices i.e. use the repeaters to
            // try and find what remains in the group by setting a number of line powered repeaters.
            var repeaterIds = new HashSet<string>();

            // Find all the line powered devices that can serve as a repeater
            var lnElligibleDevices = successfulDevices.Where(d => d.IsLinePowered && d.NetworkAddress != (ImmutableBinaryId)groupMonitorAddress);
            // Devices already acting as repeaters are recorded first so that they are never picked
            // as new candidates and so the stop check below can tell when every eligible device is
            // in use.
            foreach (var elligibleDevice in lnElligibleDevices)
            {
                // A device that fails to answer the ping is left out of the repeater set, which
                // keeps it available as a candidate later.
                try
                {
                    // Use a ping to determine which line powered device is already a repeater
                    var pingResult = await client.NetworkPing(elligibleDevice.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                    // A null ping result is treated the same as a device that is not a repeater.
                    if (pingResult?.IsRepeater == true)
                    {
                        repeaterIds.Add(elligibleDevice.CloudId);
                    }
                }
                catch (Exception)
                {
                    // Proceed to the next ID to consider
                    continue;
                }
            }

            // Iterates over a snapshot because failedDevices shrinks while the loop runs; a device
            // found through an earlier repeater is skipped by the check below.
            var failedDevicesCopy = failedDevices.ToList();
            foreach (var failedDevice in failedDevicesCopy)
            {
                // Once every eligible line-powered device is a repeater there is nothing left to
                // try, so the whole search ends, not just this device.
                if (repeaterIds.Count == successfulDevices.Count(d => d.IsLinePowered && d.NetworkAddress != (ImmutableBinaryId)groupMonitorAddress))
                {
                    Log.Warn("No other device can be set as a repeater, unable to proceed with repeater search");
                    return;
                }

                // Skip a device that is no longer in the list of failed devices
                if (!failedDevices.Exists(d => d.CloudId == failedDevice.CloudId))
                {
                    continue;
                }

                // Get the failed device's coordinates, which will be used to find nearby repeaters
                var failedCoordinates = failedDevice.GroupCoordinates;

                // Each failed device gets at most two candidate repeaters; an attempt whose
                // candidate throws still uses up one of the two.
                var triedIds = new HashSet<string>();
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    Log.Info($"Attempting to find a repeater for {failedDevice.NetworkAddress}... #{attempt + 1}");

                    // Find repeater candidates in order of distance from the failed device, select the closest
                    // subset of the candidates, and then pick the one that comes last in the ordered IDs
                    var candidates =
                        successfulDevices.Where(d => d.IsLinePowered && d.NetworkAddress != (ImmutableBinaryId)groupMonitorAddress && !repeaterIds.Contains(d.CloudId) && !triedIds.Contains(d.CloudId))
                            .OrderBy(d => d.GroupCoordinates.SquareDistanceTo(failedCoordinates))
                            .ToList();
                    // No free candidate remains for this device, so move on to the next failed
                    // device.
                    if (candidates.Count == 0)
                    {
                        break;
                    }

                    // Candidates tied at the smallest square distance are all considered; for
                    // example, with distances 4, 4 and 9, only the two at 4 compete.
                    var smallestDistance = candidates[0].GroupCoordinates.SquareDistanceTo(failedCoordinates);
                    // Among the tied candidates, the one latest in orderedIds wins; an ID missing
                    // from orderedIds gets index -1 and so loses to any listed one.
                    var candidate = candidates.Where(d => d.GroupCoordinates.SquareDistanceTo(failedCoordinates) == smallestDistance)
                        .OrderByDescending(d => orderedIds.IndexOf(d.CloudId))
                        .First();
                    var candidateId = candidate.NetworkAddress.ToDeviceId();
                    triedIds.Add(candidate.CloudId);
                    try
                    {
                        // The ping afterwards confirms the change, because the set command alone
                        // is not taken as proof that the device now repeats.
                        await client.ClairitySetRepeater(candidateId).ConfigureAwait(false);

                        var pingResult = await client.NetworkPing(candidateId).ConfigureAwait(false);
                        if (pingResult?.IsRepeater == true)
                        {
                            repeaterIds.Add(candidate.CloudId);
                        }
                    }
                    catch (Exception)
                    {
                        // Try again with a different candidate
                        continue;
                    }

                    // Depending on whether or not a candidate section succeeds, the repeater change
                    // must be kept or removed
                    if (repeaterIds.Contains(candidate.CloudId))
                    {
                        // The candidate has been set as a repeater; therefore retry the failed devices
                        var successfulIds = new HashSet<string>();
                        // All remaining failed devices are retried, not only the current one,
                        // since one new repeater may reach several of them.
                        foreach (var retriedDevice in failedDevices)
                        {
                            try
                            {
                                // deviceTask is called again for devices it has already failed on,
                                // which is why it is required to be reentrant.
                                await deviceTask(client, retriedDevice, retriedDevice.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                                successfulIds.Add(retriedDevice.CloudId);
                            }
                            catch (Exception)
                            {
                                // Odds are that it failed so continue on
                            }
                        }

                        // If none of the retries succeeded, remove the repeater assignment
                        if (!successfulIds.Any())
                        {
                            // A repeater that helped no device is turned back off so that it does
                            // not stay a repeater for no reason and stays available as a
                            // candidate.
                            try
                            {
                                await client.ClairityUnsetRepeater(candidateId).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                                // Not sure what to do here
                            }
                        }
                        // Otherwise add all ids that have been successful to the successful list and remove
                        // the device from the failed list.
                        else
                        {
                            // Every ID here came from failedDevices during this pass, so First
                            // always finds a match.
                            foreach (var successfulId in successfulIds)
                            {
                                // Add the discovered devices to the successful list
                                var successfulDevice = failedDevices.First(d => d.CloudId == successfulId);
                                successfulDevices.Add(successfulDevice);
                            }

                            // Remove all discovered devices from the failed list
                            failedDevices.RemoveAll(d => successfulIds.Contains(d.CloudId));

                            // If other devices were found but not this one, the loop goes on to
                            // the next attempt with a different candidate.
                            if (successfulIds.Contains(failedDevice.CloudId))
                            {
                                // We no longer need to find things with the repeaters on;
                                // continue on to the next failing device (if any)
                                break;
                            }
                        }
                    }

                    // If the failed device can't be found, this means the current repeater candidate didn't
                    // act as a proper repeater. Therefore, try with another candidate.
                }
            }
        }

        #endregion
    }
}
