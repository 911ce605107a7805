/*
 * Provisions access points into a WRC group and deletes devices from one, reporting progress to
 * the caller on a separate route for each operation. Both paths find the group by cloud id and
 * record an analytics event first. Provisioning hands the work to ProvisionWrcDevices, cleans the
 * group's output tracking lists, then sends a final success or failed status. Deletion builds an
 * address-to-key map of the matching devices and runs the removal through OnWrcConfigurator, with
 * one callback for when the configurator is reached and one for when it is not, then responds once
 * with success and failed counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core.Base;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    public class DevicesController : BaseController
    {
        private const string DeviceAddProgressRoute = "provisionDevices:progress";
        private static readonly ILog Log = LogProvider.For<DevicesController>();
        private const string DeviceDeleteProgressRoute = "deviceDelete:progress";
        
        public DevicesController(App app) : base(app) { }

        public async Task ProvisionDevices(string groupId, List<Guid> accessPointIds)
        {
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
            {
                ["groupId"] = groupId,
                ["accessPointCount"] = accessPointIds.Count.ToString()
            });
            Log.Debug("####################++++++++++++++++++ Provision Devices ++++++++++++++++++++####################");
            var deviceAddProgress = new WrcProgress(0, WrcTaskStatus.InProgress, accessPointIds.Count());
            // Seeds an empty set under the provisioned-nodes key so the progress object already
            // has that entry before provisioning starts.
            deviceAddProgress.CompletedIdsByProcess[ProvisionedNodesProgressKey] = new HashSet<string>();

            // FirstOrDefault gives null for an unknown groupId, so the property access that
            // follows throws a NullReferenceException.
            var group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);

            var _ = group.SmartphoneUnicastAddress;

            var succeeded = await ProvisionWrcDevices(group, accessPointIds, DeviceAddProgressRoute, deviceAddProgress, new byte[]{}, group.ConfiguratorUnicastAddress, true)
                .ConfigureAwait(continueOnCapturedContext: false);

            // Runs whether or not provisioning succeeded, and before the final status is sent.
            await CleanOutputTrackingLists(groupId).ConfigureAwait(continueOnCapturedContext: false);

            var status = succeeded ? WrcTaskStatus.Success : WrcTaskStatus.Failed;

            SendWrcProgress(DeviceAddProgressRoute, deviceAddProgress, status);

            PrintGroupComposition();
        }

        public async Task Delete(string groupId, List<string> deviceIds)
        {
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
            {
                ["groupId"] = groupId,
                ["deviceCount"] = deviceIds.Count.ToString()
            });
            Log.Debug("####################++++++++++++++++++ Delete Devices ++++++++++++++++++++####################");
            var failedDeviceCount = 0;
            bool deleteSuccessful = false;

            var group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);
            var smartphoneDeviceAddress = group.SmartphoneUnicastAddress;

            var deviceDeleteProgress = new WrcProgress(0, WrcTaskStatus.InProgress, deviceIds.Count());

            // Keys are primary unicast addresses, so two matching devices with the same address
            // make ToDictionary throw. Ids with no matching device in this group are dropped here
            // and never counted.
            var devices = Models.WrcDevices
                .Where(d => d.GroupCloudId == groupId && deviceIds.Contains(d.CloudId))
                .ToDictionary(x => x.PrimaryUnicastAddress, x => (x.UUID, x.DeviceKey));

            await OnWrcConfigurator(group, async (client, configuratorAddress) =>
            {
                // When nothing matches, the default KeyValuePair has a null Key, which is what the
                // check below tests.
                var cNode = devices.FirstOrDefault(d => d.Key == configuratorAddress);
                if (cNode.Key != null)
                {
                    // The configurator is kept out of the deletion and also out of devices.Count,
                    // which the reported counts use.
                    devices.Remove(cNode.Key);
                    Log.Error("Configurator node found in the delete list, removed it");
                }

                var failedCount = await DeleteDevices(client, devices,
                        deviceDeleteProgress, smartphoneDeviceAddress, configuratorAddress, groupId)
                    .ConfigureAwait(continueOnCapturedContext: false);

                failedDeviceCount = failedCount;

                deleteSuccessful = failedDeviceCount == 0;

            }, _ =>
            {
                // When the configurator cannot be reached, the result is reported as failed and
                // every device is counted as failed.
                deleteSuccessful = false;
                // Counts the devices left after the configurator check, not the requested ids.
                failedDeviceCount = devices.Count;
                return TaskTools.NoOp();
            }).ConfigureAwait(continueOnCapturedContext: false);

            var status = deleteSuccessful ? WrcTaskStatus.Success : WrcTaskStatus.Failed;

            var list = new List<object>
            {
                new
                {
                    // Always reported as complete, because this is the single final response for
                    // the delete.
                    progress = 100,
                    status = status,
                    completedIdsByProcess = new
                    {
                        success = devices.Count() - failedDeviceCount,
                        failed = failedDeviceCount
                    }
                }
            };

            Respond(DeviceDeleteProgressRoute, list);
        }
    }
}
