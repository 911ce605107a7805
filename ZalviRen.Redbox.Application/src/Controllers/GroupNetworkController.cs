using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class GroupNetworkController : BaseController
    {
      public GroupNetworkController(App app) : base(app) { }
      private bool IsGroupAllowedNetworkOperations()
      {
        // Any device with API version below 4, or any uncommissioned device, blocks network
        // operations and sends an error response.
        if (Models.Devices.Any(d => (int)d.nLaApiVersion < 4))
        {
          RespondWithError(AppResources.GroupNetworkIncompatibleApiVersion);
          return false;
        }
        else if (Models.Devices.Any(d => !d.IsCommissioned))
        {
          RespondWithError(AppResources.GroupNotCommissioned);
          return false;
        }
        return true;
      }
      private static readonly ILog Log = LogProvider.For<GroupNetworkController>();
      private void RespondMigrationDevice(string deviceId, int channel) => Respond("groupNetwork:migrateDevice", new { deviceId, channel });
      private void RespondMigrationFailed(string groupKey, GroupNetworkChannelMigrationStatuses status) => Respond("groupNetwork:migrateCompleted", new { groupKey, status });
      private void RespondMigrationSuccessful(string groupKey) => Respond("groupNetwork:migrateCompleted", new { groupKey, status = GroupNetworkChannelMigrationStatuses.Success });
      private void RespondRemoveDevices(List<string> removedDevices, List<string> failedDevices, int total) => Respond("groupNetwork:removeDevice", new { removedDevices, failedDevices, total });
      private void RespondRemoveCompleted(string groupKey, GroupNetworkRemoveStatuses status = GroupNetworkRemoveStatuses.Success) => Respond("groupNetwork:removeCompleted", new { groupKey, status });
      private void RespondAddConnectivityDevice(string deviceId, bool succeeded = true) => Respond("groupNetwork:testConnectivityDevice", new { deviceId, succeeded });
      private void RespondStartFindRepeater(int timeout) => Respond("groupNetwork:pingGroupRepeaterStart", new { timeout });
      private void RespondAddConnectivityCompleted(string groupKey, bool succeeded = true) => Respond("groupNetwork:testConnectivityCompleted", new { groupKey, succeeded });
      private void RespondAddDevice(string deviceId, bool succeeded = true) => Respond("groupNetwork:addDevice", new { deviceId, succeeded });
      private void RespondAddCompleted(string groupKey, GroupNetworkAddStatuses status = GroupNetworkAddStatuses.Success) => Respond("groupNetwork:addCompleted", new { groupKey, status });
      /// <summary>
      /// This reports a migration failure on top of the error already sent by
      /// IsGroupAllowedNetworkOperations.
      /// </summary>
      private bool IsGroupAllowedChannelMigration(string groupKey)
      {
        if (!IsGroupAllowedNetworkOperations())
        {
          RespondMigrationFailed(groupKey, GroupNetworkChannelMigrationStatuses.InvalidGroup);
          return false;
        }
        return true;
      }
      /// <summary>
      /// Migrates the group to use the RF channel relayed by an edge device
      /// </summary>
      public async Task MigrateToEdgeDeviceChannel(string groupKey, string edgeDeviceKey)
      {
        AppAnalytics.TrackEvent(
          new Dictionary<string, string>
          {
            { "groupKey", groupKey },
            { "edgeDeviceId", edgeDeviceKey }
          }
        );

        if (!IsGroupAllowedChannelMigration(groupKey))
        {
          RespondMigrationFailed(groupKey, GroupNetworkChannelMigrationStatuses.InvalidGroup);
          return;
        }

        // First throws if no group has this key.
        Group group = Models.Groups.First(g => g.CloudId == groupKey);

        // Make sure that the edgeDeviceAddress matches the group's existing assigned edge device, if applicable
        if (group.HasEdgeDevice && group.EdgeDeviceKey != edgeDeviceKey)
        {
          RespondMigrationFailed(groupKey, GroupNetworkChannelMigrationStatuses.InvalidGroup);
          return;
        }

        EdgeDevice edgeDevice = null;
        try
        {
          // ById is expected to throw KeyNotFoundException for an unknown key; that is turned into
          // an InvalidEdgeDevice response.
          edgeDevice = Models.EdgeDevices.ById(edgeDeviceKey);
        }
        catch (KeyNotFoundException e)
        {
          AppAnalytics.TrackException(
            e, "Unknown device",
            new Dictionary<string, string>
            {
              { "edgeDeviceId", edgeDeviceKey }
            }
          );
          RespondMigrationFailed(groupKey, GroupNetworkChannelMigrationStatuses.InvalidEdgeDevice);
          return;
        }

        // An already-assigned edge device is kept. The check above makes sure it equals
        // edgeDeviceKey.
        if (!group.HasEdgeDevice)
        {
          group.EdgeDeviceKey = edgeDeviceKey;
        }
        // The group's target channel is saved before migration starts; MigrateChannel reads it
        // back from the group.
        group.RfChannel = edgeDevice.RfChannel;
        await Models.Groups.UpdateAsync(group).ConfigureAwait(false);

        await MigrateChannel(groupKey).ConfigureAwait(false);
      }

      /// <summary>
      /// Migrates the channel of the devices in a group (missing a relaying edge device) to the group's assigned channel
      /// </summary>
      public async Task MigrateChannel(string groupKey)
      {
        AppAnalytics.TrackEvent(
          new Dictionary<string, string>
          {
            { "groupKey", groupKey }
          }
        );

        DebugPrintDeviceList();

        Group group = Models.Groups.First(g => g.CloudId == groupKey);

        if (!IsGroupAllowedChannelMigration(groupKey))
        {
          RespondMigrationFailed(groupKey, GroupNetworkChannelMigrationStatuses.InvalidGroup);
          // A rejected group has its edge device assignment cleared and saved.
          group.EdgeDeviceKey = null;
          await Models.Groups.UpdateAsync(group).ConfigureAwait(false);
          return;
        }

        // The mismatch flag is saved before any radio traffic, so an interrupted migration still
        // leaves the group marked.
        if (!(group.Flags.HasFlag(GroupFlags.HasRadioMismatch)))
        {
          group.SetFlag(GroupFlags.HasRadioMismatch);
          await Models.Groups.UpdateAsync(group).ConfigureAwait(false);
        }

        await ProcessChannelMigration(group).ConfigureAwait(false);
      }

      private async Task FinalizeGroupChannelMigration(Group group)
      {
        group.EdgeDeviceKey = null;
        group.UnsetFlag(GroupFlags.HasRadioMismatch);
        await Models.Groups.UpdateAsync(group).ConfigureAwait(false);

        RespondMigrationSuccessful(group.CloudId);
      }

      private async Task ProcessChannelMigration(Group group)
      {
        int channel = group.RfChannel;

        // The order in which these are migrated matters

        //////////////////////////
        // Device Key Filtering //
        //////////////////////////
        int batteryPoweredDevicesTotal = Models.Devices.Count(d => !d.IsLinePowered);

        List<Device> movableLinePoweredDevices =
          Models.Devices
            .Where(d => d.IsLinePowered && d.RFChannel != channel)
            .ToList();

        // Battery sensors need to wakeup their RF receivers for on-to-off transitions, so ignore sensors already on the correct RF channel
        List<Device> movableBatteryPoweredSensors =
          Models.Devices
            .Where(BaseController.DeviceFilterFromType(BatteryDeviceType.Sensor))
            .Where(d => d.RFChannel != channel)
            .ToList();

        // Switches have their RF receivers disabled after being CFG'd and need to be CFG'd again
        List<Device> remainingSwitches =
          Models.Devices
            .Where(BaseController.DeviceFilterFromType(BatteryDeviceType.Switch))
            .Where(d => d.RFChannel != channel)
            .ToList();

        // Filter to get the list of devices that did not need to change channels - used only to confirm the migration later on
        List<Device> migratedDevices =
          Models.Devices
            .Where(d => d.RFChannel == channel)
            .ToList();

        // This is true when some battery devices are neither sensors nor switches still to move,
        // for example ones already on the target channel. In that case the confirmation discovery
        // also includes battery devices.
        bool batteryDevicesNeedDiscovery = batteryPoweredDevicesTotal > remainingSwitches.Count + movableBatteryPoweredSensors.Count;

        // All() is true for an empty set, so a group with no line-powered devices counts as
        // supporting intragroup repeating.
        bool groupSupportsIntragroupRepeating =
          Models.Devices.Where(d => d.IsLinePowered).All(d => (int)d.nLaApiVersion >= 7);
        
        Log.Info("Processing channel migration for a " + (groupSupportsIntragroupRepeating ? "" : "non-") + "repeater group...");

        // Prime the UI - all already-migrated devices should be updated now
        foreach (Device d in migratedDevices)
        {
          RespondMigrationDevice(d.CloudId, d.RFChannel);
        }

        int repeaterDelay = 0;

        // This is skipped when nothing line-powered or sensor-like needs to move; repeaterDelay
        // then stays 0.
        if (movableLinePoweredDevices.Count > 0 || movableBatteryPoweredSensors.Count > 0)
        {
          repeaterDelay = await MigrateLinePoweredAndBatterySensorDevices(group.CloudId, movableLinePoweredDevices, movableBatteryPoweredSensors, channel, groupSupportsIntragroupRepeating).ConfigureAwait(false);
        }
        
        // Switches must migrate last because if another device needs to wakeup and we're unable to talk to them,
        // we need to be able to temporarily send traffic on the pre-migration RF channel in order to discover them
        if (remainingSwitches.Count > 0)
        {
          Stopwatch stopWatch = new Stopwatch();
          stopWatch.Start();

          await MigrateSwitches(remainingSwitches, channel).ConfigureAwait(false);

          // Remove timeElapsed from the repeaterDelay down to 0 so repeaters have time to issue the channel update
          int timeElapsed = stopWatch.Elapsed.Seconds;
          // Stopwatch.Elapsed.Seconds is only the seconds component (0-59), not total seconds, so
          // a switch pass of 75 s reads as 15. The remaining delay is clamped at zero: with
          // repeaterDelay 8 and 3 s elapsed, 5 s are still waited below.
          repeaterDelay = timeElapsed > repeaterDelay ? 0 : repeaterDelay - timeElapsed;
          stopWatch.Stop();
        }

        // This waits the rest of the staggered repeater delay before the confirmation discovery,
        // so discovery does not see repeaters still on the old channel.
        if (repeaterDelay > 0)
        {
          Log.Info($"Waiting for repeaters to switch channel... ({repeaterDelay}s)");
          await Task.Delay(repeaterDelay * 1000).ConfigureAwait(false);
        }

        Log.Info("Confirming channel migration...");
        // Discovery reads back each device's real channel and refreshes its network key. The check
        // below relies on these values, not on what was assumed during migration.
        await DiscoverGroup(
          fDiscoverDevice: (fClient, fDevice, fDeviceId) => DiscoverGroupDeviceRfChannelAsync(fClient, fDevice, fDeviceId),
          fWakeUpLowPowerDevices: false,
          attemptBatteryDiscovery: batteryDevicesNeedDiscovery,
          groupKey: group.CloudId,
          refreshDeviceNetkey: true
        ).ConfigureAwait(false);

        // After the discovery process, check to see that all devices in this group are set to the desired channel, otherwise inform the user of the migration failure
        var devicesRequiringMigration = new List<Device>();
        foreach (Device d in Models.Devices)
        {
          // Every device is re-reported and saved, not only the failed ones, so the UI ends on the
          // discovered channels.
          if (d.RFChannel != channel)
          {
            devicesRequiringMigration.Add(d);
          }
          RespondMigrationDevice(d.CloudId, d.RFChannel);
          await Models.Devices.UpdateAsync(d).ConfigureAwait(false);
        }

        // Success clears the edge device link and the radio-mismatch flag. Failure leaves
        // HasRadioMismatch set so the migration can be run again.
        if (!devicesRequiringMigration.Any())
        {
          await FinalizeGroupChannelMigration(group).ConfigureAwait(false);
        }
        else
        {
          RespondMigrationFailed(group.CloudId, GroupNetworkChannelMigrationStatuses.Incomplete);
        }
      }

      /// <summary>
      /// Try to migrate line-powered (repeater) and battery-powered sensor devices to the desired RF channel. Returns the seconds of remaining delay before migrating switches
      /// </summary>
      private async Task<int> MigrateLinePoweredAndBatterySensorDevices(string groupKey, List<Device> linePoweredDevices, List<Device> batteryPoweredSensors, int channel, bool groupSupportsIntragroupRepeating)
      {
        var rfChannel = (RfChannel)(byte)channel;
        int remainingDelay = 0;

        async Task<bool> tryMigrateDeviceWithDelay(RedboxBleClient client, Device device, int delay)
        {
          try
          {
            // Send traffic on the device's pre-migration RF channel so that it can be discovered
            await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, (RfChannel)(byte)device.RFChannel).ConfigureAwait(false);

            // SetRfChannel layers the change locally and sends an initialization packet
            // Broadcasts from this point until the device migrates are discarded outside of discovery
            await client.SetRfChannelAsync(device.NetworkAddress.ToDeviceId(), rfChannel, delay).ConfigureAwait(false);

            // The local record is updated only after SetRfChannelAsync returns without throwing. A
            // NoPacketResponseReceivedException leaves RFChannel on the old value, so the
            // confirmation pass reports the device as still needing migration.
            device.RFChannel = channel;
            await Models.Devices.UpdateAsync(device).ConfigureAwait(false);

            // Find device in parent scope
            Device dev = Models.Devices.Single(d => d.CloudId == device.CloudId);

            return true;
          }
          catch (NoPacketResponseReceivedException e)
          {
            AppAnalytics.TrackException(
              e, "Set RF channel error",
              new Dictionary<string, string>
              {
                { "deviceId", device.CloudId }
              }
            );
            Log.ErrorException($"Migration attempt failed for: {device.NetworkAddress}/{device.CloudId} on channel {device.RFChannel}", e);

            // Set RF channel failed
            return false;
          }
        }

        // A delay of -1 is passed for devices that migrate without a staggered delay.
        async Task<bool> tryMigrateDevice(RedboxBleClient client, Device device) => await tryMigrateDeviceWithDelay(client, device, -1).ConfigureAwait(false);

        // Migrate all line-powered, repeaters and battery sensors first
        await OnGroupMasterOf(
          groupKey,
          doWork: async client =>
          {
            if (batteryPoweredSensors.Any())
            {
              // Need to CFG the battery sensor with the GM's current channel to make sure it transmits along with it
              Device batteryDevice = batteryPoweredSensors.First();
              // All movable sensors are assumed to share the first sensor's channel when the unit
              // tunes to it before the wake-up.
              await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, (RfChannel)(byte)batteryDevice.RFChannel).ConfigureAwait(false);

              // Wake up the battery devices so they can hear some broadcast traffic on their line
              await WakeupLowPowerDevicesIfNecessary(client, batteryPoweredSensors.Select(s => s.CloudId).ToList(), count: null).ConfigureAwait(false);

            }

            // Line-powered devices + sensors are migrated next, since sensors are slow to migrate to the right channel.
            // We know that if their network traffic cuts off,
            // it doesn't matter since these battery-powered devices just used a pass to be able to migrate more quickly.
            if (groupSupportsIntragroupRepeating)
            {
              // To speed up the process:
              // 1) Split up repeaters and non-repeaters
              // 2) Migrate non-repeaters first with no delay (this gives repeaters time to hear from the GM)
              // 3) Migrate repeaters after giving a gradually decreasing delay

              var repeaters = new List<Device>();
              var nonRepeaters = new List<Device>();

              if(linePoweredDevices.Any())
              {
                // Switch channels early in case all devices we find are already relaying
                Device dev = linePoweredDevices.First();
                // The unit tunes to the first line-powered device's channel before the repeater
                // pings, since all movable line-powered devices are assumed to sit on that
                // channel.
                await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, (RfChannel)(byte)dev.RFChannel).ConfigureAwait(false);
              }

              foreach (Device device in linePoweredDevices)
              {
                bool deviceCouldBeRepeater = true;
                try
                {
                  // Line-powered devices w/ FWv2.0.0b1.6+ will contain a u8 in this packet indicating repeater status for the network ping
                  NetworkPingPayload ping = await client.NetworkPing(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                  // A null payload or a failed ping counts as "could be a repeater". Unknown
                  // devices therefore get the delayed path rather than switching right away.
                  deviceCouldBeRepeater = ping == null || ping.IsRepeater;
                }
                catch (Exception) { }

                if (deviceCouldBeRepeater)
                {
                  repeaters.Add(device);
                }
                else
                {
                  nonRepeaters.Add(device);
                }
              }

              bool successful = true;

              // Battery sensors are nRF chips much like line-powered devices, so add them all to our hotpath
              nonRepeaters.AddRange(batteryPoweredSensors);

              foreach (Device device in nonRepeaters)
              {
                bool previous = successful;
                bool status = await tryMigrateDevice(client, device).ConfigureAwait(false);
                // The flag is ANDed with every result, so a single failure keeps it false for the
                // rest of the loop.
                successful = previous && status;
                RespondMigrationDevice(device.CloudId, device.RFChannel);
              }  

              Stopwatch stopWatch = new Stopwatch();
              stopWatch.Start();
              
              // Each repeater gets 2 s less delay than the one before, so all of them change
              // channel at about the same moment. With 4 repeaters the delays are 6, 4, 2 and 0.
              // With 0 or 1 repeater Math.Max keeps the value at 0.
              int delay = Math.Max((repeaters.Count - 1) * 2, 0);
              remainingDelay = delay;

              foreach (Device device in repeaters)
              {
                // Once any non-repeater has failed, the repeaters are not moved at all. They stay
                // on the old channel so the failed devices can still be reached. The delay still
                // counts down and the UI still gets each repeater's current channel.
                if (successful)
                {
                  await tryMigrateDeviceWithDelay(client, device, delay).ConfigureAwait(false);
                }
                delay -= 2;

                RespondMigrationDevice(device.CloudId, device.RFChannel);
              }

              // Let the updates from previously-migrated devices relay back to us.
              // This removes a need for us to CFG while sending the last network command.
              int timeElapsed = stopWatch.Elapsed.Seconds;
              // Same clamp as after the switches, using the seconds component of Elapsed. With 4
              // repeaters the delay starts at 6; if 2 s have passed since the stopwatch started, 4
              // s are returned to the caller.
              remainingDelay = timeElapsed > remainingDelay ? 0 : remainingDelay - timeElapsed;
              stopWatch.Stop();
            }
            else
            {
              // Migrate slower non-repeaters instead

              foreach (Device device in batteryPoweredSensors)
              {
                await tryMigrateDevice(client, device).ConfigureAwait(false);
                RespondMigrationDevice(device.CloudId, device.RFChannel);
              }

              foreach (Device device in linePoweredDevices)
              {
                await tryMigrateDevice(client, device).ConfigureAwait(false);
                RespondMigrationDevice(device.CloudId, device.RFChannel);
              }
            }

            // No faster than sending out a broadcast may the GM CFG its channel away from migrating devices
            await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, rfChannel).ConfigureAwait(false);
          },
          onError: taskCancelled =>
          {
            Log.Error("ChannelMigration: Failed to complete migration of line-powered devices");
            return TaskTools.NoOp();
          }
        ).ConfigureAwait(false);

        // This stays 0 unless the intragroup-repeating branch ran to the end.
        return remainingDelay;
      }

      /// <summary>
      /// Switches are handled one by one through ForEachBatteryDeviceIn. Each handler reports the
      /// device's channel, whether it was changed or not.
      /// </summary>
      private async Task MigrateSwitches(List<Device> devices, int channel)
      {
        var rfChannel = (RfChannel)(byte)channel;

        BatteryDeviceType batteryDeviceType = BatteryDeviceType.Switch;
        await ForEachBatteryDeviceIn(
          batteryDeviceType,
          devices,
          doWork: async (device, client) =>
          {
            bool success = false;

            try
            {
              // SetRfChannel layers the change locally and sends an initialization packet
              // Broadcasts from this point until the device migrates are discarded outside of discovery
              await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, rfChannel).ConfigureAwait(false);
              device.RFChannel = channel;
              await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
              RespondMigrationDevice(device.CloudId, device.RFChannel);
              success = true;
            }
            catch (NoPacketResponseReceivedException e)
            {
              AppAnalytics.TrackException(
                e, $"Set battery {batteryDeviceType} RF channel error",
                new Dictionary<string, string>
                {
                  { "deviceId", device.CloudId }
                }
              );
              Log.ErrorException($"Battery {batteryDeviceType} migration attempt failed for: {device.NetworkAddress}/{device.CloudId}", e);
              RespondMigrationDevice(device.CloudId, device.RFChannel);
            }

            return success;
          },
          onError: (_, taskCanceled) =>
          {
            Log.Error($"ChannelMigration: Failed to complete migration of battery-operated {batteryDeviceType} devices");
            return TaskTools.NoOp();
          }
        ).ConfigureAwait(false);
      }

      /// <summary>
      /// Remove the group from its network by clearing nECYD addresses and group data
      /// </summary>
      public async Task Remove(string groupKey)
      {
        AppAnalytics.TrackEvent(
          new Dictionary<string, string>
          {
            { "groupKey", groupKey }
          }
        );

        DebugPrintDeviceList();

        if (!IsGroupAllowedNetworkOperations())
        {
          RespondRemoveCompleted(groupKey, GroupNetworkRemoveStatuses.InvalidGroup);
          return;
        }

        Group group = Models.Groups.First(g => g.CloudId == groupKey);

        // NetworkAddress.Default stays in place only if the lookup below throws, and in that case
        // the method returns.
        NetworkAddress edgeDeviceAddress = NetworkAddress.Default;
        EdgeDevice edgeDevice = null;

        try
        {
          edgeDevice = Models.EdgeDevices.ById(group.EdgeDeviceKey);
          edgeDeviceAddress = edgeDevice.NetworkAddress;
        }
        catch (KeyNotFoundException e)
        {
          AppAnalytics.TrackException(
            e, "Unknown device",
            new Dictionary<string, string>
            {
              { "edgeDeviceId", group.EdgeDeviceKey }
            }
          );
          RespondRemoveCompleted(groupKey, GroupNetworkRemoveStatuses.InvalidEdgeDevice);
          return;
        }

        List<Device> networkedLinePoweredDevices =
          Models.Devices.Where(d => d.IsLinePowered && d.IsNetworked).ToList();

        // This is set before ClearEdgeDeviceData, so an error in that step still counts as
        // completed. An error in the table or group deletion leaves it false.
        bool completed = false;
        await OnGroupMasterOf(
          groupKey,
          doWork: async client =>
          {
            // When no line-powered device is networked, the edge device tables are left alone and
            // only the local state is cleared.
            if (networkedLinePoweredDevices.Any())
            {
              DeviceId edgeDeviceId = edgeDeviceAddress.ToDeviceId();

              List<Device> linePoweredDevices = Models.Devices.Where(d => d.IsLinePowered).ToList();

              // Check if we need the edge device to operate in legacy mode and push the group data
              bool needsEdgeDeviceLegacyMode =
                edgeDevice.SupportsNLaRepeater &&
                linePoweredDevices.Any(d => !d.SupportsNLaRepeater);

              // Legacy mode is needed only when the edge device supports nLa repeating but at
              // least one line-powered device does not. It is turned off again after the data is
              // pushed.
              if (needsEdgeDeviceLegacyMode)
              {
                await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, true).ConfigureAwait(false);
              }

              // Clear the device table
              await client.DeleteNetworkGroupData(edgeDeviceAddress.ToDeviceId(), group.GroupId).ConfigureAwait(false);

              // Clear the group data to factory defaults
              await client.ClearGroupData(group.GroupId).ConfigureAwait(false);

              // Set back to nLa RF mode before resetting the route table
              if (needsEdgeDeviceLegacyMode)
              {
                await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, false).ConfigureAwait(false);
              }
            }
            
            completed = true;

            await ClearEdgeDeviceData(client).ConfigureAwait(false);
          },
          onError: taskCancelled =>
          {
            Log.Error("DeleteNetworkGroupData failed");
            return TaskTools.NoOp();
          }
        ).ConfigureAwait(false);

        if (completed)
        {
          await ClearGroupNetworkLink(group).ConfigureAwait(false);
          RespondRemoveCompleted(groupKey, GroupNetworkRemoveStatuses.Success);
        }
        else
        {
          RespondRemoveCompleted(groupKey, GroupNetworkRemoveStatuses.FailedEdgeDeviceReset);
        }
      }

      /// <summary>
      /// Unlike Remove, this does not look up the edge device, and it reports success and clears
      /// the link even when the radio work fails.
      /// </summary>
      public async Task RemoveOverride(string groupKey)
      {
        AppAnalytics.TrackEvent(
          new Dictionary<string, string>
          {
            { "groupKey", groupKey }
          }
        );

        DebugPrintDeviceList();

        if (!IsGroupAllowedNetworkOperations())
        {
          RespondRemoveCompleted(groupKey, GroupNetworkRemoveStatuses.InvalidGroup);
          return;
        }

        Group group = Models.Groups.First(g => g.CloudId == groupKey);

        await OnGroupMasterOf(
          groupKey,
          doWork: async client =>
          {
            // Reset the edge device data to factory defaults
            await ClearEdgeDeviceData(client).ConfigureAwait(false);
          },
          onError: taskCancelled =>
          {
            Log.Error("Failed to reset edge device data");
            return TaskTools.NoOp();
          }
        ).ConfigureAwait(false);

        await ClearGroupNetworkLink(group).ConfigureAwait(false);

        RespondRemoveCompleted(groupKey, GroupNetworkRemoveStatuses.Success);
      }

      /// <summary>
      /// total counts every device, battery ones included, so progress is measured against the
      /// whole group.
      /// </summary>
      private async Task ClearEdgeDeviceData(RedboxBleClient client)
      {
        // Set all devices nECYD addresses to factory default, faster when connected to edge device
        int total = Models.Devices.Count();
        List<Device> remainingDevices =
          Models.Devices
            .Where(d => d.IsLinePowered && d.IsNetworked)
            .ToList();
        List<string> completedDevices =
          Models.Devices
            .Where(d => d.IsLinePowered && !d.IsNetworked)
            .Select(d => d.CloudId)
            .ToList();
        List<Device> batteryDevices =
          Models.Devices
            .Where(d => !d.IsLinePowered)
            .ToList();
        List<string> failedDevices = new List<string>();

        // All devices may already be unnetworked (ex. premature BT disconnect during remove)
        if (completedDevices.Count == total)
        {
          RespondRemoveDevices(completedDevices, failedDevices, total);
          return;
        }

        // Clear up battery devices first because IPC is needed to push their data
        foreach (Device batteryDevice in batteryDevices)
        {
          // Battery devices are only marked unnetworked locally; nothing is sent to them here.
          batteryDevice.IsNetworked = false;
          await Models.Devices.UpdateAsync(batteryDevice).ConfigureAwait(false);
          completedDevices.Add(batteryDevice.CloudId);
        }

        foreach (Device device in remainingDevices)
        {
          try
          {
            await client.SetnEcydAddressAsync(device.NetworkAddress.ToDeviceId(), NetworkAddress.Default).ConfigureAwait(false);
            device.IsNetworked = false;
            await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
            completedDevices.Add(device.CloudId);
          }
          catch (NoPacketResponseReceivedException e)
          {
            AppAnalytics.TrackException(
              e, "Failed to reset nECYD address",
              new Dictionary<string, string>
              {
                { "deviceId", device.CloudId }
              }
            );

            // A device that fails stays networked locally, so a later remove will try it again.
            failedDevices.Add(device.CloudId);
            Log.ErrorException($"Failed to reset nECYD address on: {device.NetworkAddress}/{device.CloudId}", e);
          }

          // Progress is reported after each line-powered device; with no such devices, no report
          // is sent after the battery pass.
          RespondRemoveDevices(completedDevices, failedDevices, total);
        }
      }

      private async Task ClearGroupNetworkLink(Group group)
      {
        group.EdgeDeviceKey = null;
        group.UnsetFlag(GroupFlags.IsNotFullyNetworked);
        await Models.Groups.UpdateAsync(group).ConfigureAwait(false);
      }

      /// <summary>
      /// Add the group to the network by pushing and confirming nECYD data
      /// </summary>
      public async Task Add(string groupKey, string edgeDeviceKey)
      {
        AppAnalytics.TrackEvent(
          new Dictionary<string, string>
          {
            { "groupKey", groupKey },
            { "edgeDeviceId", edgeDeviceKey }
          }
        );

        DebugPrintDeviceList();

        if (!IsGroupAllowedNetworkOperations())
        {
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.InvalidGroup);
          return;
        }

        Group group = Models.Groups.First(g => g.CloudId == groupKey);

        // Make sure that the edgeDeviceAddress matches the group's existing assigned edge device, if applicable
        if (group.HasEdgeDevice && group.EdgeDeviceKey != edgeDeviceKey)
        {
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.EdgeDeviceMismatch);
          return;
        }

        EdgeDevice edgeDevice = null;
        try
        {
          edgeDevice = Models.EdgeDevices.ById(edgeDeviceKey);
        }
        catch (KeyNotFoundException e)
        {
          AppAnalytics.TrackException(
            e, "Unknown device",
            new Dictionary<string, string>
            {
              { "edgeDeviceId", edgeDeviceKey }
            }
          );
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.InvalidEdgeDevice);
          return;
        }

        NetworkAddress edgeDeviceAddress = edgeDevice.NetworkAddress;

        // On a first add, every local device is marked unnetworked so the networked flags are
        // rebuilt from this run alone.
        if (!group.HasEdgeDevice)
        {
          // Clear the local group's assigned nECYD addresses
          foreach (Device device in Models.Devices.ToList())
          {
            device.IsNetworked = false;
            await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
          }
        }

        bool isConnectivitySufficient = false;
        bool dataUpdateSucessful = false;
        bool batteryDeviceDataPushSuccessful = false;
        await OnGroupMasterOf(
          groupKey,
          doWork: async client =>
          {
            isConnectivitySufficient = await TestConnectivityWithEdgeDevice(client, edgeDeviceAddress).ConfigureAwait(false);

            if (!isConnectivitySufficient)
            {
              // Returning early leaves the group without an edge device, and the other flags stay
              // false. The outcome checks below are ordered so BadConnectivity is reported first.
              return;
            }

            // Save the external edge device assignment
            group.EdgeDeviceKey = edgeDeviceKey;
            // The group stays flagged as not fully networked until every device ends up networked
            // at the end of Add.
            group.SetFlag(GroupFlags.IsNotFullyNetworked);
            await Models.Groups.UpdateAsync(group).ConfigureAwait(false);

            // Get the groupTable from the group master
            GroupTable groupTable = await client.ReadGroupTable().ConfigureAwait(false);

            // The nECYD table for the line-powered devices
            List<NetworkAddress> currentDeviceAddresses =
              groupTable
                .GetDevices()
                .Where(d => !d.IsBatteryOperated)
                .Select(d => d.NetworkAddress)
                .ToList();

            DeviceId edgeDeviceId = edgeDeviceAddress.ToDeviceId();

            List<Device> devices = Models.Devices.Where(d => d.IsLinePowered).ToList();

            // Check if we need the edge device to operate in legacy mode and push the group data
            bool needsEdgeDeviceLegacyMode =
              edgeDevice.SupportsNLaRepeater &&
              devices.Any(d => !d.SupportsNLaRepeater);

            if (needsEdgeDeviceLegacyMode)
            {
              await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, true).ConfigureAwait(false);
            }

            // Get the nECYD table from the edge device
            List<NetworkAddress> targetDeviceAddresses =
              await client.ReadDeviceTableAddresses(edgeDeviceAddress.ToDeviceId(), group.GroupId).ConfigureAwait(false);

            // Line-powered devices are compared between the group master's table and the edge
            // device's table.
            dataUpdateSucessful = await UpdateDeviceTableOnEdgeDevice(client, group.GroupId, edgeDevice, currentDeviceAddresses, targetDeviceAddresses).ConfigureAwait(false);

            bool pushSucessful = await PushGroupData(client, group).ConfigureAwait(false);

            batteryDeviceDataPushSuccessful = pushSucessful;

            // Set back to nLa RF mode before resetting the route table
            if (needsEdgeDeviceLegacyMode)
            {
              await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, false).ConfigureAwait(false);
            }
          },
          onError: taskCancelled =>
          {
            Log.Error("Failed to network the group");
            return TaskTools.NoOp();
          }
        ).ConfigureAwait(false);

        if (!isConnectivitySufficient)
        {
          Log.Error("Failed to network the group due to insufficient connectivity");
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.BadConnectivity);
        }
        else if (!dataUpdateSucessful)
        {
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.FailedDataUpdate);
        }
        else if (!batteryDeviceDataPushSuccessful)
        {
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.FailedBatteryDevice);
        }
        else if (Models.Devices.ToList().Where(d => !d.IsNetworked).ToList().Count > 0)
        {
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.Incomplete);
        }
        else
        {
          group.UnsetFlag(GroupFlags.IsNotFullyNetworked);
          await Models.Groups.UpdateAsync(group).ConfigureAwait(false);
          RespondAddCompleted(groupKey, GroupNetworkAddStatuses.Success);
        }
      }

      private async Task<bool> TestConnectivityWithEdgeDevice(RedboxBleClient client, NetworkAddress edgeDeviceAddress)
      {
        List<Device> devices = Models.Devices.Where(d => d.IsLinePowered).ToList();
        // First throws if no line-powered device is the group master.
        Device currentGm = devices.First(d => d.IsGroupMaster);
        bool isPingSuccessful = true;
        EdgeDevice edgeDevice = Models.EdgeDevices.FirstOrDefault(ed => ed.NetworkAddress == edgeDeviceAddress);

        // The connected unit is pointed at the edge device before any ping. If the test fails,
        // this is reset to the default further down.
        await client.SetnEcydAddressAsync(DeviceId.RedboxConnectedId, edgeDeviceAddress).ConfigureAwait(false);

        // The repeater path is used only when the edge device and all line-powered devices support
        // nLa repeating; otherwise each device runs a remote ping.
        if (edgeDevice != null && edgeDevice.SupportsNLaRepeater && devices.All(d => d.SupportsNLaRepeater))
        {
          int attempt = 0;
          Log.Info("Starting group network nLa repeater connectivity test");
          isPingSuccessful = false;

          // The reported timeout covers up to two 30 s windows plus the margin. With retryAttempts
          // 1 there are at most two windows and one FindRepeater in between.
          int repeaterDiscoverySeconds = 30;
          int retryAttempts = 1;
          int transmitTimeMargin = 10; // Responses can go out on the air a little after they're supposed to

          // Wait for all devices to ping test the edge device (and over-fulfill the 30 seconds we need to try for a repeater)
          RespondStartFindRepeater(90 + transmitTimeMargin); // have to add margin since Network ping responses can take time to get out on the air, let's always give a couple seconds.

          while (!isPingSuccessful && attempt <= retryAttempts)
          {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // wait for devices to repeater, we allow for 30~ seconds. Devices have 30 seconds to find a repeater
            while (stopWatch.ElapsedMilliseconds < 1000 * repeaterDiscoverySeconds)
            {
              try
              {
                NetworkPingPayload ping = await client.NetworkPing(edgeDeviceAddress.ToDeviceId()).ConfigureAwait(false);
                isPingSuccessful = ping != null;

                if (isPingSuccessful)
                {
                  break;
                }
              }
              catch (Exception) { }

              // 30 * 100 = 3000 ms between pings, so each 30 s window sends about 10 pings.
              await Task.Delay(repeaterDiscoverySeconds * 100).ConfigureAwait(false);
            }

            stopWatch.Stop();

            if (isPingSuccessful)
            {
              break;
            }

            // Set our hotpath to not use the restricted nLa band before trying to find a repeater
            if (attempt < retryAttempts)
            {
              try
              {
                // Repeater packet
                await client.FindRepeater(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                Log.Info("Now waiting for a repeater for " + repeaterDiscoverySeconds + " seconds");
              }
              catch (NoPacketResponseReceivedException)
              {
                Log.Error($"Failed to find a repeater... Attempt {attempt}");
              }
            }

            attempt = attempt + 1;
          }

          RespondAddConnectivityDevice(currentGm.CloudId, isPingSuccessful);
        }
        else
        {
          Log.Info("Starting group network legacy connectivity test");
          foreach (Device device in devices)
          {
            PingResults results = await client.RemotePing(
                device.NetworkAddress.ToDeviceId(),
                edgeDeviceAddress,
                Models.RssiThreshold.AllowedFailures,
                Models.RssiThreshold.PingRequirements
              )
              .ConfigureAwait(false);
            // Every device is pinged even after one fails, so the UI gets a result for each of
            // them.
            isPingSuccessful &= results.PingTestPassed;

            RespondAddConnectivityDevice(device.CloudId, results.PingTestPassed);
          }
        }

        RespondAddConnectivityCompleted(currentGm.GroupCloudId, isPingSuccessful);

        if (!isPingSuccessful)
        {
          await client.SetnEcydAddressAsync(DeviceId.RedboxConnectedId, NetworkAddress.Default).ConfigureAwait(false);
        }

        // Make sure everything is accounted for (Battery of unknown connectivity, in the event something
        // is botched along the way)
        // But passing in the fail condition just in case...
        Models.Devices.Where(d => !d.IsLinePowered).ToList()
          .ForEach(d => RespondAddConnectivityDevice(d.CloudId, isPingSuccessful));

        return isPingSuccessful;
      }

      private async Task<bool> UpdateDeviceTableOnEdgeDevice(
        RedboxBleClient client,
        GroupId groupId,
        EdgeDevice edgeDevice,
        List<NetworkAddress> sourceData,
        List<NetworkAddress> targetData
      )
      {
        NetworkAddress edgeDeviceAddress = edgeDevice.NetworkAddress;
        DeviceId edgeDeviceId = edgeDeviceAddress.ToDeviceId();

        List<Device> devices = Models.Devices.Where(d => d.IsLinePowered).ToList();

        // These are set differences by address: addresses only on the master get added, addresses
        // only on the edge device get dropped, and addresses on both get their nECYD address set
        // again.
        List<NetworkAddress> missingData = sourceData.Where(na => !targetData.Contains(na)).ToList();
        List<NetworkAddress> toBeDeletedData = targetData.Where(na => !sourceData.Contains(na)).ToList();
        List<NetworkAddress> intersectData = sourceData.Intersect(targetData).ToList();

        // Log for debugging purposes
        intersectData.ForEach(na => Log.Debug($"Device is networked: {na}"));
        missingData.ForEach(na => Log.Debug($"Device NetworkAddress that is missing: {na}"));
        toBeDeletedData.ForEach(na => Log.Debug($"Device NetworkAddress that is extra: {na}"));

        bool hasFailures = false;

        // Update the devices that are already on the edge device with the nECYD address 
        foreach (NetworkAddress na in intersectData)
        {
          // There may be devices that are in the edge device's nECYD table that are
          // not in the local DB. In this case when we try to set nECYD, and then commit the network isn't actually
          // created because the device just discards nECYD packets due to not being part of a network.
          Device device = devices.FirstOrDefault(d => d.NetworkAddress == na);
          if (device == null)
          {
            Log.Error($"Valid device in group table but missing in DB: {na}");
            continue;
          }
          else
          {
            try
            {
              await client.SetnEcydAddressAsync(na.ToDeviceId(), edgeDeviceAddress).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException e)
            {
              AppAnalytics.TrackException(
                e, "Device network nECYD address error",
                new Dictionary<string, string>
                {
                  { "deviceId", device.CloudId }
                }
              );
              Log.Error($"Failed set nECYD address to {na}");
              hasFailures = true;
              RespondAddDevice(device.CloudId, false);
              continue;
            }

            // The device is marked networked only if setting its nECYD address succeeded; a
            // failure sets hasFailures.
            device.IsNetworked = true;
            await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
            RespondAddDevice(device.CloudId);
          }
        }

        // Network the devices that are missing from the edge device's table
        foreach (NetworkAddress na in missingData)
        {
          Device device = devices.FirstOrDefault(d => d.NetworkAddress == na);
          if (device == null)
          {
            Log.Error($"Device in group table but missing in DB: {na}");
            continue;
          }

          AirDeviceType eyeDeviceType = device.FirmwareProductNumber.AppCodeNumber.Branch.Type.GetAirType();

          bool isDeviceNetworked = false;
          try
          {
            if (await client.AddToNetwork(edgeDeviceId, na, groupId, eyeDeviceType).ConfigureAwait(false))
            {
              await client.SetnEcydAddressAsync(na.ToDeviceId(), edgeDeviceAddress).ConfigureAwait(false);
              isDeviceNetworked = true;
            }
            else
            {
              // A false result from AddToNetwork counts as a failure, and so does a missing
              // response below.
              hasFailures = true;
            }
          }
          catch (NoPacketResponseReceivedException e)
          {
            AppAnalytics.TrackException(
              e, "Device network error",
              new Dictionary<string, string>
              {
                { "deviceId", device.CloudId }
              }
            );
            Log.Error($"Failed to network: {na}");
            hasFailures = true;
          }

          if (isDeviceNetworked)
          {
            device.IsNetworked = true;
            await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
            RespondAddDevice(device.CloudId);
          }
          else
          {
            RespondAddDevice(device.CloudId, false);
          }
        }

        // Clean up the devices that are no longer in the local DB
        foreach (NetworkAddress na in toBeDeletedData)
        {
          try
          {
            await client.DropFromNetwork(edgeDeviceId, na, groupId).ConfigureAwait(false);
          }
          catch (NoPacketResponseReceivedException e)
          {
            AppAnalytics.TrackException(
              e, "Drop device error",
              new Dictionary<string, string>
              {
                { "groupId", groupId.ToString() },
                { "networkAddress", na.ToString() }
              }
            );
            Log.Error($"Failed to clear: {na}");
            hasFailures = true;
          }
        }

        return !hasFailures;
      }

      private async Task<bool> PushGroupData(RedboxBleClient client, Group group)
      {
        // Set the group label one last time to reconcile
        GroupLabelPayload payload = GroupLabelPayload.FromValues(group.GroupId, group.Name);
        // A false result from the label write stops the push before any battery data is cleared.
        if (!await client.SetGroupLabel(payload).ConfigureAwait(false))
        {
          return false;
        }

        // The battery device data is cleared before all battery devices are pushed again, so the
        // edge device holds only the current set.
        await client.ClearBatteryDeviceData(group.GroupId).ConfigureAwait(false);
        bool hasFailures = false;

        // Push the group data to the battery powered devices
        List<Device> batteryDevices = Models.Devices.Where(d => !d.IsLinePowered).ToList();
        foreach (Device batteryDevice in batteryDevices)
        {
          try
          {
            await PushBatteryDeviceDataTonEcy(client, batteryDevice).ConfigureAwait(false);
            batteryDevice.IsNetworked = true;
            await Models.Devices.UpdateAsync(batteryDevice).ConfigureAwait(false);
            RespondAddDevice(batteryDevice.CloudId);
          }
          catch (NoPacketResponseReceivedException e)
          {
            AppAnalytics.TrackException(
              e, "Push battery device data error",
              new Dictionary<string, string>
              {
                { "deviceId", batteryDevice.CloudId }
              }
            );
            Log.Error($"Failed to push battery device data: {batteryDevice.NetworkAddress}");
            hasFailures = true;
          }
        }

        return !hasFailures;
      }
    }
}
