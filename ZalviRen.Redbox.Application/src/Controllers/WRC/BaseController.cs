/*
 * Shared groundwork for the WRC controllers. It finds devices through timed Bluetooth LE scans and
 * opens configuration, smartphone-provisioning and mesh proxy connections, then hands the
 * connected client to a task the caller supplies, with an optional failure callback. Provisioning
 * chains these pieces: InviteBleMeshNode and ProvisionBleMeshNode produce a device key, a proxy
 * session then adds application keys and registers the node with the group's configurator, and
 * DiscoverDevice can read the node's settings into its record. Mesh sessions write the client's
 * application sequence number back to the stored group when they end, so the next session starts
 * from it. Results and progress reach the front end through Respond, which prefixes every route
 * with "wrc.", and group passcodes are kept both in Models and in secure storage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.WRC;
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Base;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Nodes;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;
using ZalviRen.WRC.Core.Payloads.JalrotraNode;
using Newtonsoft.Json;
using Xamarin.Essentials;
using BehaviorReconstruction = ZalviRen.Redbox.Application.Behaviors.WRC.BehaviorReconstruction;
using WrcDevice = ZalviRen.Redbox.Application.Models.ApplicationTypes.WrcDevice;
using WrcGroup = ZalviRen.Redbox.Application.Models.ApplicationTypes.WrcGroup;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    /// <summary>
    /// Abstract base whose protected helpers are called by derived WRC controllers. Its own state
    /// is limited to the four keychain-key builders and CurtsyInterval. Every connection goes
    /// through Ble and every stored record through Models, so helpers that touch the same group
    /// read and save the shared Models record rather than private copies.
    /// </summary>
    public abstract class BaseController : CommonBaseController
    {
        /// <summary>
        /// Outcome codes for passcode work: zero is success and each failure is negative.
        /// PasscodeMismatch shares the value -3 with FailedToVerifyPasscode, so the two compare
        /// equal and a switch statement cannot give them separate cases.
        /// </summary>
        public enum PasscodeResult
        {
            FailedToDiscoverNetwork = -4,
            FailedToVerifyPasscode = -3,
            PasscodeMismatch = FailedToVerifyPasscode,
            FailedToParsePasscode = -2,
            FailedToConnect = -1,
            Succeeded = 0,
        }
        private static readonly ILog Log = LogProvider.For<BaseController>();

        /// <summary>
        /// Front-end route for group-deletion progress. DeleteDevices sends one update on it for
        /// each device it tries.
        /// </summary>
        protected const string GroupDeleteRoute = "groupDelete:progress";
        /// <summary>
        /// Keys into WrcProgress.CompletedIdsByProcess. ProvisionWrcDevices adds access point ids
        /// under "provisioned" and DeleteDevices adds device UUIDs under "deleted".
        /// </summary>
        protected const string ProvisionedNodesProgressKey = "provisioned";
        protected const string DeletedNodesProgressKey = "deleted";

        /// <summary>
        /// Prefixes for secure-storage keys. The group or network id is appended to them, so a
        /// group with CloudId "g1" stores its passcode under "JOTPasscode-g1".
        /// </summary>
        private const string KeychainKeyGroupNetKeyPrefix = "JOTNetworkKey-";
        private const string KeychainKeyGroupPasscodePrefix = "JOTPasscode-";
        private const string KeychainKeyGroupConfigAppKeyPrefix = "JOTConfigAppKey-";
        private const string KeychainKeyGroupControlAppKeyPrefix = "JOTControlAppKey-";
        private const int PasscodeDigitLength = 6;
        private const int DefaultConfigurationPasscode = 647896;
        /// <summary>
        /// Four bytes from BitConverter, in the machine's byte order. OnWrcJalrotraConfigDevice
        /// uses them in place of the caller's passcode when it reuses a link that is already open.
        /// </summary>
        protected static readonly byte[] DefaultPasscode = BitConverter.GetBytes(DefaultConfigurationPasscode);
        private const int PasscodeSizeInBytes = 4;
        /// <summary>
        /// A single static two-byte array that every ProvisionBleMeshNode call passes as the net
        /// key index, so all controllers share the same instance.
        /// </summary>
        private static readonly byte[] netKeyIndex = new byte[2];

        /// <summary>
        /// The keychain-key builders are protected, non-readonly delegate fields rather than
        /// methods, so a derived controller can assign its own delegate to any of them.
        /// </summary>
        protected Func<string, string> PasscodeKeychainKeyFromGroupId = cloudId => KeychainKeyGroupPasscodePrefix + cloudId;
        protected Func<string, string> ConfigAppKeyKeychainKeyFromNetworkId = networkId => KeychainKeyGroupConfigAppKeyPrefix + networkId;
        protected Func<string, string> ControlAppKeyKeychainKeyFromNetworkId = networkId => KeychainKeyGroupControlAppKeyPrefix + networkId;
        protected Func<string, string> NetKeyKeychainKeyFromNetworkId = networkId => KeychainKeyGroupNetKeyPrefix + networkId;

        protected readonly TimeSpan CurtsyInterval = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Base scan wait in milliseconds. GetScanResponseToken adds the Ble scan delay to it, so
        /// the real wait is longer.
        /// </summary>
        private const int ScanResponseDefaultTimeout = 10000;

        protected BaseController(App app) : base(app) {}

        /// <summary>
        /// The form that names the work client and the failure callback complete; it runs the
        /// same connection work as the form below.
        /// </summary>
        protected Task OnWrcJalrotraConfigDevice(Guid accessPointId, byte[] configurationPasscode,
                                                 Func<WrcJalrotraConfigClient, Task> client,
                                                 Func<bool, Task> complete,
                                                 bool includeSecondChanceConnection)
        {
            // Forwards to the full overload with waitForDisconnect false and commitWrite left at
            // its default of false.
            return OnWrcJalrotraConfigDevice(accessPointId, configurationPasscode, client, complete,
                includeSecondChanceConnection: includeSecondChanceConnection, waitForDisconnect: false);
        }

        /// <summary>
        /// includeSecondChanceConnection makes one more scan and connection attempt when the first
        /// one finds no device or gets no connection. commitWrite closes the connection once the
        /// work is done and waits until it is closed, so the device commits what was written.
        /// </summary>
        protected async Task OnWrcJalrotraConfigDevice(Guid accessPointId, byte[] configurationPasscode, 
                                                      Func<WrcJalrotraConfigClient, Task> delegatedTask, 
                                                      Func<bool, Task> onFailure = null,
                                                      bool waitForDisconnect = false,
                                                      bool includeSecondChanceConnection = false,
                                                      bool commitWrite = false)
        {
            // A non-empty ConnectedAccessPointId means a link is already open. The work runs over
            // that link only when it goes to the requested access point. An open link to any other
            // device is reported as a failure and is not replaced.
            if (Ble.ConnectedAccessPointId != Guid.Empty)
            {
                Log.Info("Already connected to a device");
                if (Ble.ConnectedAccessPointId == accessPointId)
                {
                    // The client is fetched with DefaultPasscode, not configurationPasscode, so
                    // the caller's passcode plays no part on the reused-link path.
                    var client = await Ble.GetWrcJalrotraConfigBleClientAsync(accessPointId, DefaultPasscode, false)
                                          .ConfigureAwait(false);
                    if (client == null)
                    {
                        Log.Error("Connection exists, but cannot get the client");
                        if (onFailure != null)
                        {
                            await onFailure.Invoke(false).ConfigureAwait(false);
                        }

                        return;
                    }

                    if (client != null)
                    {
                        Log.Info("Pause the curtsy and continue on");
                        // Stopping the curtsy keeps the link up while the work runs. The front end
                        // receives accessPoints:curtsyStopped before the work starts.
                        await client.StopCurtsyAndStayConnected().ConfigureAwait(false);
                        Respond("accessPoints:curtsyStopped");
                        try
                        {
                            await delegatedTask.Invoke(client).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        finally
                        {
                            // CancelCurtsy sits in finally, so it runs whether the work returns or
                            // throws. The exception itself still reaches the caller.
                            client.CancelCurtsy();
                        }

                        // Only commitWrite closes this reused link, and DisconnectAllAsync drops
                        // every open connection, not just this one.
                        if (commitWrite)
                        {
                            await Ble.DisconnectAllAsync().ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    Log.Error("Unexpected connection exists to a different device");
                    if (onFailure != null)
                    {
                        await onFailure.Invoke(false).ConfigureAwait(false);
                    }

                    return;
                }
            }
            else
            {
                // Each scan waits 10000 ms plus the Ble scan delay and returns Guid.Empty when it
                // times out. A second scan is tried only with includeSecondChanceConnection, so
                // the longest search lasts two such periods.
                var discoveredId = await WaitForJalrotraConfigDevice(accessPointId, ScanResponseDefaultTimeout)
                                        .ConfigureAwait(false);
                if (discoveredId == Guid.Empty && includeSecondChanceConnection)
                {
                    discoveredId = await WaitForJalrotraConfigDevice(accessPointId, ScanResponseDefaultTimeout)
                                        .ConfigureAwait(false);
                }
                // Not finding the device reports onFailure(false), the same value the reused-link
                // failures above pass.
                if (discoveredId == Guid.Empty)
                {
                    if (onFailure != null)
                    {
                        await onFailure.Invoke(false).ConfigureAwait(false);
                    }

                    return;
                }

                // Both flags are captured by the lambdas below. workStarted turns true once the
                // connection has reached the work. secondChance records that the failure handler
                // chose a retry over reporting the failure.
                var workStarted = false;
                var secondChance = false;
                // The last argument is waitForDisconnect || commitWrite; on this path commitWrite
                // has no other effect than setting that wait flag.
                await Ble.WithWrcJalrotraConfigConnectionTo(discoveredId, configurationPasscode,
                    async client =>
                    {
                        workStarted = true;
                        await delegatedTask.Invoke(client).ConfigureAwait(false);
                    },
                    taskCancelled =>
                    {
                        // A connection that never reached the work gets its second chance
                        // before the failure is reported.
                        if (includeSecondChanceConnection && !workStarted && !taskCancelled)
                        {
                            // No failure is reported here; the retry below decides the final
                            // outcome.
                            secondChance = true;
                            return TaskTools.NoOp();
                        }
                        // A cancelled task, or a failure after the work began, goes straight to
                        // onFailure with the helper's cancellation flag, because a retry could
                        // repeat writes the work already made.
                        return onFailure == null ? TaskTools.NoOp() : onFailure.Invoke(taskCancelled);
                    },
                    waitForDisconnect || commitWrite)
                    .ConfigureAwait(false);

                // The retry connects once more to the id already discovered, without scanning
                // again, and its failures go to onFailure with no further retry. Example: the
                // first connect fails before the work, not cancelled, with
                // includeSecondChanceConnection true, so secondChance becomes true. One more
                // connect follows, and if it also fails, onFailure(false) is called.
                if (secondChance)
                {
                    await Ble.WithWrcJalrotraConfigConnectionTo(discoveredId, configurationPasscode,
                        delegatedTask,
                        taskCancelled => onFailure == null ? TaskTools.NoOp() : onFailure.Invoke(taskCancelled),
                        waitForDisconnect || commitWrite)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Finds the access point while it advertises the smartphone-provisioning flag and runs the
        /// work over a provisioning connection opened with configurationPasscode. Unlike the
        /// Jalrotra path, it never reuses an open link, scans only once, and reports a failed scan
        /// as onFailure(true).
        /// </summary>
        protected async Task OnWrcSmartphoneProvisioningDevice(Guid accessPointId, byte[] configurationPasscode, 
                                                               Func<WrcSmartphoneProvisioningClient, Task> delegatedTask, 
                                                               Func<bool, Task> onFailure = null,
                                                               bool waitForDisconnect = false)
        {
                var discoveredId = await WaitForSmartphoneProvisioningDevice(accessPointId)
                                        .ConfigureAwait(false);
                if (discoveredId == Guid.Empty)
                {
                    if (onFailure != null)
                    {
                        await onFailure.Invoke(true).ConfigureAwait(false);
                    }

                    return;
                }

                // The wrapper lambda only forwards to delegatedTask. Connection failures pass the
                // helper's cancellation flag to onFailure unchanged.
                await Ble.WithWrcSmartphoneProvisioningConnectionTo(discoveredId, configurationPasscode,
                        async client =>
                        {
                            await delegatedTask.Invoke(client).ConfigureAwait(false);
                        },
                        taskCancelled => onFailure == null ? TaskTools.NoOp() : onFailure.Invoke(taskCancelled),
                        waitForDisconnect)
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Decodes the group's stored hex network key, both application keys and the IV index, then
        /// calls the byte-array overload with the group's saved sequence number. The device key
        /// comes from the caller because it belongs to one node, not to the group.
        /// </summary>
        protected async Task OnWrcProxyDevice(Guid accessPointId, WrcGroup group, byte[] deviceKey,
                                              Func<BleMeshProxyClient, Task> delegatedTask,
                                              Func<bool, Task> onFailure = null,
                                              bool waitForDisconnect = false)
        {
            // get the binary forms from the stored group credentials
            byte[] networkKey = BitHelper.HexToBytes(group.NetworkKey);
            byte[] configAppKey = BitHelper.HexToBytes(group.ConfigApplicationKey);
            byte[] controlAppKey = BitHelper.HexToBytes(group.ControlApplicationKey);
            byte[] ivIndex = BitHelper.HexToBytes(group.IvIndex);

            await OnWrcProxyDevice(accessPointId, networkKey, configAppKey, controlAppKey, deviceKey, ivIndex, group.SequenceNumber,
                delegatedTask, onFailure, waitForDisconnect).ConfigureAwait(false);
        }

        /// <summary>
        /// Scans for the proxy by access point id, connects with the given keys, IV index and
        /// starting sequence number, and runs the caller's work inside DelegatedTask, which saves
        /// the sequence number afterwards.
        /// </summary>
        protected async Task OnWrcProxyDevice(Guid accessPointId, byte[] networkKey, byte[] applicationConfigurationKey,
                                              byte[] applicationControlKey, byte[] deviceKey, byte[] ivIndex, 
                                              int sequenceNumber,
                                              Func<BleMeshProxyClient, Task> delegatedTask,
                                              Func<bool, Task> onFailure = null,
                                              bool waitForDisconnect = false)
        {
            // Set only once the connection reaches DelegatedTask. It stays null when no connection
            // opened, and that skips the save in finally.
            BleMeshProxyClient meshClient = null;

            async Task DelegatedTask(BleMeshProxyClient client)
            {
                try
                {
                    meshClient = client;
                    await delegatedTask(meshClient).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // save off the sequence number so that it does not reset
                    var group = Models.WrcGroups.FirstOrDefault(g => g.NetworkKey == BitHelper.BytesToHex(networkKey));
                    if (group != null && meshClient != null)
                    {
                        group.SequenceNumber = meshClient.AppSequenceNumber;
                        await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                    }
                }
            }

            // Returns null when no proxy with this id advertises before the scan token expires.
            var bleDevice = await WaitForBleMeshProxyDevice(accessPointId).ConfigureAwait(false);

            if (bleDevice == null)
            {
                Log.Error("OnWrcProxyDevice failure! Null bleDevice");
                if (onFailure != null)
                {
                    // Both not-found cases, a null device and an empty id, report onFailure(true)
                    // and return without connecting.
                    await onFailure.Invoke(true).ConfigureAwait(false);
                }

                return;
            }

            var discoveredId = bleDevice.Id;
            if (discoveredId == Guid.Empty)
            {
                if (onFailure != null)
                {
                    await onFailure.Invoke(true).ConfigureAwait(false);
                }

                return;
            }

            // The helper receives DelegatedTask, not the caller's task, so the caller's work only
            // runs wrapped by the sequence-number save.
            await Ble.WithWrcProxyConnectionTo(discoveredId, networkKey, applicationConfigurationKey,
                 applicationControlKey, deviceKey, ivIndex, sequenceNumber, DelegatedTask, taskCancelled =>
                onFailure == null ? TaskTools.NoOp() : onFailure.Invoke(taskCancelled), waitForDisconnect).ConfigureAwait(false);
        }

        /// <summary>
        /// OnWrcConfigurator with the work named client and the failure handler named complete,
        /// without waiting for the link to drop.
        /// </summary>
        protected Task OnWrcConfigurator(WrcGroup group, Func<BleMeshProxyClient, UnicastAddress, Task> client,
                                         Func<bool, Task> complete)
        {
            return OnWrcConfigurator(group, client, complete, false);
        }

        /// <summary>
        /// Runs work against the group's configurator node and passes it the configurator's unicast
        /// address. With a link already open, it reuses that link. Otherwise it scans for a proxy
        /// on the group's network in smartphone-provisioning mode and connects with the group's
        /// keys and the configurator's own device key.
        /// </summary>
        protected async Task OnWrcConfigurator(WrcGroup group, Func<BleMeshProxyClient, UnicastAddress, Task> delegatedTask, 
                                               Func<bool, Task> onFailure = null,
                                               bool waitForDisconnect = false)
        {
            if (Ble.ConnectedAccessPointId != Guid.Empty)
            {
                Log.Info("Already connected to a Proxy");
                // The reused link is taken to be the configurator. Its record is looked up by the
                // group's stored ConfiguratorUnicastAddress, and the record's UUID selects the
                // client.
                var configuratorAddress = group.ConfiguratorUnicastAddress;
                var device = Models.WrcDevices.FirstOrDefault(d => d.GroupCloudId == group.CloudId && d.PrimaryUnicastAddress == configuratorAddress);
                if (device != null)
                {
                    // A null client means the open link does not go to this configurator, so the
                    // work does not run and onFailure(true) is reported.
                    var client = Ble.GetBleMeshProxyClientFromUUID(device.UUID);
                    if (client == null)
                    {
                        Log.Error("Unexpected connection exists to a different device");
                        if (onFailure != null)
                        {
                            await onFailure.Invoke(true).ConfigureAwait(false);
                        }
                        return;
                    }
                    Log.Info("Pause the curtsy and continue on");
                    await client.StopCurtsyAndStayConnected().ConfigureAwait(false);
                    // The notice carries the group's CloudId so the front end can tell which
                    // group's curtsy stopped.
                    Respond("group:curtsyStopped", new { Id = group.CloudId });
                    try
                    {
                        await delegatedTask(client, configuratorAddress).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        client.CancelCurtsy();
                    }

                    // On this path waitForDisconnect waits on the client itself after the work,
                    // instead of being passed to a connection helper.
                    if (waitForDisconnect)
                    {
                        await client.WaitForDisconnect().ConfigureAwait(false);
                    }
                }
                else
                {
                    Log.Error("Configurator is not in the database, cannot continue");
                    if (onFailure != null)
                    {
                        await onFailure.Invoke(true).ConfigureAwait(false);
                    }
                    return;
                }
            }
            else
            {
                // The scan matches on NetworkId and the smartphone-provisioning flag, so any proxy
                // on the group's network can answer, not one chosen device.
                var bleDevice = await WaitForGroupConfiguratorDevice(group.NetworkId).ConfigureAwait(false);

                if (bleDevice == null)
                {
                    if (onFailure != null)
                    {
                        await onFailure.Invoke(true).ConfigureAwait(false);
                    }
                    return;
                }

                // The advertised DeviceId is formatted as four uppercase hex digits, so 0x1A gives
                // "001A". The device record is found only when PrimaryUnicastAddress.ToString()
                // produces the same text; otherwise onFailure(true) is reported.
                var bleDeviceAddress = bleDevice.WrcInfo.DeviceId.ToString("X4");
                var configuratorDevice = Models.WrcDevices.FirstOrDefault(d => d.GroupCloudId == group.CloudId && d.PrimaryUnicastAddress.ToString() == bleDeviceAddress);

                if (configuratorDevice == null)
                {
                    if (onFailure != null)
                    {
                        await onFailure.Invoke(true).ConfigureAwait(false);
                    }
                    return;
                }

                BleMeshProxyClient meshClient = null;
                byte[] networkKey = BitHelper.HexToBytes(group.NetworkKey);
                byte[] configAppKey = BitHelper.HexToBytes(group.ConfigApplicationKey);
                byte[] controlAppKey = BitHelper.HexToBytes(group.ControlApplicationKey);
                byte[] ivIndex = BitHelper.HexToBytes(group.IvIndex);
                byte[] deviceKey = BitHelper.HexToBytes(configuratorDevice.DeviceKey);
                // The configurator address is built from that same text, so the work receives the
                // address of the device actually reached, not the one stored earlier.
                UnicastAddress deviceAddress = new UnicastAddress(bleDeviceAddress);
                UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;

                async Task DelegatedTask(BleMeshProxyClient client)
                {
                    try
                    {
                        meshClient = client;
                        // The proxy that was reached becomes the group's configurator and is saved
                        // before any mesh traffic, so a later reused-link call finds its record by
                        // this address.
                        group.ConfiguratorUnicastAddress = deviceAddress;
                        await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                        meshClient.DeviceUUID = configuratorDevice.UUID;
                        // The proxy filter is set to the smartphone's address and that address is
                        // then added, so messages addressed to the phone are relayed over this
                        // link. The caller's work runs only after both steps.
                        await meshClient.SetProxyFilter(smartphoneDeviceAddress).ConfigureAwait(false);
                        await meshClient.AddProxyFilterAddress(smartphoneDeviceAddress, smartphoneDeviceAddress).ConfigureAwait(false);
                        await delegatedTask(meshClient, deviceAddress).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // save off the sequence number so that it does not reset
                        group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == group.CloudId);
                        if (group != null && meshClient != null)
                        {
                            group.SequenceNumber = meshClient.AppSequenceNumber;
                            await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                        }
                    }
                }

                // The failure handler ignores the helper's cancellation flag and always reports
                // onFailure(false).
                await Ble.WithWrcProxyConnectionTo(bleDevice.Id, networkKey, configAppKey,
                     controlAppKey, deviceKey, ivIndex, group.SequenceNumber, DelegatedTask, 
                     _ =>
                        onFailure == null ? TaskTools.NoOp() : onFailure.Invoke(false), 
                     waitForDisconnect)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Connects to a device advertising for mesh provisioning and sends the invite. On success
        /// it returns the open client with the node's capabilities. A scan timeout, a failed
        /// connect or an exception gives (null, null). A null invite reply gives (client, null)
        /// with that client already disconnected, so callers must check both values.
        /// </summary>
        protected async Task<(BleMeshProvisioningClient, ProvisioningCapabilitiesPdu)> InviteBleMeshNode(Guid accesspointId)
        {
            BleMeshProvisioningClient provisioningClient = null;
            ProvisioningCapabilitiesPdu provisioningCapabilities = null;
            try
            {
                var bleDevice = await WaitForBleMeshProvisioningDevice(accesspointId).ConfigureAwait(false);
                if (bleDevice == null)
                {
                    Log.Error($"Device Provisioning Invite: Failed waiting for device {accesspointId}");
                    return (null, null);
                }

                provisioningClient = await Ble.GetBleMeshProvisioningClientAsync(bleDevice.Id, true).ConfigureAwait(false);
                if (provisioningClient == null)
                {
                    Log.Error($"Device Provisioning Invite: Failed to connect to device {accesspointId}");
                    return (null, null);
                }

                // The advertised UUID is copied onto the client so that ProvisionWrcDevices can
                // read it after the invite.
                provisioningClient.DeviceUUID = bleDevice.DeviceUUID;

                provisioningCapabilities = await provisioningClient.InviteBleMeshNode().ConfigureAwait(false);

                if (provisioningCapabilities == null)
                {
                    Log.Error("Device Provisioning Invite: Invitation failed");
                }

                return (provisioningClient, provisioningCapabilities);
            }
            catch (Exception e)
            {
                Log.ErrorException($"Error while inviting device {accesspointId}", e);
                return (null, null);
            }
            finally
            {
                // The finally disconnects whenever a client exists but no capabilities came back,
                // which covers both a null reply and an exception after connecting. A successful
                // invite leaves the link open for ProvisionBleMeshNode.
                if (provisioningCapabilities == null && provisioningClient != null)
                {
                    await provisioningClient.DisconnectAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Sends the network key, IV index and unicast address to the invited node, then closes the
        /// provisioning link. Returns the node's device key, or null when the node gave none or an
        /// exception was caught.
        /// </summary>
        protected async Task<byte[]> ProvisionBleMeshNode(BleMeshProvisioningClient client,
            byte[] networkKey, byte[] ivIndex, byte[] unicastAddress)
        {
            try
            {
                var deviceKey = await client.ProvisionBleMeshNode(networkKey, ivIndex, unicastAddress, netKeyIndex)
                                            .ConfigureAwait(false);
            
                // The link closes before the key is checked, so it also closes when the key is
                // null. The node is reached afterwards only through a proxy connection.
                await client.DisconnectAsync().ConfigureAwait(false);

                if (deviceKey == null)
                {
                    Log.Error("Failed to provision device");
                }

                return deviceKey;
            }
            catch (Exception e)
            {
                Log.ErrorException("Error provisioning device", e);
                return null;
            }
        }

        /// <summary>
        /// Provisions each access point in turn and adds it to the group, sending progress after
        /// each success. Returns true only when every listed device succeeded, so an empty list
        /// gives true. A break caused by address trouble leaves the remaining devices untouched and
        /// the result false.
        /// </summary>
        protected async Task<bool> ProvisionWrcDevices(WrcGroup group, List<Guid> devicesToProvision, string route, WrcProgress progress,
                                                    byte[] configurationPasscodeBytes, UnicastAddress configuratorAddress, 
                                                    bool discoverDevice = false)
        {
            // succeeded is reused. It first holds the address-block refresh result, then is reset
            // before each proxy session and set by the work only on full success.
            bool succeeded = false;
            int devicesProvisioned = 0;
            byte[] networkKey = BitHelper.HexToBytes(group.NetworkKey);
            byte[] ivIndex = BitHelper.HexToBytes(group.IvIndex);
            UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;

            foreach (var deviceToProvision in devicesToProvision)
            {
                var accessPointId = deviceToProvision;
                // The pool is topped up when its largest free range holds fewer than ten
                // addresses. For example, a largest range of 8 asks the configurator for a new
                // block before this device is invited.
                if (Models.GetLargestAddressRange(group.CloudId) < 10)
                {
                    // If we don't have enough addresses left find new ones...
                    succeeded = await GetUnicastAddresses(group).ConfigureAwait(false);
                    if (!succeeded)
                    {
                        Log.Error("Unable to get addresses from the configurator");
                        break;
                    }
                }

                // An invite failure skips only this device, and the loop continues with the next
                // one.
                var (provisioningClient, capabilities) = await InviteBleMeshNode(accessPointId).ConfigureAwait(false);
                if (provisioningClient == null || capabilities == null)
                {
                    Log.Error($"Failed to invite the node {accessPointId}"); 
                    continue;
                }

                var deviceUUID = provisioningClient.DeviceUUID;
                // One address is reserved for each element the node reports, so three elements
                // reserve three. The lowest index becomes the primary address passed to
                // provisioning, and the node's further elements follow it.
                var unicastAddresses = await Models.GetUnicastAddresses(group.CloudId,
                    capabilities.NumberOfElements).ConfigureAwait(false);

                if (!unicastAddresses.Any())
                {
                    Log.Error("Unable to get device addresses");
                    break;
                }

                var unicastAddress = unicastAddresses.OrderBy(u => u.Index).First().ToBytes();

                var devicekey = await ProvisionBleMeshNode(provisioningClient, networkKey, ivIndex, unicastAddress).ConfigureAwait(false);

                if (devicekey == null)
                {
                    Log.Error("Unable to provision the device");
                    continue;
                }

                // The group is reloaded so this proxy session starts from the sequence number
                // saved by earlier sessions in the loop.
                group = Models.WrcGroups.ById(group.CloudId);
                succeeded = false;

                await OnWrcProxyDevice(accessPointId, group, devicekey, 
                // Configure the smartphone as a subscriber to the device
                async client =>
                {
                    // Setting the proxy filter to the phone's address lets the node's replies
                    // reach the phone over this link.
                    await client.SetProxyFilter(smartphoneDeviceAddress).ConfigureAwait(false);
                    await client.AddProxyFilterAddress(smartphoneDeviceAddress, smartphoneDeviceAddress).ConfigureAwait(false);

                    var deviceAddress = new UnicastAddress(unicastAddress);
                    // Both the configuration and the control application keys must be accepted. If
                    // either status is not Success, the work returns with succeeded still false
                    // and the device is not saved.
                    var configStatus = await client.ConfigAppKeyAdd(smartphoneDeviceAddress, deviceAddress,
                                        BitHelper.HexToBytes(group.ConfigApplicationKey),
                                        ApplicationKeyType.Configuration).ConfigureAwait(false);

                    var controlStatus = await client.ConfigAppKeyAdd(smartphoneDeviceAddress, deviceAddress,
                                        BitHelper.HexToBytes(group.ControlApplicationKey),
                                        ApplicationKeyType.Control).ConfigureAwait(false);

                    if (configStatus.Status != ProfileStatusCode.Success || controlStatus.Status != ProfileStatusCode.Success)
                    {
                        Log.Error($"Application Key failed to write.  Config key status {configStatus.Status}," +
                                  $" control key status {controlStatus.Status}");
                        return;
                    }

                    // With all the keys for secure communication, add the node.
                    if (!await client.AddNode(smartphoneDeviceAddress, configuratorAddress, deviceUUID,
                                              deviceAddress, BitHelper.BytesToHex(devicekey),
                                              capabilities.NumberOfElements, NodeAddFlag.None)
                                              .ConfigureAwait(false))
                    {
                        Log.Error("Failed to add the node");
                        return;
                    }

                    // Smartphone reads the response from the configurator and queries it for confirmation
                    if (!await client.NodeRegistrationConfirmation(smartphoneDeviceAddress, deviceAddress)
                            .ConfigureAwait(false))
                    {
                        Log.Error("Failed to receive confirmation that the node was added");
                        return;
                    }

                    var setLabel = await client.SetSiteLabel(smartphoneDeviceAddress, deviceAddress, group.Name).ConfigureAwait(false);
                    // An empty passcode is fetched from the configurator. The parameter is
                    // captured by this lambda, so fetched bytes stay in it and later devices in
                    // the loop reuse them without fetching again. If the fetch throws, the node is
                    // reset.
                    if (configurationPasscodeBytes.Length == 0)
                    {
                        try
                        {
                            configurationPasscodeBytes = await client.GetConfigurationPasscode(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            await client.ResetNode(smartphoneDeviceAddress, deviceAddress).ConfigureAwait(false);
                        }
                    }
                    var setPasscode = await client.SetConfigurationPinCode(smartphoneDeviceAddress, deviceAddress, configurationPasscodeBytes).ConfigureAwait(false);

                    // The label and passcode results are checked together, after both writes have
                    // been sent.
                    if (!setLabel || !setPasscode)
                    {
                        Log.Error("Failed to set the site label or configuraton pass code");
                        return;
                    }
                    var compositionDataPage0 = await client.GetCompositionDataPage0(smartphoneDeviceAddress, deviceAddress).ConfigureAwait(false);
                    var flagsPayload = await client.GetDeviceFlags(smartphoneDeviceAddress, deviceAddress).ConfigureAwait(false);
                    var firmwareInformationDataPayload = await client.GetDeviceFirmwareInfo(smartphoneDeviceAddress, deviceAddress).ConfigureAwait(false);

                    var hexDeviceKey = BitHelper.BytesToHex(devicekey);
                    // The record is built from what the node reported. The two firmware version
                    // strings must be in a form Version accepts, or the constructor throws and the
                    // device is not saved.
                    var newDevice = new WrcDevice()
                    {
                        GroupCloudId = group.CloudId,
                        DeviceType = firmwareInformationDataPayload.DeviceType,
                        PrimaryUnicastAddress = deviceAddress,
                        PrimaryCompositionData = compositionDataPage0,
                        FlagsPayload = flagsPayload,
                        UUID = deviceUUID,
                        DeviceKey = hexDeviceKey,
                        ApplicationVersion = new Version(firmwareInformationDataPayload.FirmwareVersion),
                        StackVersion = new Version(firmwareInformationDataPayload.StackFirmwareVersion),
                        WrcDeviceStatusFlags = WrcDeviceStatus.NoErrors,
                    };

                    // With discoverDevice, the node's current settings are read into the record
                    // over the same connection before the record is saved.
                    if (discoverDevice)
                    {
                        await DiscoverDevice(client, newDevice, smartphoneDeviceAddress).ConfigureAwait(false);
                    }

                    // The record is saved only after every step above passed, and succeeded is set
                    // only here.
                    await Models.WrcDevices.AddAsync(newDevice, false).ConfigureAwait(false);
                    succeeded = true;
                    return;
                },
                // Failed to connect with this access point...
                _ =>
                {
                    // A connect failure only logs; the device counts as not provisioned and the
                    // loop moves on.
                    Log.Error($"Failed to provision accesspoint {accessPointId} to group {group.Name}!");
                    return TaskTools.NoOp();
                }, waitForDisconnect: true).ConfigureAwait(false);
                // The proxy call is awaited with waitForDisconnect true, so by this point
                // succeeded holds this device's final result.
                if (succeeded)
                {
                    devicesProvisioned++;
                    // Progress must already hold a set under the provisioned key. The access point
                    // id is added as a string, then the whole progress object is sent.
                    progress.CompletedIdsByProcess[ProvisionedNodesProgressKey].Add(deviceToProvision.ToString());
                    SendWrcProgress(route, progress, WrcTaskStatus.InProgress);
                }
            }

            return devicesProvisioned == devicesToProvision.Count;
        }

        /// <summary>
        /// Logs every stored device across all groups, ordered by primary address, with its
        /// elements, model ids, firmware, features, addresses and settings. It changes nothing.
        /// </summary>
        protected void PrintGroupComposition()
        {
            Log.Debug("========== Group Composition ==========");
            foreach (var d in Models.WrcDevices.OrderBy(d => d.PrimaryUnicastAddress).ToList())
            {
                Log.Debug($"Device {d.PrimaryUnicastAddress}: {d.DeviceType}, CloudId: {d.CloudId}, UUID: {d.UUID}");
                Log.Debug($"--- Elements: {d.ElementsByIndex.Keys.Count}");
                foreach (var kvpElement in d.ElementsByIndex)
                {
                    var elementIndex = kvpElement.Key;
                    var element = kvpElement.Value;
                    Log.Debug($"------ Element {elementIndex} model IDs: {element.SigModelsCount + element.VendorModelsCount}");
                    Log.Debug($"--------- SIG model IDs: {element.SigModelsCount}");
                    foreach (var modelId in element.SigModelIds)
                    {
                        Log.Debug($"------------ {modelId}");
                    }

                    Log.Debug($"--------- Vendor model IDs: {element.VendorModelsCount}");
                    foreach (var modelId in element.VendorModelIds)
                    {
                        Log.Debug($"------------ {modelId}");
                    }
                }
                Log.Debug($"--- Firmware: {d.ApplicationVersion} / {d.StackVersion}");
                Log.Debug("--- Features:");
                Log.Debug($"------ Is Output: {d.IsOutput}");
                if (d.IsOutput)
                {
                    foreach (var kvp in d.Settings.TrackingAddresses)
                    {
                        var broadcastType = kvp.Key;
                        var trackingAddresses = kvp.Value;
                        // Tracking addresses are sorted only for the log line; the stored set
                        // keeps its order.
                        Log.Debug($"--------- Tracking {broadcastType}: {String.Join(", ", trackingAddresses.OrderBy(adr => adr))}");
                    }
                }
                Log.Debug($"------ Is Switch: {d.IsSwitch}");
                Log.Debug($"------ Is Sensor: {d.IsSensor}");
                if (d.IsSensor)
                {
                    Log.Debug($"--------- Has Occupancy: {d.HasOccupancy}");
                    Log.Debug($"--------- Has Microphone: {d.HasMicrophone}");
                    Log.Debug($"--------- Has Photocell: {d.HasPhotocell}");
                    Log.Debug($"--------- Is Wall Mounted: {d.IsSensorWallMounted}");
                }
                if (d.IsSwitch || d.IsSensor)
                {
                    foreach (var kvpOption in d.Settings.BroadcastAddresses)
                    {
                        var broadcastType = kvpOption.Key;
                        foreach (var kvpBroadcastDeviceAddress in kvpOption.Value)
                        {
                            var elementIndex = kvpBroadcastDeviceAddress.Key;
                            var broadcastAddress = kvpBroadcastDeviceAddress.Value;
                            Log.Debug($"------ Broadcasting {broadcastType} on element index {elementIndex}: {broadcastAddress}");
                        }
                    }
                }
                Log.Debug($"------ Is Battery Powered: {d.IsBatteryPowered}");
                Log.Debug($"------ Is Proxy: {d.IsProxy}");
                Log.Debug("--- Settings:");
                foreach (var kvp in d.Settings.SettingsValue.OrderBy(kvp => kvp.Key))
                {
                    var prop = kvp.Key;
                    var gs = kvp.Value;
                    Log.Debug($"------ {prop} = {gs}");
                }
            }
            Log.Debug("========== END Group Composition ==========");
        }

        /// <summary>
        /// Asks the group's configurator for a new block of unicast addresses, adds it to the
        /// group's pool and saves the group. Returns true only when the work ran to its end.
        /// Connection failures go to a no-op handler and give false.
        /// </summary>
        private async Task<bool> GetUnicastAddresses(WrcGroup group)
        {
            bool succeeded = false;
            UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
            await OnWrcConfigurator(group, async (client, configuratorAddress) =>
                {
                    var addressBlockPayload = await client.GetAddressBlock(smartphoneDeviceAddress, configuratorAddress)
                                                            .ConfigureAwait(false);
                    // The block's starting address index and its address count are passed to
                    // AddNewRange, which registers the new range on the group's pool.
                    var startingAddressIndex = (int)addressBlockPayload.StartingAddress.Index;
                    group.UnicastPool.AddNewRange(startingAddressIndex, addressBlockPayload.NumberOfAddresses);
                    await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                    succeeded = true;
                    return;
                }, 
                _ =>
                {
                    return TaskTools.NoOp();
                }, waitForDisconnect: true).ConfigureAwait(false);

            return succeeded;
        }

        /// <summary>
        /// Resets each node and removes it from the configurator's database, using that node's
        /// device key on the link, and returns how many were not deleted. For example, three
        /// devices with two deleted returns 1.
        /// </summary>
        protected async Task<int> DeleteDevices(BleMeshProxyClient client, Dictionary<UnicastAddress, (string, string)> devices, 
                                                WrcProgress progress, Address smartphoneDeviceAddress, Address configuratorAddress, 
                                                string groupId)
        {
            // The deleted set is replaced on every call, so progress lists only the devices of
            // this call.
            progress.CompletedIdsByProcess[DeletedNodesProgressKey] = new HashSet<string>();
            int deletedDevices = 0;
            byte[] deviceKey;
            foreach (var kvpDevice in devices)
            {
                var deviceAddress = kvpDevice.Key;
                var (deviceUUID, deviceKeyHex) = kvpDevice.Value;
                deviceKey = BitHelper.HexToBytes(deviceKeyHex);
                // Each node's reset must be sent with that node's device key, so the link key is
                // switched before every reset.
                client.BtLink.UpdateProxyLinkDeviceKey(deviceKey);
                var result = await client.ResetNode(smartphoneDeviceAddress, deviceAddress).ConfigureAwait(false);
                // The local record is matched by group and by comparing addresses as
                // ImmutableBinary values.
                var device = Models.WrcDevices.FirstOrDefault(d => d.GroupCloudId == groupId && (ImmutableBinary)d.PrimaryUnicastAddress == (ImmutableBinary)deviceAddress);

                if (result)
                {
                    // The configurator's database entry is removed only after the node accepted
                    // the reset. The local record is removed only after both steps succeed.
                    result = await client.DeleteNodeFromDatabase(smartphoneDeviceAddress, configuratorAddress, deviceUUID).ConfigureAwait(false);
                    if (result)
                    {
                        Log.Info($"Device {deviceAddress} successfully deleted");
                        deletedDevices++;
                        if (device != null)
                        {
                            await Models.WrcDevices.DeleteAsync(device.CloudId, false).ConfigureAwait(false);
                        }
                    }
                }

                // The UUID is marked done whether or not deletion succeeded, so progress advances
                // for every device tried.
                progress.CompletedIdsByProcess[DeletedNodesProgressKey].Add(deviceUUID);
                SendWrcProgress(GroupDeleteRoute, progress, WrcTaskStatus.InProgress);

                // If we failed to send the message, mark the device as record but unavailable
                if (!result && device != null)
                {
                    device.SetWrcDeviceStatusFlag(WrcDeviceStatus.FailedDeleteAttempt);
                    await Models.WrcDevices.UpdateAsync(device, false);
                }
            }
            return devices.Count() - deletedDevices;
        }

        /// <summary>
        /// Reads one property into device.Settings.SettingsValue. A missing or unparsable reply
        /// returns false and leaves the setting untouched, and any other exception reaches the
        /// caller. DiscoverDevice ignores the result, so one failed read does not stop the reads
        /// after it.
        /// </summary>
        private async Task<bool> ReadDeviceProperty(BleMeshProxyClient client, WrcDevice device, UnicastAddress source, 
                                                    UnicastAddress elementAddress, DeviceProperty deviceProperty)
        {
            try
            {
                int value = await client.GetDeviceProperty(source, elementAddress, deviceProperty).ConfigureAwait(false);
                device.Settings.SettingsValue[deviceProperty] = value;
                return true;
            }
            catch (BleMeshProxyNoResponseException)
            {
                return false;
            }
            catch (BleMeshProxyParseResponseException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a node's current settings over an open proxy link into the given record without
        /// saving it; ProvisionWrcDevices saves the record afterwards. Each element's address is
        /// the primary address index plus the element index, so primary 0x0010 with element 2 gives
        /// 0x0012.
        /// </summary>
        protected async Task DiscoverDevice(BleMeshProxyClient client, WrcDevice device, UnicastAddress smartphoneDeviceAddress)
        {
            device.ResetFields();
            UnicastAddress deviceAddress = device.PrimaryUnicastAddress;
            // Read the current values.
            foreach (var kvpSwitchElement in device.SwitchElementsByIndex)
            {
                var elementIndex = kvpSwitchElement.Key;

                UnicastAddress elementAddress = new UnicastAddress(device.PrimaryUnicastAddress.Index + elementIndex);
                
                Console.WriteLine($"Read Switch Settings elementAddress: {elementAddress}");
                var switchBroadcastAddress = await client.GetSwitchBroadcastAddress(smartphoneDeviceAddress, deviceAddress, elementAddress).ConfigureAwait(false);
                var switchAddress = switchBroadcastAddress.PublishAddress;
                // Only an assigned publish address is stored, and always under key 0. With several
                // switch elements, the last one that has an assigned address wins.
                if ((ImmutableBinary)switchAddress != ZalviRen.WRC.Core.Addresses.Address.UnassignedAddress)
                {
                    device.Settings.BroadcastAddresses[BroadcastType.Switch] = new Dictionary<int, ZalviRen.WRC.Core.Addresses.Address>() 
                    { 
                        {0, new ZalviRen.WRC.Core.Addresses.Address(switchAddress.ToBytes())}
                    };
                }
            }

            // OutputElementIndex pairs a start element index with its value. The switch-tracking
            // element is at that index and the occupancy relay element is at the next one.
            if (device.OutputElementIndex.Value != null)
            {
                var elementTrackingAddressStartIndex = device.OutputElementIndex.Key;
                var elementTrackingSwitchOutputRelayElement = device.OutputElementIndex.Value;
                UnicastAddress elementTrackingSwitchAddress = new UnicastAddress(device.PrimaryUnicastAddress.Index + elementTrackingAddressStartIndex);
                UnicastAddress elementTrackingOccOutputRelayElement = new UnicastAddress(device.PrimaryUnicastAddress.Index + elementTrackingAddressStartIndex + 1);
                
                Console.WriteLine($"Read Occ Output Settings elementAddresses: {elementTrackingSwitchAddress}/{elementTrackingOccOutputRelayElement}");
                var occSubscriptions = await client.GetSensorSubscriptions(smartphoneDeviceAddress, deviceAddress, elementTrackingOccOutputRelayElement).ConfigureAwait(false);
                // Occupancy subscriptions are stored for photocell as well, as a separate set, so
                // a later edit to one does not change the other. Empty results leave both entries
                // unset.
                if (occSubscriptions.Count > 0)
                {
                    device.Settings.TrackingAddresses[BroadcastType.Occupancy] = occSubscriptions;
                    device.Settings.TrackingAddresses[BroadcastType.Photocell] = new HashSet<GroupAddress>(occSubscriptions);
                }
                var switchSubscriptions = await client.GetSwitchSubscriptions(smartphoneDeviceAddress, deviceAddress, elementTrackingSwitchAddress).ConfigureAwait(false);
                if (switchSubscriptions.Count > 0)
                {
                    device.Settings.TrackingAddresses[BroadcastType.Switch] = switchSubscriptions;
                }
            }

            if (device.IsSensor)
            {
                foreach (var kvpElementIndex in device.ElementsByIndex)
                {
                    var elementIndex = kvpElementIndex.Key;
                    var element = kvpElementIndex.Value;
                    // Only elements with the SIG sensor server model are read. Their states are
                    // stored under SensorDescriptorGet for that element index.
                    if (element.AllModelIds.Contains(ModelId.SensorSigServerModelId))
                    {
                        UnicastAddress elementOccupancyAddress = new UnicastAddress(device.PrimaryUnicastAddress.Index + elementIndex);
                        Console.WriteLine($"Read Occ Sensor Settings elementAddress: {elementOccupancyAddress}");
                        var sensorStates = await client.GetSensorStates(smartphoneDeviceAddress, elementOccupancyAddress).ConfigureAwait(false);
                        device.StatesByOpcodeByElementIndex[elementIndex] = new Dictionary<Opcode, List<State>>() 
                        {
                            {Opcode.SensorDescriptorGet, sensorStates}
                        };

                        var occupancyBroadcastAddress = await client.GetSensorBroadcastAddress(smartphoneDeviceAddress, deviceAddress, elementOccupancyAddress).ConfigureAwait(false);
                        var occupancyAddress = occupancyBroadcastAddress.PublishAddress;
                        if ((ImmutableBinary)occupancyAddress != ZalviRen.WRC.Core.Addresses.Address.UnassignedAddress)
                        {
                            var broadcastDevices = new Dictionary<int, ZalviRen.WRC.Core.Addresses.Address>() { { 0, new ZalviRen.WRC.Core.Addresses.Address(occupancyAddress.ToBytes()) } };
                            // The state list decides the broadcast type. The occupancy state is
                            // checked first; otherwise the microphone-valid state stores the
                            // address as Photocell. When neither is present, only a warning is
                            // logged.
                            if (sensorStates.Contains(State.SensorOccupancyState))
                            {
                                device.Settings.BroadcastAddresses[BroadcastType.Occupancy] = broadcastDevices;
                            }
                            else if (sensorStates.Contains(State.SensorMicrophoneValidState))
                            {
                                device.Settings.BroadcastAddresses[BroadcastType.Photocell] = broadcastDevices;
                            }
                            else
                            {
                                Log.Warn($"Sensor without compatible state [{device.PrimaryUnicastAddress}, {elementIndex}]: {string.Join(", ", sensorStates)}");
                            }
                        }
                    }
                }
            }

            // The output start element supplies the daylight thresholds, button hold, restore,
            // exercise and input-output relationship values. The next element supplies the
            // occupancy delays, the override setting and the ramp timer.
            if (device.OutputElementIndex is var output && output.Value != null)
            {
                UnicastAddress elementAddress = new UnicastAddress(device.PrimaryUnicastAddress.Index + output.Key);
                UnicastAddress secondaryElementAddress = new UnicastAddress(device.PrimaryUnicastAddress.Index + output.Key + 1);
                Console.WriteLine("");
                Console.WriteLine($"Read Device Properties elementAddress: {elementAddress}");
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, elementAddress, DeviceProperty.DaylightThresholdHigh).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, elementAddress, DeviceProperty.DaylightThresholdLow).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, secondaryElementAddress, DeviceProperty.OccupancyUnoccupiedToStandbyDelay).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, secondaryElementAddress, DeviceProperty.OccupancyStandbyToUnoccupiedDelay).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, secondaryElementAddress, DeviceProperty.OccupancyOverrideDisable).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, elementAddress, DeviceProperty.HoldButtonTimeout).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, elementAddress, DeviceProperty.RestorePreviousStateTimeout).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, elementAddress, DeviceProperty.ExerciseLightingTimeCycle).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, secondaryElementAddress, DeviceProperty.SmoothRampTimer).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, elementAddress, DeviceProperty.ExerciseLightingOutputTimer).ConfigureAwait(false);
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, elementAddress, DeviceProperty.InputsOutputsRelationship).ConfigureAwait(false);
            }

            // Sensor properties come from the occupancy sensor element. The high daylight impact
            // and the timeout are read only when the device has a microphone, and the low daylight
            // impact is always read.
            if (device.OccupancySensorElementIndex is var sensor && sensor.Value != null)
            {
                UnicastAddress secondaryElementAddress = new UnicastAddress(device.PrimaryUnicastAddress.Index + sensor.Key);
                Console.WriteLine("");
                Console.WriteLine($"Read occ sensor Device Properties elementAddress: {secondaryElementAddress}");
                if (device.HasMicrophone)
                {
                    await ReadDeviceProperty(client, device, smartphoneDeviceAddress, secondaryElementAddress, DeviceProperty.OccupancyDaylightImpactHigh).ConfigureAwait(false);
                    await ReadDeviceProperty(client, device, smartphoneDeviceAddress, secondaryElementAddress, DeviceProperty.OccupancyTimeout).ConfigureAwait(false);
                }
                await ReadDeviceProperty(client, device, smartphoneDeviceAddress, secondaryElementAddress, DeviceProperty.OccupancyDaylightImpactLow).ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// Removes from each output device in the group any tracked occupancy or photocell address
        /// that no group device still broadcasts. Only devices that broadcast that type and are not
        /// individually controlled count as sources. Example: an output tracking {A, B} while only
        /// A is broadcast loses B and is saved; unchanged devices are not saved.
        /// </summary>
        protected async Task CleanOutputTrackingLists(string groupId)
        {
            var devices = Models.WrcDevices.Where(d => d.GroupCloudId == groupId).ToList();
            var physicalDevices = devices.Where(d => d.HasOccupancy && d.Settings.IsBroadcasting(BroadcastType.Occupancy) 
                                                && !d.Settings.IsIndividuallControlledOccupancy).ToList();
            var parrallelDevices = devices.Where(d => d.HasPhotocell && d.Settings.IsBroadcasting(BroadcastType.Photocell)
                                                && !d.Settings.IsIndividuallyControlledPhotocell).ToList();
            var occupancyAddresses = new HashSet<GroupAddress>();
            var photocellAddresses = new HashSet<GroupAddress>();
            foreach (var physicalDevice in physicalDevices)
            {
                if (physicalDevice.Settings.BroadcastAddresses.ContainsKey(BroadcastType.Occupancy))
                {
                    foreach (var address in physicalDevice.Settings.BroadcastAddresses[BroadcastType.Occupancy].Values)
                    {
                        // Addresses are converted to GroupAddress so they can be compared with the
                        // tracked entries.
                        occupancyAddresses.Add(new GroupAddress(address.ToBytes()));
                    }
                }
            }
            foreach (var parrallelDevice in parrallelDevices)
            {
                if (parrallelDevice.Settings.BroadcastAddresses.ContainsKey(BroadcastType.Photocell))
                {
                    foreach (var address in parrallelDevice.Settings.BroadcastAddresses[BroadcastType.Photocell].Values)
                    {
                        photocellAddresses.Add(new GroupAddress(address.ToBytes()));
                    }
                }
            }

            var outputDevices = devices.Where(d => d.IsOutput).ToList();

            foreach (var device in outputDevices)
            {
                var needsUpdate = false;
                if (device.Settings.TrackingAddresses.ContainsKey(BroadcastType.Occupancy))
                {
                    // RemoveWhere returns the number of entries removed, so a positive count marks
                    // the device for saving.
                    if (device.Settings.TrackingAddresses[BroadcastType.Occupancy].RemoveWhere(a => !occupancyAddresses.Contains(a)) > 0)
                    {
                        needsUpdate = true;
                    }
                }
                if (device.Settings.TrackingAddresses.ContainsKey(BroadcastType.Photocell))
                {
                    if (device.Settings.TrackingAddresses[BroadcastType.Photocell].RemoveWhere(a => !photocellAddresses.Contains(a)) > 0)
                    {
                        needsUpdate = true;
                    }
                }
                if (needsUpdate)
                {
                    await Models.WrcDevices.UpdateAsync(device, false).ConfigureAwait(false);
                }
            }
        }

        protected void Respond(string responseRoute)
        {
            Respond(responseRoute, (object)null);
        }
        /// <summary>
        /// Wraps completion and status in a one-element array of an anonymous object; for example,
        /// (50, 0) sends one object with Completion 50 and Status 0.
        /// </summary>
        protected void Respond(string responseRoute, int completion, int status)
        {
            var progress = new
            {
                Completion = completion,
                Status = status,
            };
            Respond(responseRoute, new [] {progress});
        }

        /// <summary>
        /// An empty list sends nothing and only logs. Otherwise the items go out as a single array
        /// value.
        /// </summary>
        protected void Respond(string responseRoute, List<object> valuesList)
        {
            if (valuesList.Any())
            {
                Respond(responseRoute, valuesList.ToArray());
                return;
            }
            
            Log.Info("No response sent, valuesList is empty.");
        }
        
        protected void Respond(string responseRoute, object value)
        {
            // Every route gets the "wrc." prefix, so "passcodes" becomes "wrc.passcodes".
            var fullRoute = "wrc." + responseRoute;
            App.Respond(fullRoute, value);
        }

        /// <summary>
        /// Rebuilds the group's behaviors from its stored devices and, when sendToFrontEnd is set,
        /// sends them on behaviors:updated. A reconstruction failure is logged, returns null and
        /// sends nothing.
        /// </summary>
        protected List<Behavior> RespondWithBehaviors(string groupId, bool sendToFrontEnd = true)
        {
            var devices = Models.WrcDevices.Where(d => d.GroupCloudId == groupId).ToList();

            List<Behavior> behaviors = null;
            try
            {
                behaviors = BehaviorReconstruction.ReconstructBehaviors(devices);
                if (sendToFrontEnd)
                {
                    Respond("behaviors:updated", new { GroupCloudId = groupId, Behaviors = behaviors});
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to reconstruct behaviors: {e}");
            }

            return behaviors;
        }
        
        /// <summary>
        /// Waits for a Jalrotra config scan response with this id. When the token expires, the
        /// cancellation is caught and Guid.Empty is returned, which callers treat as not found.
        /// </summary>
        protected async Task<Guid> WaitForJalrotraConfigDevice(Guid accessPointId, int timeout)
        {
            var configResponseToken = GetScanResponseToken(timeout);
            var configScanResponse = Ble.WaitForWrcJalrotraConfigScanResponse(sr => sr.Id == accessPointId, configResponseToken.Token);
            try
            {
                return await configScanResponse.ConfigureAwait(false);
            }
            catch(TaskCanceledException)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// An empty id list returns Guid.Empty at once, without scanning. Otherwise it returns the
        /// id of the response that matched any id in the list.
        /// </summary>
        protected async Task<Guid> WaitForAnyJalrotraConfigDevice(List<Guid> accessPointIds)
        {
            if (!accessPointIds.Any())
            {
                return Guid.Empty;
            }

            var configResponseToken = GetScanResponseToken(ScanResponseDefaultTimeout);
            var configScanResponse = Ble.WaitForWrcJalrotraConfigScanResponse(sr => accessPointIds.Contains(sr.Id), configResponseToken.Token);

            try
            {
                return await configScanResponse.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return Guid.Empty;
            }
        }
        
        /// <summary>
        /// Returns null when the scan token expires before a matching provisioning advertisement
        /// arrives.
        /// </summary>
        private async Task<BleMeshProvisioningDevice> WaitForBleMeshProvisioningDevice(Guid accessPointId)
        {
            var configResponseToken = GetScanResponseToken(ScanResponseDefaultTimeout);
            var configScanResponse = Ble.WaitForBleMeshProvisioningDeviceScanResponse(
                sr => sr.Id == accessPointId,
                configResponseToken.Token, 20000);

            try
            {
                return await configScanResponse.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches the id only while it advertises the smartphone-provisioning flag. An
        /// advertisement without the flag is ignored until the timeout.
        /// </summary>
        protected async Task<Guid> WaitForSmartphoneProvisioningDevice(Guid accessPointId)
        {
            var configResponseToken = GetScanResponseToken(ScanResponseDefaultTimeout);
            var configScanResponse = Ble.WaitForWrcSmartphoneProvisioningScanResponse(
                sr => sr.Id == accessPointId && sr.WrcInfo.Flags.HasFlag(WrcInfoFlags.SmartphoneProvisioningMode),
                configResponseToken.Token);

            try
            {
                return await configScanResponse.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Returns null on timeout, and OnWrcProxyDevice reports that as a failure.
        /// </summary>
        protected async Task<BleMeshProxyDevice> WaitForBleMeshProxyDevice(Guid accessPointId)
        {
            var configResponseToken = GetScanResponseToken(ScanResponseDefaultTimeout);
            var configScanResponse = Ble.WaitForBleMeshProxyDeviceScanResponse(
                sr => sr.Id == accessPointId,
                configResponseToken.Token);

            try
            {
                return await configScanResponse.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches any proxy that advertises the group's network id with the
        /// smartphone-provisioning flag, whichever is seen first.
        /// </summary>
        protected async Task<BleMeshProxyDevice> WaitForGroupConfiguratorDevice(string networkId)
        {
            var configResponseToken = GetScanResponseToken(ScanResponseDefaultTimeout);
            var configScanResponse = Ble.WaitForBleMeshProxyDeviceScanResponse(
                sr => sr.NetworkId == networkId && sr.WrcInfo.Flags.HasFlag(WrcInfoFlags.SmartphoneProvisioningMode),
                configResponseToken.Token);

            try
            {
                return await configScanResponse.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the text as a 32-bit integer and returns its four bytes in the machine's byte
        /// order. For example, "123456" is 0x0001E240, giving 40 E2 01 00 on a little-endian
        /// device. Text that is not a whole number in Int32 range returns false with null bytes.
        /// </summary>
        protected bool TryConvertPasscodeToBytes(string passcode, out byte[] passcodeBytes)
        {
            bool succeeded = false;
            passcodeBytes = null;
            if (Int32.TryParse(passcode, out var passcodeAsInt))
            {
                byte[] passcodeAsByteArray = BitConverter.GetBytes(passcodeAsInt);
                if (passcodeAsByteArray.Length == PasscodeSizeInBytes)
                {
                    passcodeBytes = passcodeAsByteArray;
                    succeeded = true;
                }
                else
                {
                    Log.Error($"Payload size ({passcodeAsByteArray.Length}) must be {PasscodeSizeInBytes} bytes");
                }
            }

            return succeeded;
        }
        
        /// <summary>
        /// Sets Status from the enum and copies Progress into Completion on the caller's own
        /// object, then sends it as a one-item list.
        /// </summary>
        public void SendWrcProgress(string route, WrcProgress groupProgress, WrcTaskStatus status)
        {
            groupProgress.Status = (int) status;
            groupProgress.Completion = groupProgress.Progress;
            var progressList = new List<WrcProgress>() { groupProgress };
            Respond(route, progressList);
        }

        protected void RespondPasscodes()
        {
            Respond("passcodes", Models.WrcGroupPasscodes);
        }

        /// <summary>
        /// Updates the in-memory map first, then secure storage under the group's passcode key,
        /// then sends all passcodes to the front end.
        /// </summary>
        protected async Task SetPasscode(string passcode, WrcGroup group)
        {
            Models.WrcGroupPasscodes[group.CloudId] = passcode;
            await SecureStorage.SetAsync(PasscodeKeychainKeyFromGroupId(group.CloudId), passcode).ConfigureAwait(false);
            RespondPasscodes();
        }

        /// <summary>
        /// Removes the passcode from secure storage and from the map, then sends the remaining
        /// passcodes.
        /// </summary>
        protected void RemovePasscode(WrcGroup group)
        {
            SecureStorage.Remove(PasscodeKeychainKeyFromGroupId(group.CloudId));
            Models.WrcGroupPasscodes.TryRemove(group.CloudId, out _);
            RespondPasscodes();
        }

        /// <summary>
        /// The timeout adds the Ble scan delay to the requested wait; for example, 10000 ms with a
        /// 500 ms delay gives a token that cancels after 10500 ms.
        /// </summary>
        private CancellationTokenSource GetScanResponseToken(int timeoutMs)
        {
            var scanDelay = Ble.GetScanDelay();
            var timeout = timeoutMs + scanDelay;
            Log.Info($"Scan Response Timeout: {timeout} ms");
            return new CancellationTokenSource(timeout);
        }
    }
}
