/*
 * Handles the requests from the groups page for mesh lighting groups. It loads stored keys and
 * passcodes from secure storage, creates a group from a set of access points, and joins or checks
 * a network by its configuration passcode. It also renames a group, force-deletes devices, deletes
 * a whole group, and starts or stops a device curtsy. Work on the network runs inside callbacks
 * handed to base-class helpers, which open the connection and call an error callback on failure.
 * ProvisionSmartphoneAndCreateGroup reads the network keys, stores them, and adds the group
 * record, and DiscoverNetwork then brings the local device table in line with the configurator's
 * node list. Results go back to the page through Respond and SendWrcProgress on named routes, and
 * Models.WrcGroupPasscodes, keyed by group cloud id, carries passcodes from LoadPasscodes to
 * DiscoverNetwork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Text;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Helpers;
using ZalviRen.WRC.Core.Ids;
using ZalviRen.WRC.Core.Nodes;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;
using ZalviRen.WRC.Core.Payloads.JalrotraNode;
using ZalviRen.Utils.Network;
using System.Net.Http;
using Xamarin.Essentials;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    /// <summary>
    /// Controller that responds to messages from the Groups page
    /// </summary>
    public class GroupsController : BaseController
    {
        /// <summary>
        /// Which passcode UpdatePasscode is asked to change; only Configuration leads to any work
        /// there, and a Control value returns without doing anything.
        /// </summary>
        public enum PasscodeType
        {
            Configuration,
            Control
        }

        // to the progress bar to the WRC
        private const string GroupCreateProgressRoute = "groupCreate:progress";
        /// <summary>
        /// Route for group download progress, used by VerifyConfigurationPasscode and passed on to
        /// DiscoverNetwork so its per-device updates appear on the same progress bar.
        /// </summary>
        private const string GroupDownloadProgressRoute = "groupDownload:progress";
        /// <summary>
        /// Key in CompletedIdsByProcess under which DiscoverNetwork records the cloud ids of
        /// devices it discovered; DiscoverNetwork replaces this set with an empty one at the start
        /// of every call that has a progress object.
        /// </summary>
        private const string DiscoveredNodesProgressKey = "discovered";

        // Progress route to send data to the WRC
        private const string SetInitialPasscodeProgressRoute = "groupSetNewPasscodeAndName:progress";
        // Id used to identify all the devices that need their passcode set
        private const string SetInitialPasscodeProgressKey = "setInitialPasscode";
        // Id used to identify all the smartphones whose passcode won't change
        private const string SetInitialPasscodeSmartphoneKey = "setInitialPasscodeSmartphone";
        /// <summary>
        /// Logger shared by every instance of this controller.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<GroupsController>();
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="app">The application controller that instantiated this controller.</param>
        public GroupsController(App app) : base(app) { }

        #endregion

        /// <summary>
        /// True for both full and limited cloud connectivity; LoadPasscodes uses it to skip the web
        /// API version query when the cloud cannot be reached.
        /// </summary>
        private bool CheckCloudConnection()
        {
            return App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.CloudConnectivity ||
                   App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.CloudConnectivityLimited;
        }

        /// <summary>
        /// Pulls the passcodes out of the keychain and puts them in the HTML
        /// </summary>
        public async Task LoadPasscodes()
        {
            // Copies each group's network key, two application keys and configuration passcode
            // from secure storage onto the group records and the passcode dictionary, sends them
            // to the page, then checks whether the cloud database needs an upgrade.
            Log.Debug(
                "####################++++++++++++++++++++ Load Passcodes ++++++++++++++++++++####################");
            // Sets a filter that keeps only groups with a non-null Id before the cache is
            // refreshed and copied into the list below.
            Models.WrcGroups.SetFilter("wrcGroups", (g => g.Id != null));
            await Models.WrcGroups.RefreshCache().ConfigureAwait(false);
            // The groups are copied into a list first, because the loop writes each one back to
            // the same table with UpdateAsync.
            List<WrcGroup> groupList = Models.WrcGroups.ToList();
            foreach (WrcGroup group in groupList)
            {
                // Keys are stored under names built from the network id, which
                // ProvisionSmartphoneAndCreateGroup derives from the network key. A null result
                // means nothing is stored, and the value already on the group is left as it is.
                string netKeyString = await SecureStorage.GetAsync(NetKeyKeychainKeyFromNetworkId(group.NetworkId))
                    .ConfigureAwait(false);
                if (netKeyString != null)
                {
                    group.NetworkKey = netKeyString;
                }

                string configAppKeyString =
                    await SecureStorage.GetAsync(ConfigAppKeyKeychainKeyFromNetworkId(group.NetworkId))
                        .ConfigureAwait(false);
                if (configAppKeyString != null)
                {
                    group.ConfigApplicationKey = configAppKeyString;
                }

                string controlAppKeyString =
                    await SecureStorage.GetAsync(ControlAppKeyKeychainKeyFromNetworkId(group.NetworkId))
                        .ConfigureAwait(false);
                if (controlAppKeyString != null)
                {
                    group.ControlApplicationKey = controlAppKeyString;
                }

                // The group is written back even when none of its three keys were found in
                // storage.
                await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);

                // The passcode is stored under the group's cloud id, not its network id as the
                // keys are.
                string passcodeString =
                    await SecureStorage.GetAsync(PasscodeKeychainKeyFromGroupId(group.CloudId))
                        .ConfigureAwait(false);
                if (passcodeString != null)
                {
                    // The indexer overwrites any earlier entry for this group; a group with no
                    // stored passcode keeps whatever entry the dictionary already held.
                    Models.WrcGroupPasscodes[group.CloudId] = passcodeString;
                }
            }

            // Passcodes reach the page before the version check starts, so a slow or failing web
            // API call does not hold them back.
            RespondPasscodes();

            // Errors from the version query are only tracked and logged, so they never undo the
            // passcode loading above.
            try
            {
                // See if we need to prompt them to upgrade the db version
                if (CheckCloudConnection())
                {
                    VersionInfo versionInfo = await Models.WebApi.GetVersionInfo().ConfigureAwait(false);
                    // The page is asked to upgrade only when the cloud reports a newer version.
                    // For example, a latest version of 5 against a current version of 4 sends
                    // needsUpgrade with "4" and "5"; equal versions send nothing.
                    if (versionInfo.LatestDatabaseVersion > Configuration.CloudSettings.CurrentDatabaseVersion)
                    {
                        App.Respond("session:needsUpgrade",
                            new
                            {
                                upgradeRequired = true,
                                databaseVersion = Configuration.CloudSettings.CurrentDatabaseVersion.ToString(),
                                newDatabaseVersion = versionInfo.LatestDatabaseVersion.ToString()
                            });
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                // HttpRequestException is caught first as an ordinary network failure; every other
                // exception falls to the general handler below with a different label.
                AppAnalytics.TrackException(httpEx, "Failed to get version info");
                Log.Warn($"Unable to check WebApi versions: {httpEx}");
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Critically failed to get version info");
                Log.Warn($"Critically unable to check WebApi versions: {ex}");
            }
            
        }

        /// <summary>
        /// Update a new passcode and save it to the keychain.
        /// </summary>
        /// <param name="groupId">The group we want to update.</param>
        /// <param name="type">Which password should be updated.</param>
        /// <param name="passcode">The new passcode.</param>
        public async Task UpdatePasscode(string groupId, PasscodeType type, string passcode)
        {
            // Stores the passcode for the group whose cloud id matches, through SetPasscode; no
            // device on the network is contacted.
            Log.Debug(
                "####################++++++++++++++++++++ Update Passcode ++++++++++++++++++++####################");
            // The keychain keeps the configuration passcodes only, the ones LoadPasscodes reads back.
            if (type == PasscodeType.Configuration)
            {
                // The group is looked up by cloud id here, while the other passcode methods in
                // this controller look groups up by site id.
                WrcGroup group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);
                await SetPasscode(passcode, group).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Update the passcode on the network and save it in the key chain with the new name of the group
        /// </summary>
        /// <param name="accessPointId">The device to set the passcode on.</param>
        /// <param name="networkSiteId">The site id of the network.</param>
        /// <param name="passcode">The new passcode.</param>
        /// <param name="groupName">The new name of the group.</param>
        public async Task SetNewPasscodeAndName(Guid accessPointId, string networkSiteId, string passcode,
            string groupName)
        {
            // Sends the access point, site id and new name to analytics; the passcode itself is
            // not included.
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
            {
                { nameof(accessPointId), accessPointId.ToString() },
                { nameof(networkSiteId), networkSiteId },
                { nameof(groupName), groupName }
            });

            Log.Debug(
                "####################++++++++++++++++++++ Set New Passcode And Name ++++++++++++++++++++####################");

            // The item count starts at zero and is set later from the network summary. Two id sets
            // are prepared: one for every node handled in the passcode pass, and one for the
            // smartphone nodes that are skipped.
            WrcProgress setInitialPasscodeProgress = new WrcProgress(-1, WrcTaskStatus.InProgress, 0);
            setInitialPasscodeProgress.CompletedIdsByProcess[SetInitialPasscodeProgressKey] = new HashSet<string>();
            setInitialPasscodeProgress.CompletedIdsByProcess[SetInitialPasscodeSmartphoneKey] = new HashSet<string>();
            // A null group means this phone has no record of the network yet, so the provisioning
            // step below will create one.
            WrcGroup group = Models.WrcGroups.FirstOrDefault(g => g.SiteId == networkSiteId);

            // These two values name the stage that fails if the method stops early, and each stage
            // that completes moves them to the next stage's failure value. The order is
            // FailedToConnect, then FailedToVerifyPasscode, then FailedToDiscoverNetwork, then
            // Succeeded.
            PasscodeResult passcodeVerifiedResult = PasscodeResult.FailedToConnect;
            WrcTaskStatus finalProgressStatus = WrcTaskStatus.ConfiguratorConnectionFailure;

            // A passcode that cannot be parsed is reported with an empty group id and a
            // FailedToParsePasscode progress status, before any connection is attempted.
            if (!TryConvertPasscodeToBytes(passcode, out byte[] configurationPasscodeBytes))
            {
                Respond("group:passcodeVerification",
                    new
                    {
                        groupCloudId = "",
                        networkSiteId,
                        passcodeResult = PasscodeResult.FailedToParsePasscode
                    });
                SendWrcProgress(SetInitialPasscodeProgressRoute, setInitialPasscodeProgress,
                    WrcTaskStatus.FailedToParsePasscode);
                return;
            }

            // Counts failures across every callback below. The first step connects to the access
            // point with DefaultPasscode, so it only works on a device still set to the default
            // passcode.
            int errors = 0;

            // Set the passcode
            await OnWrcJalrotraConfigDevice(accessPointId, DefaultPasscode, async client =>
            {
                // Set new passcode
                await client.SetConfigurationPasscode(configurationPasscodeBytes).ConfigureAwait(false);
            }, _ =>
            {
                // Any failure while connecting or setting the passcode lands here; a nonzero count
                // skips the verification stage entirely.
                errors++;
                Log.Error("Failed To Set The Passcode");
                return TaskTools.NoOp();
            }).ConfigureAwait(false);

            // if we are able to set the passcode, we need to verify it
            if (errors == 0)
            {
                // Setting the passcode worked, so from here a failure is reported as a failed
                // verification.
                passcodeVerifiedResult = PasscodeResult.FailedToVerifyPasscode;
                finalProgressStatus = WrcTaskStatus.FailedToVerifyPasscode;

                // The second connection is made with the new passcode bytes, so connecting at all
                // confirms the device accepted them.
                await OnWrcSmartphoneProvisioningDevice(accessPointId, configurationPasscodeBytes,
                    async client =>
                    {
                        NodeDataPayload configuratorNodeData = null;

                        // With no known group the smartphone is provisioned and a group record is
                        // created; otherwise the stored hex keys are loaded into the link and the
                        // configurator entry is read instead.
                        if (group == null)
                        {
                            // if the group doesn't already exist, create it
                            (group, configuratorNodeData) =
                                await ProvisionSmartphoneAndCreateGroup(client, configurationPasscodeBytes, groupName)
                                    .ConfigureAwait(false);
                            if (group == null)
                            {
                                // something failed in provisioning the smartphone
                                return;
                            }
                        }
                        else
                        {
                            // Use the stored keys and get the configurator's node data from the configurator
                            client.SmartphoneBtLink.UpdateProxyLinkKeys(BitHelper.HexToBytes(group.IvIndex),
                                BitHelper.HexToBytes(group.NetworkKey), BitHelper.HexToBytes(group.ConfigApplicationKey),
                                BitHelper.HexToBytes(group.ControlApplicationKey));
                            // Index 0 of the configurator's node list is used as the
                            // configurator's own entry, as ProvisionSmartphoneAndCreateGroup also
                            // does.
                            configuratorNodeData = await client.GetNodeByIndex(group.SmartphoneUnicastAddress,
                                group.ConfiguratorUnicastAddress, 0).ConfigureAwait(false);
                        }

                        string groupCloudId = group.CloudId;

                        UnicastAddress configuratorAddress = configuratorNodeData.Address;
                        UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;

                        NetworkSummaryDataPayload networkSummary =
                            await client.GetNetworkSummary(smartphoneDeviceAddress, configuratorAddress)
                                .ConfigureAwait(false);
                        // Each node is counted twice, once in this passcode pass and once when
                        // DiscoverNetwork discovers it; for example, 3 nodes give 6 items.
                        // DiscoverNetwork keeps this total because it is no longer zero.
                        setInitialPasscodeProgress.ItemCount = networkSummary.NumNodes * 2;
                        for (int index = 0; index < networkSummary.NumNodes; index++)
                        {
                            NodeDataPayload nodeData = await client
                                .GetNodeByIndex(smartphoneDeviceAddress, configuratorAddress, index)
                                .ConfigureAwait(false);
                            UnicastAddress nodeAddress = nodeData.Address;
                            // Smartphone nodes get neither the label nor the passcode and are only
                            // recorded as skipped.
                            if (!nodeData.Flags.HasFlag(NodeAddFlag.IsSmartphone))
                            {
                                // The site label goes to every non-smartphone node, the
                                // configurator included, and its result is not checked.
                                await client.SetSiteLabel(smartphoneDeviceAddress, nodeAddress, groupName)
                                    .ConfigureAwait(false);

                                // The API is a pass through so it can't change the configurator's passcode so we'll take care of that here
                                if (nodeAddress != configuratorAddress)
                                {
                                    // The node's own device key must be loaded into the link
                                    // before the pin-code command addressed to that node.
                                    byte[] deviceKeyBytes = BitHelper.HexToBytes(nodeData.DeviceKey);
                                    client.SmartphoneBtLink.UpdateProxyLinkDeviceKey(deviceKeyBytes);
                                    if (!await client
                                        .SetConfigurationPinCode(smartphoneDeviceAddress, nodeAddress,
                                            configurationPasscodeBytes).ConfigureAwait(false))
                                    {
                                        Log.Error("Failed to set the configuraton pass code");
                                        // A failed write is counted and the loop carries on with
                                        // the remaining nodes.
                                        errors++;
                                    }
                                }
                                else
                                {
                                    Log.Info($"Don't write passcode to the Configurator");
                                }
                            }
                            else
                            {
                                setInitialPasscodeProgress.CompletedIdsByProcess[
                                    SetInitialPasscodeSmartphoneKey].Add(nodeAddress.ToString());
                                Log.Info($"Don't write to smartphoneDeviceAddress: {nodeAddress}");
                            }

                            // Every node, smartphone or not, is marked done for the passcode pass,
                            // and progress is sent after each one.
                            setInitialPasscodeProgress.CompletedIdsByProcess[SetInitialPasscodeProgressKey]
                                .Add(
                                    nodeAddress.ToString());
                            SendWrcProgress(SetInitialPasscodeProgressRoute,
                                setInitialPasscodeProgress, WrcTaskStatus.InProgress);
                        }

                        // Select the group

                        await Models.WRCSelectGroupAsync(groupCloudId).ConfigureAwait(false);
                        // The passcode is stored only when every pin-code write succeeded, so
                        // DiscoverNetwork can read it back and push it to devices.
                        if (errors == 0)
                        {
                            passcodeVerifiedResult = PasscodeResult.FailedToDiscoverNetwork;
                            finalProgressStatus = WrcTaskStatus.FailedToDiscoverNetwork;

                            // Update the new passcode in the Keychain before going to the downloading network
                            // We will use it to update the passcode on provisioned nodes in the network
                            await SetPasscode(passcode, group).ConfigureAwait(false);
                        }

                        // DiscoverNetwork returns how many devices it failed to discover, and that
                        // count is added to the earlier errors so any undiscovered device turns
                        // the final result into a failure.
                        int previousNumberOfErrors = errors;
                        int discoveryFailures = await DiscoverNetwork(client, group, configuratorAddress,
                                SetInitialPasscodeProgressRoute,
                                setInitialPasscodeProgress)
                            .ConfigureAwait(false);
                        errors = previousNumberOfErrors + discoveryFailures;

                        // The client's application sequence number is copied onto the group before
                        // it is saved.
                        group.SequenceNumber = client.AppSequenceNumber;
                        await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                    }, _ =>
                    {
                        // A failure to connect or provision through the access point with the new
                        // passcode counts as one error and leaves the stage result where it was.
                        errors++;
                        return TaskTools.NoOp();
                    }, false).ConfigureAwait(false);
            }

            // If everything is good, save the new passcode in the database and make sure it is the current group
            // Otherwise, remove the passcode from the keychain
            // WebHMI will fix the display
            if (errors == 0)
            {
                // Zero errors after every stage means success: the group is selected and its
                // behaviors are sent to the page.
                finalProgressStatus = WrcTaskStatus.Succeeded;
                passcodeVerifiedResult = PasscodeResult.Succeeded;
                await Models.WRCSelectGroupAsync(group.CloudId).ConfigureAwait(false);
                RespondWithBehaviors(group.CloudId);
            }
            else if (group != null)
            {
                // On failure the passcode for a known group is removed, so an unverified passcode
                // is not kept.
                RemovePasscode(group);
            }

            // The response carries an empty group id when no group record exists.
            string groupCloudID = group == null ? "" : group.CloudId;

            Log.Info($"Set Passcode and Name Result: {passcodeVerifiedResult}");
            Respond("group:passcodeVerification",
                new
                {
                    groupCloudId = groupCloudID,
                    networkSiteId,
                    passcodeResult = passcodeVerifiedResult
                });
            // The final progress status is whichever stage value was reached last.
            SendWrcProgress(SetInitialPasscodeProgressRoute, setInitialPasscodeProgress, finalProgressStatus);
        }

        /// <summary>
        /// Make sure the stored passcode can connect to the network
        /// </summary>
        /// <param name="accessPointId">The device to connect to if the group is not known.</param>
        /// <param name="networkSiteId">The site id of the network.</param>
        /// <param name="passcode">The passcode to verify.</param>
        /// <param name="groupLabel">The name of the group.</param>
        public async Task VerifyConfigurationPasscode(Guid accessPointId, string networkSiteId, string passcode,
            string groupLabel)
        {
            // Checks a passcode against a network. For a known group it compares the passcode with
            // the configurator's own. For an unknown one it provisions the smartphone with the
            // passcode, creates the group, and then downloads the network in both cases.
            Log.Debug(
                "####################++++++++++++++++++++ Verify Configuration Passcode ++++++++++++++++++++####################");

            // Holds the failed-device count from DiscoverNetwork; it stays 0 when discovery never
            // runs.
            int deviceFailuresCount = 0;

            PasscodeResult passcodeVerifiedResult = PasscodeResult.FailedToConnect;
            WrcProgress groupDownloadProgress = new WrcProgress(-1, WrcTaskStatus.InProgress, 0);

            // The group is matched by site id, which ProvisionSmartphoneAndCreateGroup stores in
            // lower case.
            WrcGroup group = Models.WrcGroups.FirstOrDefault(g => g.SiteId == networkSiteId);

            if (group != null)
            {
                // The name given by the page is saved first, and the group is read again from the
                // table after the update.
                if (groupLabel != group.Name)
                {
                    group.Name = groupLabel;
                    await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                    group = Models.WrcGroups.FirstOrDefault(g => g.SiteId == networkSiteId);
                }

                // Set this here so EntityTable can handle things from this point on.
                await Models.WRCSelectGroupAsync(group.CloudId).ConfigureAwait(false);
                // A known group with no devices in the local table is removed together with its
                // three stored keys, then treated as unknown and joined again below.
                if (!Models.WrcDevices.Where(d => d.GroupCloudId == group.CloudId).ToList().Any())
                {
                    SecureStorage.Remove(NetKeyKeychainKeyFromNetworkId(group.NetworkId));
                    SecureStorage.Remove(ConfigAppKeyKeychainKeyFromNetworkId(group.NetworkId));
                    SecureStorage.Remove(ControlAppKeyKeychainKeyFromNetworkId(group.NetworkId));
                    await Models.WrcGroups.DeleteAsync(group.CloudId, false);
                    group = null;
                }
            }

            // Convert the passcode into bytes
            if (!TryConvertPasscodeToBytes(passcode, out byte[] configurationPasscodeBytes))
            {
                // A passcode that cannot be parsed is reported with the group id if a group
                // exists, and no progress update is sent.
                string groupCloudID = group == null ? "" : group.CloudId;
                Respond("group:passcodeVerification",
                    new
                    {
                        groupCloudId = groupCloudID,
                        networkSiteId,
                        passcodeResult = PasscodeResult.FailedToParsePasscode
                    });
                return;
            }

            // The download progress starts only after the passcode has been parsed.
            SendWrcProgress(GroupDownloadProgressRoute, groupDownloadProgress, WrcTaskStatus.InProgress);

            if (group != null)
            {
                // If we know this group, just check the passcode
                await OnWrcConfigurator(group, async (client, configuratorAddress) =>
                    {
                        // The label read from the configurator takes precedence over the name the
                        // page supplied, and replaces it locally when they differ.
                        UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
                        string controllerSiteLabel =
                            await client.GetSiteLabel(smartphoneDeviceAddress, configuratorAddress)
                                .ConfigureAwait(false);
                        if (controllerSiteLabel != group.Name)
                        {
                            group.Name = controllerSiteLabel;
                            await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                            group = Models.WrcGroups.FirstOrDefault(g => g.SiteId == networkSiteId);
                        }

                        byte[] currentConfigurationPasscode =
                            await client.GetConfigurationPasscode(smartphoneDeviceAddress, configuratorAddress)
                                .ConfigureAwait(false);

                        // Compares the entered passcode bytes with the passcode read from the
                        // configurator: equal bytes give Succeeded, anything else gives
                        // PasscodeMismatch.
                        passcodeVerifiedResult = configurationPasscodeBytes.SequenceEqual(currentConfigurationPasscode)
                            ? PasscodeResult.Succeeded
                            : PasscodeResult.PasscodeMismatch;

                        // The verification result is sent before discovery starts, so the page can
                        // show it while the download runs.
                        Respond("group:passcodeVerification",
                            new
                            {
                                groupCloudId = group.CloudId,
                                networkSiteId,
                                passcodeResult = passcodeVerifiedResult
                            });
                        Log.Info($"Verify Passcode Result: {passcodeVerifiedResult}");

                        // Only a matching passcode is stored and followed by a network download; a
                        // mismatch removes it.
                        if (passcodeVerifiedResult == PasscodeResult.Succeeded)
                        {
                            // Save the current passcode in the cache and use it later to update provisioned nodes.
                            await SetPasscode(passcode, group).ConfigureAwait(false);
                            deviceFailuresCount = await DiscoverNetwork(client, group, configuratorAddress,
                                GroupDownloadProgressRoute,
                                groupDownloadProgress).ConfigureAwait(false);
                        }
                        else
                        {
                            Log.Info($"Passcode Verify failed, remove it from the cache");
                            RemovePasscode(group);
                        }
                    }, _ => TaskTools.NoOp(), false)
                    .ConfigureAwait(false);
            }
            else
            {
                // If we don't know about the group then it was factory reset and we need to join it.
                await OnWrcSmartphoneProvisioningDevice(accessPointId, configurationPasscodeBytes, async client =>
                {
                    // Connecting with the passcode has worked, so a later failure in this branch
                    // reports a failed verification.
                    passcodeVerifiedResult = PasscodeResult.FailedToVerifyPasscode;
                    NodeDataPayload configuratorNodeData;
                    (group, configuratorNodeData) =
                        await ProvisionSmartphoneAndCreateGroup(client, configurationPasscodeBytes, null)
                            .ConfigureAwait(false);
                    // Provisioning gave no group, so the failure is reported and the passcode list
                    // is sent again.
                    if (group == null)
                    {
                        string groupCloudID = "";
                        Respond("group:passcodeVerification",
                            new
                            {
                                groupCloudId = groupCloudID,
                                networkSiteId,
                                passcodeResult = passcodeVerifiedResult
                            });
                        RespondPasscodes();
                        return;
                    }

                    UnicastAddress configuratorAddress = configuratorNodeData.Address;
                    UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
                    // In this branch, getting a group back from provisioning counts as a verified
                    // passcode.
                    passcodeVerifiedResult = PasscodeResult.Succeeded;
                    Respond("group:passcodeVerification",
                        new
                        {
                            groupCloudId = group.CloudId,
                            networkSiteId,
                            passcodeResult = passcodeVerifiedResult
                        });

                    // Save the new passcode before going to the downloading network procedure
                    await SetPasscode(passcode, group).ConfigureAwait(false);
                    // The group is saved and selected before discovery, so DiscoverNetwork works
                    // on the stored record.
                    await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                    await Models.WRCSelectGroupAsync(group.CloudId).ConfigureAwait(false);

                    deviceFailuresCount = await DiscoverNetwork(client, group, configuratorAddress,
                        GroupDownloadProgressRoute,
                        groupDownloadProgress).ConfigureAwait(false);

                    configuratorAddress = null;

                    // The client's sequence number is saved onto the group after discovery.
                    group.SequenceNumber = client.AppSequenceNumber;
                    await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                }, _ =>
                {
                    // The connection error callback reports whatever stage was reached; the group
                    // id is filled in if the failure came after the group was created.
                    string groupCloudID = group == null ? "" : group.CloudId;
                    Respond("group:passcodeVerification",
                        new
                        {
                            groupCloudId = groupCloudID,
                            networkSiteId,
                            passcodeResult = passcodeVerifiedResult
                        });
                    RespondPasscodes();
                    return TaskTools.NoOp();
                }, false).ConfigureAwait(false);
            }

            // Behaviors are sent only for a verified passcode.
            if (passcodeVerifiedResult == PasscodeResult.Succeeded)
            {
                RespondWithBehaviors(group.CloudId);
            }

            // The progress result needs both a verified passcode and zero discovery failures. For
            // example, a matching passcode with one undiscovered device still gives a Failed
            // progress status, even though the verification response said Succeeded.
            WrcTaskStatus finalProgress = passcodeVerifiedResult == PasscodeResult.Succeeded && deviceFailuresCount == 0
                ? WrcTaskStatus.Succeeded
                : WrcTaskStatus.Failed;
            SendWrcProgress(GroupDownloadProgressRoute, groupDownloadProgress, finalProgress);
        }

        private string ClipName(string name)
        {
            // The result is the first characters of the name, as many as
            // TextHelper.GetUtf8CharCount returns for a limit of 10. Every group name that is
            // stored or sent to the network passes through here.
            int charCount = TextHelper.GetUtf8CharCount(name, 10);

            // Clip the name
            return name.Substring(0, charCount);
        }

        /// <summary>
        /// Update the name of a group.
        /// </summary>
        /// <returns>The awaitable task.</returns>
        public async Task UpdateName(string groupId, string name)
        {
            // UpdateName sends two analytics events: a WRC event with the group id and the new
            // name, and a plain event with the group id only.
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
            {
                { nameof(groupId), groupId },
                { nameof(name), name }
            });
            Log.Debug(
                "####################++++++++++++++++++++ Update Name ++++++++++++++++++++####################");

            AppAnalytics.TrackEvent(new Dictionary<string, string>() { { nameof(groupId), groupId } });
            
            bool updateSucceeded = false;

            // First throws when no group has this cloud id, unlike the FirstOrDefault lookups
            // elsewhere in this controller.
            WrcGroup group = Models.WrcGroups.First(g => g.CloudId == groupId);

            // The name is clipped once, so the nodes and the local record receive the same string.
            name = ClipName(name);

            UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
            await OnWrcConfigurator(group, async (client, configuratorAddress) =>
                {
                    NetworkSummaryDataPayload networkSummary =
                        await client.GetNetworkSummary(smartphoneDeviceAddress, configuratorAddress)
                            .ConfigureAwait(false);

                    // Counts nodes that accepted the label, plus smartphone nodes, which are
                    // counted without being contacted.
                    int updatedNodes = 0;
                    for (int index = 0; index < networkSummary.NumNodes; index++)
                    {
                        NodeDataPayload nodeData = await client
                            .GetNodeByIndex(smartphoneDeviceAddress, configuratorAddress, index)
                            .ConfigureAwait(false);
                        UnicastAddress nodeAddress = nodeData.Address;
                        if (!nodeData.Flags.HasFlag(NodeAddFlag.IsSmartphone))
                        {
                            // The local device record is looked up by group and address; it is
                            // only used to record a failed response.
                            WrcDevice device = Models.WrcDevices.FirstOrDefault(d =>
                                d.GroupCloudId == groupId && d.PrimaryUnicastAddress == nodeAddress);
                            try
                            {
                                if (await client.SetSiteLabel(smartphoneDeviceAddress, nodeAddress, name)
                                    .ConfigureAwait(false))
                                {
                                    // The group's stored name changes only when the configurator
                                    // itself accepts the new label.
                                    if (nodeAddress == configuratorAddress)
                                    {
                                        group.Name = name;
                                        await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                                    }

                                    updatedNodes++;
                                }
                            }
                            catch (ArgumentNullException)
                            {
                                Log.Error("No response during Update Name");
                                // The device is looked up by group and address and can be null if
                                // the local database lacks it. Both the status flag and the update
                                // in finally are skipped when it is missing.
                                device?.SetWrcDeviceStatusFlag(WrcDeviceStatus.FailedToRespond);
                            }
                            finally
                            {
                                // Whether the label worked or not, the device record is saved
                                // whenever it exists.
                                if (device != null)
                                {
                                    await Models.WrcDevices.UpdateAsync(device, false).ConfigureAwait(false);
                                }
                            }
                        }
                        else
                        {
                            // Smartphone nodes count as updated so they do not make the name
                            // change fail.
                            updatedNodes++;
                        }
                    }

                    // Success needs every node counted. For example, 4 nodes including 1
                    // smartphone succeed only if all 3 others accept the label. A connection
                    // failure leaves this false.
                    updateSucceeded = updatedNodes == networkSummary.NumNodes;
                }, _ => { return TaskTools.NoOp(); }, true)
                .ConfigureAwait(false);

            // The page gets the outcome for the group id whether or not the configurator could be
            // reached.
            Respond("group:updateNameCompleted", new { groupId, updateSucceeded });
        }

        /// <summary>
        /// Create a new group.
        /// </summary>
        /// <param name="configurationPasscode">The new configuration passcode for this group.</param>
        /// <param name="controlPasscode">The control passcode for this group.</param>
        /// <param name="name">The name of the group.</param>
        /// <param name="allowControlAccess">Whether control access is allowed.</param>
        /// <param name="accessPointIds">The list of access points that should be provisioned</param>
        /// <returns>The awaitable task.</returns>
        public async Task Create(string configurationPasscode, string controlPasscode, string name,
            bool allowControlAccess, Guid[] accessPointIds)
        {
            // Only the name, the access flag and the number of access points go to analytics; the
            // passcodes are not sent.
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
            {
                { nameof(name), name },
                { nameof(allowControlAccess), allowControlAccess.ToString() },
                { "accessPointCount", accessPointIds.Length.ToString() }
            });

            Log.Debug(
                "####################++++++++++++++++++++ Create ++++++++++++++++++++####################");

            // A separate copy of the ids, so the device chosen below can be removed without
            // changing the array.
            List<Guid> devicesToProvision = new List<Guid>(accessPointIds);
            // The total is the number of access points; this progress object is only used for the
            // early failures in this method.
            WrcProgress groupCreateProgress = new WrcProgress(0, WrcTaskStatus.InProgress, accessPointIds.Count());

            // The name is clipped before it is handed to GroupCreation.
            string groupName = ClipName(name);
            if (!TryConvertPasscodeToBytes(configurationPasscode, out byte[] configurationPasscodeBytes))
            {
                Respond("group:passcodeVerification",
                    new
                    {
                        groupCloudId = "",
                        networkSiteId = "",
                        passcodeResult = PasscodeResult.FailedToParsePasscode
                    });
                SendWrcProgress(GroupCreateProgressRoute, groupCreateProgress,
                    WrcTaskStatus.FailedToParsePasscode);
                return;
            }

            // Get one device to process (and create the group with)
            Guid firstDevice = await WaitForAnyJalrotraConfigDevice(accessPointIds.ToList()).ConfigureAwait(false);
            // Per the check below, an empty Guid means the wait was cancelled and no device became
            // available.
            if (firstDevice == Guid.Empty) // Indicates the task was cancelled
            {
                SendWrcProgress(GroupCreateProgressRoute, groupCreateProgress, WrcTaskStatus.Failed);
                return;
            }

            // The first device becomes the configurator, so only the others are left to provision
            // later.
            devicesToProvision.Remove(firstDevice);

            bool succeeded = false;
            // A new network is started on the first device using the default passcode, and the new
            // passcode is set on it. The flag is true only when both calls complete.
            await OnWrcJalrotraConfigDevice(firstDevice, DefaultPasscode, async client =>
            {
                await client.StartNewNetwork().ConfigureAwait(false);
                await client.SetConfigurationPasscode(configurationPasscodeBytes).ConfigureAwait(false);
                succeeded = true;
            }).ConfigureAwait(false);
            if (!succeeded)
            {
                SendWrcProgress(GroupCreateProgressRoute, groupCreateProgress, WrcTaskStatus.Failed);
                return;
            }

            // GroupCreation gets the passcode text and parses it again, and builds its own
            // progress object.
            await GroupCreation(firstDevice, devicesToProvision, configurationPasscode, groupName).ConfigureAwait(false);
        }

        /// <summary>
        /// Provisions the phone into the network through the access point, reads the keys, IV index
        /// and the phone's unicast address, and finds the configurator. It then saves the keys and
        /// the new group record and stores the passcode, returning the group and the configurator's
        /// node data.
        /// </summary>
        private async Task<(WrcGroup, NodeDataPayload)> ProvisionSmartphoneAndCreateGroup(WrcSmartphoneProvisioningClient client, byte[] configurationPasscodeBytes, string groupName)
        {
            Log.Debug("####################-------------------- Provision Smartphone And Create Group --------------------####################");

            // The configuration device is generated with the passcode before any key can be read
            // from the client.
            await client.GenerateConfigurationDevice(configurationPasscodeBytes).ConfigureAwait(false);

            byte[] configApplicationKey = await client.ReadConfigApplicationKey().ConfigureAwait(false);
            byte[] controlApplicationKey = await client.ReadControlApplicationKey().ConfigureAwait(false);
            byte[] networkKey = await client.ReadNetworkKey().ConfigureAwait(false);
            byte[] ivIndex = await client.ReadIvIndex().ConfigureAwait(false);

            UnicastAddress smartphoneDeviceAddress = await client.ReadUnicastAddress().ConfigureAwait(false);

            // The link keys are loaded before any mesh message is sent. The proxy filter is then
            // set to the phone's own address and that address is added to it.
            client.SmartphoneBtLink.UpdateProxyLinkKeys(ivIndex, networkKey, configApplicationKey, controlApplicationKey);
            await client.SetProxyFilter(smartphoneDeviceAddress).ConfigureAwait(false);
            await client.AddProxyFilterAddress(smartphoneDeviceAddress, smartphoneDeviceAddress).ConfigureAwait(false);

            // The network id is the hex of the Bluetooth Mesh k3 value of the network key, so the
            // same network always maps to the same key names in secure storage.
            byte[] networkHash = SecurityProtocolHelper.Mesh_K3(networkKey);
            string networkId = BitHelper.BytesToHex(networkHash);

            // The first request goes to the configurator group address at index 0, because the
            // configurator's unicast address is not known yet.
            NodeDataPayload configuratorNodeData = await client.GetNodeByIndex(smartphoneDeviceAddress, GroupAddress.TheConfigurator, 0).ConfigureAwait(false);

            UnicastAddress configuratorAddress = configuratorNodeData.Address;
            // The configurator's device key must be loaded before the site identifier and label
            // requests addressed to it.
            byte[] configuratorKeyBytes = BitHelper.HexToBytes(configuratorNodeData.DeviceKey);
            client.SmartphoneBtLink.UpdateProxyLinkDeviceKey(configuratorKeyBytes);
            SiteIdentifier siteId = await client.GetSiteIdentifier(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);

            // A null name, as passed by VerifyConfigurationPasscode, means the group takes the
            // label already stored on the configurator.
            if (groupName == null)
            {
                groupName = await client.GetSiteLabel(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);
            }

            // The site id is stored in lower case, and ConfiguratorCRC starts as "00000000".
            // DiscoverNetwork reads the full node list whenever the network reports a different
            // CRC string.
            WrcGroup newGroup = new WrcGroup
            {
                Name = ClipName(groupName),
                SmartphoneUnicastAddress = smartphoneDeviceAddress,
                ConfiguratorUnicastAddress = configuratorAddress,
                NetworkKey = BitHelper.BytesToHex(networkKey),
                NetworkId = networkId,
                ConfigApplicationKey = BitHelper.BytesToHex(configApplicationKey),
                ControlApplicationKey = BitHelper.BytesToHex(controlApplicationKey),
                UnicastPool = new UnicastAddressPool(),
                IvIndex = BitHelper.BytesToHex(ivIndex),
                SiteId = siteId.ToString().ToLower(),
                ConfiguratorCRC = "00000000",
                SequenceNumber = client.AppSequenceNumber,
            };

            // Save all the keys in keychain
            // Do this before creating the group so the enumerator can get the keys
            await SecureStorage.SetAsync(NetKeyKeychainKeyFromNetworkId(newGroup.NetworkId), BitHelper.BytesToHex(networkKey)).ConfigureAwait(false);
            await SecureStorage.SetAsync(ConfigAppKeyKeychainKeyFromNetworkId(newGroup.NetworkId), BitHelper.BytesToHex(configApplicationKey)).ConfigureAwait(false);
            await SecureStorage.SetAsync(ControlAppKeyKeychainKeyFromNetworkId(newGroup.NetworkId), BitHelper.BytesToHex(controlApplicationKey)).ConfigureAwait(false);

            // Save the new group and the passcode to file
            newGroup = await Models.WrcGroups.AddAsync(newGroup, false).ConfigureAwait(false);

            // The passcode text is rebuilt as a decimal integer from the first four passcode bytes
            // in the platform's byte order; BitConverter needs at least four bytes here.
            string passcodeString = BitConverter.ToInt32(configurationPasscodeBytes, 0).ToString();
            await SetPasscode(passcodeString, newGroup).ConfigureAwait(false);

            return (newGroup, configuratorNodeData);
        }

        private async Task GroupCreation(Guid firstDevice, List<Guid> devicesToProvision, string configurationPasscode, string groupName)
        {
            // Provisions the phone through the first device, records the configurator as a device,
            // and provisions the remaining devices. When there are remaining devices it then
            // reconnects through the configurator to download the whole network.
            Log.Debug("####################-------------------- Group Creation --------------------####################");
            WrcGroup group = null;

            UnicastAddress configuratorAddress = null;

            bool succeeded = false;
            // With no other devices the configurator is discovered at once; otherwise discovery
            // waits until the others have been provisioned.
            bool singleDeviceProvision = devicesToProvision.Count == 0;
            int discoveryFailures = 0;
            // Each device, the first one included, counts twice: once when provisioned and once
            // when discovered. For example, 2 extra devices give 2 * 3 = 6 items.
            WrcProgress groupCreateProgress = new WrcProgress(0, WrcTaskStatus.InProgress, 2 * (devicesToProvision.Count + 1));
            groupCreateProgress.CompletedIdsByProcess[ProvisionedNodesProgressKey] = new HashSet<string>();

            // The passcode is parsed again here from the text that Create passed in.
            if (!TryConvertPasscodeToBytes(configurationPasscode, out byte[] configurationPasscodeBytes))
            {
                Respond("group:passcodeVerification",
                    new
                    {
                        groupCloudId = "",
                        networkSiteId = "",
                        passcodeResult = PasscodeResult.FailedToParsePasscode
                    });
                SendWrcProgress(GroupCreateProgressRoute, groupCreateProgress,
                    WrcTaskStatus.FailedToParsePasscode);
                return;
            }

            // This connection uses the new passcode, which Create has already set on the first
            // device.
            await OnWrcSmartphoneProvisioningDevice(firstDevice, configurationPasscodeBytes, async client =>
            {
                NodeDataPayload configuratorNodeData;
                (group, configuratorNodeData) =
                    await ProvisionSmartphoneAndCreateGroup(client, configurationPasscodeBytes, groupName)
                        .ConfigureAwait(false);
                if (group == null) // We have been cancelled
                {
                    return;
                }

                configuratorAddress = configuratorNodeData.Address;

                UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;

                // The address block the configurator hands out is added to the group's unicast
                // pool and saved before any other device is provisioned.
                GetAddressBlockDataPayload addressBlock = await client.GetAddressBlock(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);
                int addressBlockStart = addressBlock.StartingAddress.Index;
                group.UnicastPool.AddNewRange(addressBlockStart, addressBlock.NumberOfAddresses);
                await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);

                await client.SetSiteLabel(smartphoneDeviceAddress, configuratorAddress, groupName).ConfigureAwait(false);
                CompositionDataPage0 compositionDataPage0 = await client.GetCompositionDataPage0(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);

                DeviceFlagsDataPayload flagsPayload = await client.GetDeviceFlags(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);
                FirmwareInformationDataPayload firmwareInformationPayload = await client.GetDeviceFirmwareInfo(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);

                // The configurator is stored as the group's first device, built from its node
                // data, composition, flags and firmware information.
                WrcDevice primaryDevice = new WrcDevice
                {
                    GroupCloudId = group.CloudId,
                    DeviceType = firmwareInformationPayload.DeviceType,
                    PrimaryUnicastAddress = configuratorNodeData.Address,
                    PrimaryCompositionData = compositionDataPage0,
                    DeviceKey = configuratorNodeData.DeviceKey,
                    FlagsPayload = flagsPayload,
                    UUID = configuratorNodeData.UUID,
                    ApplicationVersion = new Version(firmwareInformationPayload.FirmwareVersion),
                    StackVersion = new Version(firmwareInformationPayload.StackFirmwareVersion),
                    WrcDeviceStatusFlags = WrcDeviceStatus.NoErrors
                };

                await Models.WrcDevices.AddAsync(primaryDevice, false).ConfigureAwait(false);
                // The first device's access point id is recorded as provisioned.
                groupCreateProgress.CompletedIdsByProcess[ProvisionedNodesProgressKey].Add(firstDevice.ToString());
                SendWrcProgress(GroupCreateProgressRoute, groupCreateProgress, WrcTaskStatus.InProgress);

                // Make sure we indicate the provisioning was successful at this point
                succeeded = true;

                // If we're only provisioning the configurator, we should try to discover it to get the most up to date
                // information
                if (singleDeviceProvision)
                {
                    // The provisioning result becomes the discovery result when only the
                    // configurator was provisioned.
                    discoveryFailures = await DiscoverNetwork(client, group, configuratorAddress,
                        GroupCreateProgressRoute, groupCreateProgress).ConfigureAwait(false);

                    // Ensure we indicate that provisioning was failed when discovery fails
                    succeeded = discoveryFailures == 0;
                }

                group.SequenceNumber = client.AppSequenceNumber;
                await Models.WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
            }, _ =>
            {
                return TaskTools.NoOp();
            }).ConfigureAwait(false);

            if (!succeeded)
            {
                SendWrcProgress(GroupCreateProgressRoute, groupCreateProgress, WrcTaskStatus.Failed);
                return;
            }

            // The result of provisioning the remaining devices replaces the flag, and the
            // configurator address found above is passed along.
            succeeded = await ProvisionWrcDevices(group, devicesToProvision, GroupCreateProgressRoute,
                    groupCreateProgress, configurationPasscodeBytes, configuratorAddress, false)
                .ConfigureAwait(false);

            // Get the up to date group, because we might have updated their group
            group = Models.WrcGroups.ById(group.CloudId);

            // After the other devices are provisioned, the whole network is downloaded through a
            // fresh configurator connection.
            if (singleDeviceProvision == false)
            {
                await OnWrcConfigurator(group, async (client, configAddress) =>
                {
                    discoveryFailures =
                        await DiscoverNetwork(client, group, configAddress, GroupCreateProgressRoute,
                                groupCreateProgress)
                            .ConfigureAwait(false);
                }, _ =>
                {
                    // Failing to connect to the configurator counts as one discovery failure.
                    discoveryFailures++;
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }

            // Succeeded needs every device provisioned and discovered.
            WrcTaskStatus finalProgress = discoveryFailures == 0 && succeeded
                ? WrcTaskStatus.Succeeded
                : WrcTaskStatus.Failed;

            SendWrcProgress(GroupCreateProgressRoute, groupCreateProgress, finalProgress);

            // Let the webpage know that we have created a new group
            Respond("group:passcodeVerification",
                new
                {
                    groupCloudId = "",
                    networkSiteId = "",
                    passcodeResult = PasscodeResult.Succeeded
                });
            Respond("group:added", new { name = groupName, cloudId = group.CloudId });
            RespondWithBehaviors(group.CloudId);
        }

        private async Task<int> DiscoverNetwork(BleMeshProxyClient client, WrcGroup currentGroup,
            UnicastAddress configuratorAddress, string progressRoute = "",
            WrcProgress progress = null)
        {
            // Syncs the local devices with the configurator's node list when the configurator CRC
            // has changed. It then queries each local device, pushes the stored passcode to it,
            // and returns how many devices could not be discovered.
            Log.Debug("####################-------------------- Discover Network --------------------####################");
            string groupId = currentGroup.CloudId;

            UnicastAddress smartphoneDeviceAddress = currentGroup.SmartphoneUnicastAddress;

            // Get the network summary
            NetworkSummaryDataPayload networkSummary =
                await client.GetNetworkSummary(smartphoneDeviceAddress, configuratorAddress).ConfigureAwait(false);
            // Compared with the CRC stored on the group; when they match, reading the node list is
            // skipped and only the local devices are queried.
            string networkConfiguratorCrc = networkSummary.ConfiguratorCRC;

            // If the configurator CRC values do not match, read the nodes from the network.
            if (currentGroup.ConfiguratorCRC != networkConfiguratorCrc)
            {
                int nodeCount = networkSummary.NumNodes;
                // UUIDs of the non-smartphone nodes found; local devices of the group whose UUID
                // is not in this list are deleted afterwards.
                List<string> validUuids = new List<string>();
                for (int nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++)
                {
                    NodeDataPayload nodeData = await client
                        .GetNodeByIndex(smartphoneDeviceAddress, configuratorAddress, nodeIndex)
                        .ConfigureAwait(false);

                    string uuid = nodeData.UUID;

                    if (!nodeData.Flags.HasFlag(NodeAddFlag.IsSmartphone))
                    {
                        Log.Info(
                            $"Node index {nodeIndex} ({nodeData.Address}) is a valid device");
                        validUuids.Add(nodeData.UUID);
                        UnicastAddress deviceAddress = nodeData.Address;

                        // The record is found by group and UUID or created. The address and device
                        // key are then overwritten from the node list and any earlier error flags
                        // are cleared.
                        WrcDevice device = await CreateDeviceIfNotExist(currentGroup.CloudId, uuid, deviceAddress)
                            .ConfigureAwait(false);
                        device.PrimaryUnicastAddress = nodeData.Address;

                        device.DeviceKey = nodeData.DeviceKey;
                        device.WrcDeviceStatusFlags = WrcDeviceStatus.NoErrors;

                        byte[] deviceKeyBytes = BitHelper.HexToBytes(nodeData.DeviceKey);
                        // The node's device key is loaded before the composition, flags and
                        // firmware requests addressed to it.
                        client.BtLink.UpdateProxyLinkDeviceKey(deviceKeyBytes);

                        // A response that cannot be parsed or is missing marks the device
                        // FailedToRespond; the finally block saves the record in every case.
                        try
                        {
                            device.PrimaryCompositionData = await client
                                .GetCompositionDataPage0(smartphoneDeviceAddress, deviceAddress)
                                .ConfigureAwait(false);

                            device.FlagsPayload = await client
                                .GetDeviceFlags(smartphoneDeviceAddress, deviceAddress)
                                .ConfigureAwait(false);

                            FirmwareInformationDataPayload firmwareInformationPayload = await client
                                .GetDeviceFirmwareInfo(smartphoneDeviceAddress, deviceAddress)
                                .ConfigureAwait(false);
                            device.ApplicationVersion = new Version(firmwareInformationPayload.FirmwareVersion);
                            device.StackVersion = new Version(firmwareInformationPayload.StackFirmwareVersion);
                            device.DeviceType = firmwareInformationPayload.DeviceType;
                        }
                        catch (ArgumentOutOfRangeException formatEx)
                        {
                            AppAnalytics.TrackException(formatEx, "Failed to parse the response during Network Discovery",
                                new Dictionary<string, string>
                                {
                                    { nameof(groupId), groupId }
                                });
                            Log.Error("Failed to parse the response during Network Discovery");
                            device.SetWrcDeviceStatusFlag(WrcDeviceStatus.FailedToRespond);
                        }
                        catch (ArgumentNullException argEx)
                        {
                            AppAnalytics.TrackException(argEx, "Failed to get a response during Network Discovery",
                                new Dictionary<string, string>
                                {
                                    { nameof(groupId), groupId }
                                });
                            Log.Error("No response during Network Discovery");
                            device.SetWrcDeviceStatusFlag(WrcDeviceStatus.FailedToRespond);
                        }
                        finally
                        {
                            await Models.WrcDevices.UpdateAsync(device, false).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        Log.Info(
                            $"Node index {nodeIndex} is a smartphone ({nodeData.Address}). Skipping discovery");
                    }
                }

                // Find all the devices that do not exist in the current network. Remove them from the cloud
                IEnumerable<WrcDevice> devicesToRemove = Models.WrcDevices.Where(d =>
                    d.GroupCloudId == groupId && !validUuids.Contains(d.UUID));

                foreach (WrcDevice deviceToRemove in devicesToRemove)
                {
                    await Models.WrcDevices.DeleteAsync(deviceToRemove.CloudId, false).ConfigureAwait(false);
                }
            }

            // Now let's check the devices
            List<WrcDevice> groupDevices =
                Models.WrcDevices.Where(d => d.GroupCloudId == groupId).ToList();
            int discoveredDevicesCount = 0;

            if (progress != null)
            {
                // If we have not set the progress total set it to the number of cloud devices
                if (progress.ItemCount == 0)
                {
                    progress.ItemCount = groupDevices.Count();
                }

                progress.CompletedIdsByProcess[DiscoveredNodesProgressKey] = new HashSet<string>();
            }

            // The passcode comes from the dictionary that LoadPasscodes fills. A missing or
            // unparsable passcode turns hasPasscode false, and no pin codes are written.
            bool hasPasscode =
                Models.WrcGroupPasscodes.TryGetValue(currentGroup.CloudId, out string passcode);

            byte[] configurationPasscodeBytes = new byte[0];
            if (hasPasscode)
            {
                hasPasscode &= TryConvertPasscodeToBytes(passcode, out configurationPasscodeBytes);
            }

            foreach (WrcDevice device in groupDevices)
            {
                Log.Debug(
                    $"Discovering device: {device.PrimaryCompositionData} ({device.CloudId})");

                byte[] deviceKeyBytes = BitHelper.HexToBytes(device.DeviceKey);
                // Each device's own key is loaded before its discovery and pin-code commands.
                client.BtLink.UpdateProxyLinkDeviceKey(deviceKeyBytes);

                try
                {
                    await DiscoverDevice(client, device, smartphoneDeviceAddress).ConfigureAwait(false);

                    // The network may have devices with one passcode and devices that had their passcode updated. Attempt to make all the devices
                    // have the same passcode
                    if (hasPasscode)
                    {
                        UnicastAddress deviceAddress = device.PrimaryUnicastAddress;
                        try
                        {
                            // The pin-code result is not checked, and a BleMeshProxyException here
                            // is only logged, so a passcode failure does not stop the device from
                            // counting as discovered.
                            await client.SetConfigurationPinCode(smartphoneDeviceAddress, deviceAddress,
                                configurationPasscodeBytes).ConfigureAwait(false);
                        }
                        catch (BleMeshProxyException)
                        {
                            Log.Error($"Failed to update passcode for ${deviceAddress}");
                        }
                    }

                    await Models.WrcDevices.UpdateAsync(device, false).ConfigureAwait(false);
                    // Only devices that reach this point count as discovered and are added to the
                    // progress set.
                    discoveredDevicesCount++;
                    if (progress != null)
                    {
                        progress.CompletedIdsByProcess[DiscoveredNodesProgressKey].Add(device.CloudId);
                        SendWrcProgress(progressRoute, progress, WrcTaskStatus.InProgress);
                    }
                }
                catch (BleMeshProxyParseResponseException parseException)
                {
                    AppAnalytics.TrackException(parseException, "Failed to parse a response",
                        new Dictionary<string, string>
                        {
                            { nameof(groupId), groupId }
                        });
                    Log.Info($"Couldn't parse a response {parseException}");
                }
            }

            // The output tracking lists for the group are cleaned once every device has been
            // handled.
            await CleanOutputTrackingLists(groupId).ConfigureAwait(false);

            // Now update the Groups page
            await Models.WRCSelectGroupAsync(currentGroup.CloudId).ConfigureAwait(false);
            PrintGroupComposition();

            // Failures are the devices not counted as discovered. For example, 5 devices with 1
            // unparsable response return 1.
            int failedDiscoveryCount = groupDevices.Count() - discoveredDevicesCount;
            Log.Info($"Network Discovery: Devices in group {groupDevices.Count()}, Devices failed to discover {failedDiscoveryCount}");

            return failedDiscoveryCount;
        }

        private async Task<WrcDevice> CreateDeviceIfNotExist(string groupCloudId, string UUID, UnicastAddress deviceAddress)
        {
            // Devices are matched by group and UUID, not by address, because addresses come from
            // the node list and may differ from the stored ones.
            WrcDevice device = Models.WrcDevices.FirstOrDefault(d => d.GroupCloudId == groupCloudId && d.UUID == UUID);

            // If the device was not selected, add a new one to the database
            if (device == null)
            {
                // A new record starts with only the UUID, group and address; the caller fills the
                // rest. The record that AddAsync returns is the one used.
                device = new WrcDevice { UUID = UUID, GroupCloudId = groupCloudId, PrimaryUnicastAddress = deviceAddress };
                device = await Models.WrcDevices.AddAsync(device, false).ConfigureAwait(false);
            }
            return device;
        }

        /// <summary>
        /// Delete multiple lights for a group.
        /// </summary>
        /// <returns>The awaitable task.</returns>
        public async Task ForceDeleteDevices(string groupId, List<string> deviceIds)
        {
            // Only the group id and the number of devices go to analytics.
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
            {
                { nameof(groupId), groupId },
                { "deviceCount", deviceIds.Count.ToString() }
            });

            Log.Debug(
                "####################++++++++++++++++++ Force Delete Devices ++++++++++++++++++++####################");

            WrcTaskStatus finalProgress = WrcTaskStatus.ConfiguratorConnectionFailure;

            // The group must exist; its smartphone address is read straight away.
            WrcGroup group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);
            UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;

            // Devices are keyed by their primary address so the configurator can be found and left
            // out; ToDictionary throws if two selected devices share an address.
            Dictionary<UnicastAddress, (string, string)> devices =
                Models.WrcDevices
                    .Where(d => d.GroupCloudId == groupId && deviceIds.Contains(d.CloudId))
                    .ToDictionary(x => x.PrimaryUnicastAddress, x => (x.UUID, x.DeviceKey));

            await OnWrcConfigurator(group, async (client, configuratorAddress) =>
            {
                // FirstOrDefault on the dictionary gives a pair with a null key when the
                // configurator is not among the selected devices.
                KeyValuePair<UnicastAddress, (string, string)>
                    configuratorSubDevice =
                        devices.FirstOrDefault(d =>
                            d.Key ==
                            configuratorAddress); // Leave the configurator out of the devices to delete
                if (configuratorSubDevice.Key != null)
                {
                    devices.Remove(configuratorSubDevice.Key);
                }

                int deletedDevices = 0;
                foreach (KeyValuePair<UnicastAddress, (string, string)> deviceKvp in devices)
                {
                    UnicastAddress deviceAddress = deviceKvp.Key;
                    string deviceUUID = deviceKvp.Value.Item1;
                    string deviceKey = deviceKvp.Value.Item2;
                    byte[] deviceKeyBytes = BitHelper.HexToBytes(deviceKey);

                    // The device's address is added to the proxy filter before it is reset.
                    await client.AddProxyFilterAddress(smartphoneDeviceAddress, deviceAddress).ConfigureAwait(false);

                    // The reset uses the device's own key, and the node is then removed from the
                    // configurator's database by UUID. Only that removal's result decides whether
                    // the local record is deleted.
                    client.BtLink.UpdateProxyLinkDeviceKey(deviceKeyBytes);
                    await client.ResetNode(smartphoneDeviceAddress, deviceAddress).ConfigureAwait(false);

                    bool success = await client.DeleteNodeFromDatabase(smartphoneDeviceAddress, configuratorAddress, deviceUUID)
                            .ConfigureAwait(false);

                    WrcDevice device = Models.WrcDevices.FirstOrDefault(d =>
                        d.GroupCloudId == groupId && d.PrimaryUnicastAddress == deviceAddress);
                    if (success)
                    {
                        Log.Info($"Device {deviceAddress} successfully deleted");
                        await Models.WrcDevices.DeleteAsync(device.CloudId, false);
                        deletedDevices++;
                    }
                    else
                    {
                        // A device the configurator would not remove stays in the local table,
                        // marked with a failed delete attempt.
                        device.SetWrcDeviceStatusFlag(WrcDeviceStatus.FailedDeleteAttempt);
                        await Models.WrcDevices.UpdateAsync(device, false);
                    }
                }

                // The count compares against the devices left after the configurator was removed.
                // For example, 3 selected devices including the configurator must give 2 deletions
                // to succeed.
                finalProgress = devices.Count() == deletedDevices ? WrcTaskStatus.Succeeded : WrcTaskStatus.Failed;
            }, failedToConnect =>
            {
                // The flag passed to the error callback decides between a configurator connection
                // failure and a general failure.
                finalProgress = failedToConnect ? WrcTaskStatus.ConfiguratorConnectionFailure : WrcTaskStatus.Failed;
                return TaskTools.NoOp();
            }, false).ConfigureAwait(false);
            // The page gets the group id and the final status in every case.
            Respond("groups:forceDeleteDevicesCompleted", new { groupId, result = finalProgress });
        }

        /// <summary>
        /// Delete the group.
        /// </summary>
        /// <returns>The awaitable task.</returns>
        public async Task Delete(string groupId)
        {
            // Deletes a group only after the configurator confirms deprovisioning; otherwise
            // nothing is removed locally.
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
            {
                { nameof(groupId), groupId }
            });
            Log.Debug(
                "####################++++++++++++++++++ Group Delete ++++++++++++++++++++####################");

            bool groupDeleted = false;

            WrcGroup group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);
            UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
            
            List<WrcDevice> devices = Models.WrcDevices.Where(d => d.GroupCloudId == groupId).ToList();
            // The device list is read before deprovisioning, so progress can show each deleted
            // device by cloud id.
            WrcProgress groupDeleteProgress = new WrcProgress(0, WrcTaskStatus.InProgress, devices.Count);
            groupDeleteProgress.CompletedIdsByProcess[DeletedNodesProgressKey] = new HashSet<string>();

            await OnWrcConfigurator(group, async (client, configuratorAddress) =>
            {
                // A false result or a connection failure keeps the keys, devices, group and
                // passcode unchanged and ends with a Failed status.
                bool result = await client
                    .DeprovisionNetwork(smartphoneDeviceAddress, configuratorAddress)
                    .ConfigureAwait(false);
                if (result)
                {
                    SecureStorage.Remove(NetKeyKeychainKeyFromNetworkId(group.NetworkId));
                    SecureStorage.Remove(ConfigAppKeyKeychainKeyFromNetworkId(group.NetworkId));
                    SecureStorage.Remove(ControlAppKeyKeychainKeyFromNetworkId(group.NetworkId));

                    foreach (WrcDevice device in devices)
                    {
                        string deviceCloudId = device.CloudId;
                        await Models.WrcDevices.DeleteAsync(deviceCloudId, false);
                        // Deleted ids are collected here but only sent with the single final
                        // progress update.
                        groupDeleteProgress.CompletedIdsByProcess[DeletedNodesProgressKey].Add(deviceCloudId);
                    }

                    await Models.WrcGroups.DeleteAsync(group.CloudId, false);
                    RemovePasscode(group);
                    groupDeleted = true;
                }
            }, _ => { return TaskTools.NoOp(); }, false).ConfigureAwait(false);

            WrcTaskStatus finalProgress = groupDeleted ? WrcTaskStatus.Succeeded : WrcTaskStatus.Failed;
            SendWrcProgress(GroupDeleteRoute, groupDeleteProgress, finalProgress);
        }

        /// <summary>
        /// Start the curtsy
        /// </summary>
        /// <param name="groupId">The group of the device.</param>
        /// <param name="deviceId">The device that should curtsy.</param>
        public async Task StartCurtsy(string groupId, string deviceId)
        {
            // Starts a curtsy on one device through the configurator connection; the call runs
            // until the curtsy is cancelled.
            Log.Debug(
                "####################++++++++++++++++++ Start Cursty ++++++++++++++++++++####################");

            WrcGroup group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);
            UnicastAddress smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
            // The device is matched by group and cloud id; its primary address is the curtsy
            // target.
            WrcDevice device = Models.WrcDevices.FirstOrDefault(d => d.GroupCloudId == groupId && d.CloudId == deviceId);
            
            bool cancelledByUser = false;
            await OnWrcConfigurator(group, async (client, configuratorAddress) =>
            {
                // The page is told the curtsy started before the long-running call begins.
                Respond("group:curtsyStarted", new { groupId });
                bool cancelled = await client.CurtsyGroupNodeUntilCancelled(
                    smartphoneDeviceAddress, device.PrimaryUnicastAddress,
                    CurtsyInterval).ConfigureAwait(false);
                cancelledByUser = cancelled;
            }, _ => { return TaskTools.NoOp(); }, false).ConfigureAwait(false);

            // A user cancel skips this response because StopCurtsy sends its own curtsyStopped;
            // the response here covers an end for any other reason.
            if (!cancelledByUser)
            {
                Respond("group:curtsyStopped", new { groupId });
            }
        }

        /// <summary>
        /// Stop the curtsy
        /// </summary>
        /// <param name="groupId">The group of the device.</param>
        /// <param name="deviceId">The device that is curtsying.</param>
        public async Task StopCurtsy(string groupId, Guid deviceId)
        {
            // Stops a curtsy by cancelling on the client tied to the configurator's UUID and
            // cancelling any connection attempt in progress, then tells the page it stopped.
            Log.Debug(
                "####################++++++++++++++++++ Stop Curtsy ++++++++++++++++++++####################");

            WrcGroup group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);
            // The configurator's address picks out its device record, whose UUID is used to find
            // the open client.
            UnicastAddress configuratorAddress = group.ConfiguratorUnicastAddress;
            WrcDevice device =
                Models.WrcDevices.FirstOrDefault(d =>
                    d.GroupCloudId == groupId && d.PrimaryUnicastAddress == configuratorAddress);

            var client = Ble.GetBleMeshProxyClientFromUUID(device.UUID);
            // When no client is found for the UUID, the cancel is skipped but the connection
            // attempt below is still cancelled.
            client?.CancelCurtsy();
            await Ble.CancelCurrentConnectionAttempt().ConfigureAwait(false);

            Respond("group:curtsyStopped", new { groupId });
        }
    }
}
