/*
 * Finds nLight AIR devices over BLE, connects to them and runs caller-supplied work on each
 * connection, reporting progress to the front end through Respond routes. Most discovery methods
 * start a BLE scan with its own CancellationTokenSource and register it with
 * App.RegisterCancellableTask, so the front end can stop it by the returned cancellation id. They
 * also announce the search and turn cancellation into a null or false result. ConnectToActiveState
 * keeps one long-lived client in ActiveStateClient and starts a keep-alive loop tied to
 * _activeModeCancellationTokenSource without awaiting it. The remaining helpers build RF settings
 * payloads, pick a channel, rebuild behaviors and push or clear battery device data.
 */
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using Newtonsoft.Json.Linq;

namespace ZalviRen.Redbox.Application.Controllers
{
   /// <summary>
   /// Provides API methods for nLight AIR operations that need to be provisionable by
   /// a controller action. If this type becomes unmanageable, we will either break it
   /// out into more concrete controller components or implement these methods as
   /// extension methods in new controllers.
   /// </summary>
   public abstract partial class BaseController : Common.CommonBaseController
   {
      #region Battery Powered Device Discovery

      /// <summary>
      /// Loops until every listed device has been handled or the user cancels. Each round scans for
      /// any still-remaining device by network address, removes the one that answered, connects,
      /// checks the BLE key against the group key and then runs delegatedTask. The result is false
      /// if any delegated task returns false, any connection fails, a scan yields nothing or an
      /// unlisted sensor, or the search is cancelled. For example, with three devices where only
      /// the second fails to connect, the third is still processed and the result is false.
      /// </summary>
      private async Task<bool> ForEachBatteryDeviceInPostWake(GroupId groupId, BatteryDeviceType batteryDeviceType,
         IEnumerable<Device> devices, Func<Device, RedboxBleClient, Task<bool>> delegatedTask,
         Func<Device, bool, Task> onFailure = null)
      {
         bool success = true;
         // A private copy lets devices be removed as they answer without touching the caller's
         // sequence.
         var remainingDevices = new List<Device>(devices);
         // The group key comes from the first device and is used for key validation on every
         // connection. An empty list gives null here, the loop never runs and the method returns
         // true.
         var groupKey = devices.FirstOrDefault()?.GroupCloudId;

         var wakeUpRoute = DeviceWakeUpRouteFromType(batteryDeviceType, false);
         while (remainingDevices.Count > 0)
         {
            // A new source is made each round because each scan is registered under its own
            // cancellation id.
            var cancellationSource = new CancellationTokenSource();
            var searchTask = Ble.WaitForAnyBatteryDevice(
               groupId,
               remainingDevices.Select(d => d.NetworkAddress),
               cancellationSource.Token);

            var cancellationId = App.RegisterCancellableTask(searchTask, cancellationSource);
            // Tells the front end which cloud ids are still waiting and which cancellation id
            // stops this round.
            Respond(wakeUpRoute, new
            {
               cloudIds = remainingDevices.Select(x => x.CloudId),
               cancellationId
            });

            try
            {
               var sensor = await searchTask.ConfigureAwait(false);
               if (sensor != null)
               {
                  // A sensor whose address is not in the remaining list leaves the list unchanged,
                  // and the next round waits for the same devices.
                  var device = remainingDevices.FirstOrDefault(x => x.NetworkAddress == sensor.NetworkAddress);
                  if (device != null)
                  {
                     // The device is removed before connecting, so a failed connection does not
                     // make the loop wait for it again.
                     remainingDevices.Remove(device);
                     Respond("device:gotWakeUp");
                     await Ble.WithConnectionTo(sensor,
                        async client =>
                        {
                           await ValidateBleKey(client, groupKey).ConfigureAwait(false);
                           var delegatedTaskResult = await delegatedTask(device, client).ConfigureAwait(false);
                           // Using &= means one false result stays false for the rest of the loop.
                           success &= delegatedTaskResult;
                        }, taskCancelled =>
                        {
                           success = false;
                           var wasSwitch = batteryDeviceType == BatteryDeviceType.Switch;
                           RespondWithError(wasSwitch
                              ? AppResources.FailedToConnectToSwitch
                              : AppResources.FailedToConnectToSensor);
                           // onFailure receives the device and whether the connection attempt was
                           // cancelled; with no callback a completed no-op task is returned.
                           return onFailure != null ? onFailure(device, taskCancelled) : TaskTools.NoOp();
                        }).ConfigureAwait(false);
                  }
                  else
                  {
                     success = false;
                  }
               }
               else
               {
                  success = false;
               }
            }
            catch (TaskCanceledException)
            {
               // On cancellation every device still waiting is reported to onFailure as cancelled,
               // and the loop stops without waiting for them.
               success = false;
               Respond("accessPoints:searchCanceledByUser", new { cancellationId });
               if (onFailure != null)
               {
                  foreach (var remainingDevice in remainingDevices)
                  {
                     await onFailure(remainingDevice, true).ConfigureAwait(false);
                  }
               }

               break;
            }
         }

         return success;
      }

      /// <summary>
      /// Waits for a scan response carrying the same Id as the given device, passing 40000 as the
      /// scan limit. It returns true when one arrives and false on cancellation. Other exceptions
      /// propagate.
      /// </summary>
      protected async Task<bool> WaitForBatteryAccessPointWakeUp(RedboxDevice scanResponse)
      {
         var cancellationSource = new CancellationTokenSource();
         var accessPointId = scanResponse.Id;
         var searchTask = Ble.WaitForScanResponse(sr => sr.Id == accessPointId, cancellationSource.Token, 40000);
         var cancellationId = App.RegisterCancellableTask(searchTask, cancellationSource);
         var batteryDeviceType = scanResponse.IsSwitch ? BatteryDeviceType.Switch : BatteryDeviceType.Sensor;
         var wakeUpRoute = DeviceWakeUpRouteFromType(batteryDeviceType, true);
         try
         {
            Respond(wakeUpRoute, new {apId = accessPointId, cancellationId});
            await searchTask.ConfigureAwait(false);
            return true;
         }
         catch (TaskCanceledException)
         {
            return false;
         }
         finally
         {
            // Sent from finally so the front end gets the wake-up message whether the wait
            // succeeded, was cancelled or failed.
            Respond("device:gotWakeUp");
         }
      }

      #endregion

      #region Line Powered Device Discovery

      /// <summary>
      /// Waits for a scan response from the group's master node, matched by the group's GroupId and
      /// the MasterNode flag. It returns that device, or null on cancellation. When silently is
      /// true no front-end messages are sent and no search-timeout task is started.
      /// </summary>
      protected async Task<RedboxDevice> WaitForGroupedLinePoweredDevice(string groupKey, bool silently = false,
         int scanTimeout = -1)
      {
         // A scanTimeout of zero or more makes the source cancel itself after that many
         // milliseconds. The default of -1 leaves cancellation to the registered cancellation id.
         var cancellationSource = scanTimeout > -1 ? new CancellationTokenSource(scanTimeout) : new CancellationTokenSource();
         // A separate source is used only for the timeout task, so the finally block can stop that
         // task without affecting the search token.
         var approachGroup = new CancellationTokenSource();
         var currentGroup = Models.Groups.ById(groupKey);
         var searchTask = Ble.WaitForScanResponseDevice(
            g => g.GroupId == currentGroup.GroupId &&
                 g.Flags.HasFlag(RedboxDeviceFlags.MasterNode),
            cancellationSource.Token, 20000);

         var cancellationId = App.RegisterCancellableTask(searchTask, cancellationSource);
         Task delayTask = null;
         if (!silently)
         {
            // Started only for a non-silent search; the finally block cancels it through
            // approachGroup.
            delayTask = ScanResponseSearchTimeout(groupKey, cancellationId, approachGroup.Token);
         }

         try
         {
            var device = await searchTask.ConfigureAwait(false);
            return device;
         }
         catch (TaskCanceledException)
         {
            if (!silently)
            {
               Respond("accessPoints:searchCanceledByUser", new { cancellationId });
            }

            return null;
         }
         finally
         {
            // Whatever the search outcome, the timeout task is cancelled and awaited.
            // searchSucceeded is sent only if that task finishes without throwing
            // TaskCanceledException.
            if (!silently && delayTask != null)
            {
               approachGroup.Cancel();
               try
               {
                  await delayTask.ConfigureAwait(false);
                  Respond("accessPoints:searchSucceeded", new { groupId = groupKey });
               }
               catch (TaskCanceledException) { }
            }
         }
      }

      /// <summary>
      /// Runs delegatedTask on a connection to either the given device or, when none is given, the
      /// first matching master node found by a non-silent search. If that search returns null,
      /// onFailure is called with true and no connection is attempted.
      /// </summary>
      protected async Task OnAnyLinePoweredDeviceOf(
         string groupKey,
         Func<RedboxBleClient, Task> delegatedTask,
         Func<bool, Task> onFailure = null,
         RedboxDevice client = null)
      {
         
         RedboxDevice ap;

         if (client == null)
         {
            ap = await WaitForGroupedLinePoweredDevice(groupKey).ConfigureAwait(false);
            if (ap == null)
            {
               if (onFailure != null)
               {
                  await onFailure(true).ConfigureAwait(false);
               }

               return;
            }
         }
         else
         {
            ap = client;
         }
         await Ble.WithConnectionTo(ap, async bleClient =>
         {
            await ValidateBleKey(bleClient, groupKey).ConfigureAwait(false);
            await delegatedTask(bleClient).ConfigureAwait(false);
         }, taskCancelled => { return onFailure != null ? onFailure(taskCancelled) : TaskTools.NoOp(); }).ConfigureAwait(false);
      }
      
      /// <summary>
      /// Searches for the given device by its network address inside its cloud group and returns
      /// it, or null on cancellation. First throws if no loaded group has the device's
      /// GroupCloudId.
      /// </summary>
      protected async Task<RedboxDevice> WaitForGroupedDevice(Device device)
      {
         var cancellationSource = new CancellationTokenSource();
         var cloudGroup = Models.Groups.First(g => g.CloudId == device.GroupCloudId);
         var searchTask = Ble.WaitForScanResponseDevice(
            sw => sw.NetworkAddress == device.NetworkAddress &&
                  sw.GroupId == cloudGroup.GroupId,
            cancellationSource.Token, 20000);

         var cancellationId = App.RegisterCancellableTask(searchTask, cancellationSource);

         try
         {
            Respond("accessPoints:search", new {groupId = cloudGroup.CloudId, cancellationId});
            var sensor = await searchTask.ConfigureAwait(false);
            return sensor;
         }
         catch (TaskCanceledException)
         {
            return null;
         }
         finally
         {
            // Sent from finally, so the front end closes the search even when it was cancelled or
            // failed.
            Respond("accessPoints:searchSucceeded", new {groupId = cloudGroup.CloudId});
         }
      }

      /// <summary>
      /// Searches for a scan response with the edge device's network address and the EdgeDevice
      /// capability flag, returning it or null on cancellation. As with the grouped search, the
      /// found message is always sent from finally.
      /// </summary>
      private async Task<RedboxDevice> WaitForEdgeDevice(EdgeDevice device)
      {
         var cancellationSource = new CancellationTokenSource();
         var searchTask = Ble.WaitForScanResponseDevice(
            sr => sr.NetworkAddress == device.NetworkAddress && sr.Capabilities.HasFlag(RedboxDeviceCapabilities.EdgeDevice),
            cancellationSource.Token, 20000);

         var cancellationId = App.RegisterCancellableTask(searchTask, cancellationSource);

         try
         {
            Respond("edgeDevices:find", new {edgeDeviceId = device.CloudId, cancellationId});
            var edgeDevice = await searchTask.ConfigureAwait(false);
            return edgeDevice;
         }
         catch (TaskCanceledException)
         {
            return null;
         }
         finally
         {
            Respond("edgeDevices:found", new { edgeDeviceId = device.CloudId });
         }
      }

      #endregion

      /// <summary>
      /// Encapsulates the idea of opening a dedicated connection with an nLAV AP.
      /// <para>This will use the first AP it finds.</para>
      /// </summary>
      /// <param name="groupKey">The cloud ID of the group the AP belongs to.</param>
      /// <param name="onFailedToConnect">The action to take if the connection fails to be established.</param>
      /// <param name="onConnectTask">The Task to run immediately after successfully connecting to the AP.</param>
      /// <param name="activeStateKeepAlive">The long-running Task that keeps the BLE connection alive.</param>
      /// <param name="onConnectAction">The action to take as soon as the connection is established, before onConnectTask.</param>
      /// <param name="onAfterConnectAction">Another name for onConnectTask.</param>
      /// <param name="keepAliveLoop">Another name for activeStateKeepAlive.</param>
      /// <returns>Task.</returns>
      protected async Task ConnectToActiveState(string groupKey, Action onFailedToConnect = null, Func<Task<bool>> onConnectTask = null, Func<CancellationToken, Task> activeStateKeepAlive = null,
         Action onConnectAction = null, Func<Task<bool>> onAfterConnectAction = null, Func<CancellationToken, Task> keepAliveLoop = null)
      {
         // When both a parameter and its alias are given, the first-named parameter wins.
         onConnectTask = onConnectTask ?? onAfterConnectAction;
         activeStateKeepAlive = activeStateKeepAlive ?? keepAliveLoop;

         // If a client is already in active state, the method returns without invoking any
         // callback.
         if (IsClientInActiveState)
         {
            return;
         }

         if (activeStateKeepAlive == null)
         {
            activeStateKeepAlive = ActiveStateKeepAlive;
         }

         // A fresh source is created before the search. Its token is what the keep-alive loop
         // later watches.
         _activeModeCancellationTokenSource = new CancellationTokenSource();
         // If any commissioned line-powered device exists, the group master is searched for.
         // Otherwise a silent master-node search with a 20000 ms limit is used.
         var lineDevices = Models.Devices.ToList().Any(d => d.IsLinePowered && d.IsCommissioned);

         RedboxDevice scanResponse = null;
         if (lineDevices)
         {
            scanResponse = await WaitForGroupMaster(groupKey, true, null, false, null, 20000).ConfigureAwait(false);
         }
         else
         {
            scanResponse = await WaitForGroupedLinePoweredDevice(groupKey, true, 20000).ConfigureAwait(false);
         }
         
         if (scanResponse != null)
         {
            ActiveStateClient = await Ble.GetRedboxBleClientAsync(scanResponse.Id, true).ConfigureAwait(false);
            if (ActiveStateClient == null)
            {
               onFailedToConnect?.Invoke();
            }
            else
            {
               onConnectAction?.Invoke();

               if (onConnectTask != null)
               {
                  try
                  {
                     var success = await onConnectTask().ConfigureAwait(false);
                     // A false result from onConnectTask disconnects from active state.
                     if (!success)
                     {
                        await DisconnectFromActiveState().ConfigureAwait(false);
                     }
                  }
                  catch (Exception e)
                  {
                     // Exceptions from onConnectTask are tracked and logged but not rethrown.
                     AppAnalytics.TrackException(e, "Failed to execute Active State onConnect task",
                     new Dictionary<string, string>
                     {
                        {"groupKey", groupKey}
                     });

                     Log.Error("Active State onConnect task failed!");
                  }
               }

               // this must NOT block execution here!
               try
               {
                  // Reading Token throws ObjectDisposedException if the source was already
                  // disposed. In that case the client is cleared instead of starting the loop.
                  _activeModeKeepAliveTask = activeStateKeepAlive(_activeModeCancellationTokenSource.Token);
                  TaskTools.DontBlock(_activeModeKeepAliveTask);
               }
               catch (ObjectDisposedException)
               {
                  ActiveStateClient = null;
               }
            }
         }
         else
         {
            onFailedToConnect?.Invoke();
         }
      }

      /// <summary>
      /// Default keep-alive: pings the active client and then waits 3000 ms, until the token is
      /// cancelled. A cancelled delay is swallowed, and the loop condition then ends the loop. Any
      /// other exception disconnects from active state and stops the loop.
      /// </summary>
      private async Task ActiveStateKeepAlive(CancellationToken cancellationToken)
      {
         while (!cancellationToken.IsCancellationRequested)
         {
            try
            {
               await ActiveStateClient.Ping(DeviceId.RedboxConnectedId, 5).ConfigureAwait(false);
               await Task.Delay(3000, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
               Log.Debug("ActiveStateKeepAlive exception: " + ex.ToString());
               await DisconnectFromActiveState().ConfigureAwait(false);
               break;
            }
         }
      }

      /// <summary>
      /// Treats each value as a channel's noise reading and picks a channel with the lowest value,
      /// choosing at random among ties. For example, {A:5, B:3, C:3} yields B or C. An empty
      /// dictionary yields RfChannel.Unknown.
      /// </summary>
      public static RfChannel SelectBestChannelFromResults(Dictionary<RfChannel, int> results)
      {
         var rfChannel = RfChannel.Unknown;
         if (results.Count > 0)
         {
            var noises = results.Values.ToList();
            var potentialRfChannels = results.Where(kvp => kvp.Value == noises.Min()).Select(kvp => kvp.Key).ToList();
            var chosenRfChannelIndex = new Random().Next(potentialRfChannels.Count);
            rfChannel = potentialRfChannels[chosenRfChannelIndex];
         }

         return rfChannel;
      }

      /// <summary>
      /// Builds advanced RF settings using the PAN id of the current site. It passes 15 for
      /// battery-powered devices and 20 otherwise.
      /// </summary>
      protected AdvancedRfSettingsPayload BuildRfSettingsFor(
         GroupId groupId,
         NetworkAddress networkAddress,
         RfChannel rfChannel,
         NetworkAddress coordinatorAlias,
         NetworkAddress edgeAddress,
         bool isBatteryPowered = false)
      {
         var panId = Models.Sites.ById(Models.CurrentSiteId).PanId;
         return AdvancedRfSettingsPayload.FromValues(
            networkAddress,
            rfChannel,
            panId,
            groupId,
            isBatteryPowered ? 15 : 20,
            coordinatorAlias,
            edgeAddress
         );
      }

      /// <summary>
      /// Same PAN id lookup as the advanced overload, always passing 20 and no coordinator or edge
      /// addresses.
      /// </summary>
      protected RfSettingsPayload BuildRfSettingsFor(
         GroupId groupId,
         NetworkAddress networkAddress,
         RfChannel rfChannel)
      {
         var panId = Models.Sites.ById(Models.CurrentSiteId).PanId;
         return RfSettingsPayload.FromValues(
            networkAddress,
            rfChannel,
            panId,
            groupId,
            20
         );
      }

      /// <summary>
      /// Rebuilds behaviors from the group's commissioned devices and, unless told not to, sends
      /// them to the front end. If reconstruction throws, the error is tracked and logged, a
      /// user-facing error is shown only under an attached debugger, and null is returned, so
      /// callers must handle null.
      /// </summary>
      protected List<Behavior> RespondWithBehaviors(string groupKey, bool sendToFrontEnd = true)
      {
         var deviceList = Models.Devices.Where(d => 
            d.GroupCloudId == groupKey &&
            d.IsCommissioned).ToList();
         List<Behavior> behaviors = null;
         try
         {
            behaviors = BehaviorReconstruction.ReconstructBehaviors(deviceList);
         
            if (sendToFrontEnd) Respond("behaviors:updated", new { groupKey, behaviors });
         }
         catch (Exception e)
         {
            AppAnalytics.TrackException(e, "Behavior reconstruction error", new Dictionary<string, string>
            {
               {"groupKey", groupKey}
            });
            if (Debugger.IsAttached) RespondWithError(AppResources.BehaviorReconstructionException);
            Log.Error(e.ToString());
         }

         return behaviors;
      }

      /// <summary>
      /// Returns true only when the clear command completed. Only a missing packet response is
      /// caught and reported; other exceptions propagate.
      /// </summary>
      protected async Task<bool> TryToClearBatteryDeviceData(RedboxBleClient client, GroupId groupId)
      {
         var dataClearedSuccessfully = false;
         try
         {
            await client.ClearBatteryDeviceData(groupId).ConfigureAwait(false);
            dataClearedSuccessfully = true;
         }
         catch (NoPacketResponseReceivedException e)
         {
            AppAnalytics.TrackException(e, "Failed to clear battery device data",
               new Dictionary<string, string>
               {
                  {"groupId", groupId.ToString()}
               });
            Log.Error($"Failed to clear battery device data for {groupId}");
         }

         return dataClearedSuccessfully;
      }

      /// <summary>
      /// Writes the device's stored data to the battery device in a fixed order: label, firmware
      /// numbers, firmware versions, product and date codes, capabilities, then default settings. A
      /// failure in any of these propagates and stops the sequence.
      /// </summary>
      protected async Task PushBatteryDeviceDataTonEcy(RedboxBleClient client, Device device)
      {
         var deviceId = device.NetworkAddress.ToDeviceId();
         var label = DeviceUserLabelPayload.FromValues(deviceId, device.Label);
         await client.SetBatteryDeviceUserLabel(label).ConfigureAwait(false);
         var firmwareProductNumber = DeviceFWNumbersPayload.FromValues(deviceId, device.FirmwareProductNumber);
         await client.SetBatteryDeviceFwBlFwNumbers(firmwareProductNumber).ConfigureAwait(false);
         await client.SetBatteryDeviceFirmwareVersions(deviceId, device.FirmwareVersionPayload).ConfigureAwait(false);
         var productDateCodes = device.ModelNameAndDateCodePayload.GetDateCode();
         var productAndDateCodes =
            DeviceProductDateCodesPayload.FromValues(deviceId, device.ModelName, productDateCodes);
         await client.SetBatteryDeviceProductDateCodes(productAndDateCodes).ConfigureAwait(false);
         var capabilities = DeviceCapabilitiesPayload.FromValues(deviceId, device.CapabilitiesPayload);
         await client.SetBatteryDeviceCapabilities(capabilities).ConfigureAwait(false);
         await client.SetBatteryDeviceDefaultSettings(deviceId, device.DefaultSettingsPayload).ConfigureAwait(false);
         // Master settings, sent only when the default settings' format key says they exist, and
         // the first local settings entry are treated as optional. A missing response for either
         // is logged rather than thrown.
         try
         {
            if (device.DefaultSettingsPayload.SettingFormatKey.HasMasterSettings)
            {
               await client.SetBatteryDeviceMasterSettings(deviceId, device.MasterSettingsPayload).ConfigureAwait(false);
            }

            if (device.AirLocalSettings.Count > 0)
            {
               await client.SetBatteryDeviceGlobalSettings(deviceId, device.AirLocalSettings[0]).ConfigureAwait(false);
            }
         }
         catch (NoPacketResponseReceivedException e)
         {
            AppAnalytics.TrackException(e, "Failed to send additional battery device data",
               new Dictionary<string, string>
               {
                  {"deviceId", device.CloudId}
               });
            Log.Error("Failed to send additional battery device data for " + device.CloudId);
         }
      }

      /// <summary>
      /// A missing response is logged as a warning and swallowed, so the caller carries on whether
      /// or not the mode was set. Other exceptions propagate.
      /// </summary>
      protected async Task TrySetEdgeDeviceLegacyMode(RedboxBleClient client, DeviceId edgeDeviceId, bool legacyEnabled)
      {
         try
         {
            await client.SetEdgeDeviceLegacyMode(edgeDeviceId, legacyEnabled).ConfigureAwait(false);
         }
         catch (NoPacketResponseReceivedException e)
         {
            AppAnalytics.TrackException(e, "Failed to set edge device legacy mode",
               new Dictionary<string, string>
               {
                  {"mode", legacyEnabled.ToString()},
                  {"edgeDeviceId", edgeDeviceId.ToString()}
               });
            Log.Warn($"Failed to {(legacyEnabled ? "enable" : "disable")} edge device legacy mode: {e}");
         }
      }

      /// <summary>
      /// Parses the versions to numberOfSections parts and returns the radio and BLE versions as a
      /// single string in the form "900Mhz-x BLE-y".
      /// </summary>
      protected string FormatFirmwareVersions(Dictionary<VersionType, NumericVersion> firmwareVersions,
         int numberOfSections = 3)
      {
         ParseFirmwareVersions(firmwareVersions, numberOfSections,
            out var frontendVersion, out var blueToothVersion, out var bootloaderVersion);
         return $"900Mhz-{frontendVersion} BLE-{blueToothVersion}";
      }
   }
}
