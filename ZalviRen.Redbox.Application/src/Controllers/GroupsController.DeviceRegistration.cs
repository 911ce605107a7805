/*
 * Adds a device to a group over a BLE connection to that device. The connection overload opens the
 * link and passes the client to the main routine. The main routine resets, labels and discovers
 * the device, runs a chain of compatibility checks, rekeys it and writes its RF settings.
 * Standalone groups pick a channel with DetermineBestChannel and store the device directly.
 * Networked groups take the edge device's channel and use RegisterDevice to join the edge device's
 * network. Every failure responds with an error, and most failures restore factory settings so the
 * device keeps no partial configuration.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Devices;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using RfChannel = ZalviRen.nLight.SensorNet.Packets.Redbox.RfChannel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
	public partial class GroupsController : BaseController
	{
		/// <summary>
		/// The device being added is the one at DeviceId.RedboxConnectedId on the given client, and
		/// whatever path is taken the finally block resets the client and reports access points
		/// free.
		/// </summary>
		private async Task SetRfSettingsAndRegisterDevice(RedboxBleClient client, Guid accessPointId, Device groupDevice, RedboxDevice devSr, Group group)
		{
			// The coordinator alias is reserved only once per group and saved with it, so later
			// additions to the same group reuse the same address.
			NetworkAddress coordinatorAlias = group.CoordinatorAlias;
			if (coordinatorAlias == null)
			{
				coordinatorAlias = await this.Models.nLightAirReserveNetworkAddress(true).ConfigureAwait(false);
				group.CoordinatorAlias = coordinatorAlias;
				await this.Models.Groups.UpdateAsync(group, false).ConfigureAwait(false);
			}
			try
			{
				// Standalone groups use NetworkAddress.Default as the edge address.
				NetworkAddress edgeDeviceAddress = group.IsNetworked ? this.Models.EdgeDevices.ById(group.EdgeDeviceKey).NetworkAddress : NetworkAddress.Default;
				AdvancedRfSettingsPayload oldRfSettings = await client.ReadAdvRfSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
				// A device whose address differs from the default has been assigned before, so any
				// stored record with that old address is removed before a fresh address is
				// reserved.
				bool flag = oldRfSettings.NetworkAddress != NetworkAddress.RedboxDefaultId;
				if (flag)
				{
					await this.Models.Devices.DeleteByNetworkAddress(oldRfSettings.NetworkAddress).ConfigureAwait(false);
				}
				NetworkAddress networkAddress = await this.Models.nLightAirReserveNetworkAddress(true).ConfigureAwait(false);
				SiteTokensPackage tokens = this.Models.CurrentSiteTokens;
				// The factory reset clears earlier settings before the label and new settings are
				// written; the label joins MAC id and group name, so a group named Kitchen gives
				// "<MacId>_Kitchen".
				await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId, false, -1).ConfigureAwait(false);
				string text = devSr.MacId + "_" + group.Name;
				await client.WriteUserLabelAsync(DeviceId.RedboxConnectedId, text).ConfigureAwait(false);
				// The reserved address is set on the model now, and WriteDeviceRfSettings later
				// writes it to the device.
				groupDevice.NetworkAddress = networkAddress;
				bool flag2 = devSr != null;
				if (flag2)
				{
					groupDevice.Capabilities = devSr.Capabilities;
					groupDevice.ScanResponseFlags = devSr.Flags;
				}
				// The checks below read the manufacturing block, power type, repeater and scene
				// support of groupDevice, so discovery has to run first.
				await DiscoverGroupDeviceAsync(client, groupDevice, (RedboxBleClient fClient, Device fDevice, DeviceId fDeviceId) => DiscoverGroupDeviceAsync(fClient, fDevice, fDeviceId), true).ConfigureAwait(false);
				// An invalid manufacturing block ends the add with an error; nothing below runs,
				// including the ResetOnDisconnect step.
				bool flag3 = !groupDevice.ManufactureBlockPayload.IsValid();
				if (flag3)
				{
					this.RespondWithError(AppResources.DeviceHasInvalidManufacturing);
				}
				else
				{
					// WillExceedTriggerEffectCapacity sends its own error, so a true result just
					// skips the rest of this block.
					bool flag4 = this.WillExceedTriggerEffectCapacity(groupDevice);
					if (!flag4)
					{
						// A line-powered device without repeater support is refused in a networked
						// group when every stored line-powered device supports it; All is also
						// true when none are stored, so the device is refused then too.
						bool flag5 = group.IsNetworked && groupDevice.IsLinePowered && !groupDevice.SupportsNLaRepeater;
						if (flag5)
						{
							bool flag6 = this.Models.Devices.Where((Device d) => d.IsLinePowered).All((Device d) => d.SupportsNLaRepeater);
							bool flag7 = flag6;
							if (flag7)
							{
								this.RespondWithError(AppResources.DeviceMissingRepeaterSupport);
								return;
							}
						}
						Device[] literalOutputDevices = this.Models.Devices.Where((Device d) => d.HasLiteralOutput).ToArray<Device>();
						// The same rule applied to scene support: it matters only when at least
						// one literal-output device is stored and all of them support scene phase
						// 2, and the add is then refused only if a PresetScene behavior exists.
						bool flag8 = literalOutputDevices.Any<Device>() && literalOutputDevices.All((Device d) => d.SupportsScenePhase2) && groupDevice.HasLiteralOutput && !groupDevice.SupportsScenePhase2;
						if (flag8)
						{
							List<Behavior> behaviors = new List<Behavior>();
							try
							{
								// If reconstruction throws, behaviors stays empty, so no
								// PresetScene is found and the add continues; the error response
								// is sent only with a debugger attached, while the exception is
								// always logged.
								behaviors = BehaviorReconstruction.ReconstructBehaviors(this.Models.Devices.ToList<Device>());
							}
							catch (Exception e)
							{
								bool isAttached = Debugger.IsAttached;
								if (isAttached)
								{
									this.RespondWithError(AppResources.BehaviorReconstructionException);
								}
								Log.Error(e.ToString());
							}
							bool flag9 = behaviors.Exists((Behavior beh) => beh.Type == BehaviorType.PresetScene);
							bool flag10 = flag9;
							if (flag10)
							{
								this.RespondWithError(AppResources.DeviceHasIncompatibleSceneSupport);
								return;
							}
						}
						// An incompatible device skips channel and network setup but still reaches
						// the ResetOnDisconnect check below.
						bool flag11 = this.IsDeviceCompatible(groupDevice, accessPointId);
						if (flag11)
						{
							// A false rekey result ends the add here, without a factory reset or
							// an error response from this method.
							bool flag12 = !(await this.RekeyClient(client, tokens).ConfigureAwait(false));
							if (flag12)
							{
								return;
							}
							// Only dimmable line-powered devices have their settings lowered
							// before joining.
							bool flag13 = groupDevice.IsLinePowered && groupDevice.IsDimmable;
							if (flag13)
							{
								await this.SetFixtureToLowEnd(client, groupDevice.DefaultSettingsPayload, groupDevice.MasterSettingsPayload).ConfigureAwait(false);
							}
							bool hasAddFailed = false;
							bool flag14 = !group.IsNetworked;
							if (flag14)
							{
								try
								{
									// DetermineBestChannel throws InvalidOperationException when
									// the scan has too few samples; the catch below sends its
									// message as the error.
									RfChannel channel = await this.DetermineBestChannel(client).ConfigureAwait(false);
									// Unknown and the zero value are separate failures with
									// separate messages; any other channel proceeds.
									bool flag15 = channel == RfChannel.Unknown;
									bool flag16 = channel == (RfChannel)0;
									if (flag15)
									{
										this.RespondWithError(AppResources.CannotSelectChannel);
										hasAddFailed = true;
									}
									else if (flag16)
									{
										this.RespondWithError(AppResources.CannotDetermineChannel);
										hasAddFailed = true;
									}
									else
									{
										// The record is stored only after the RF settings are
										// written, and the group's channel then follows the
										// device's.
										groupDevice.RFChannel = (int)channel;
										await this.WriteDeviceRfSettings(client, groupDevice, group, coordinatorAlias, edgeDeviceAddress).ConfigureAwait(false);
										await this.Models.Devices.AddAsync(groupDevice, false).ConfigureAwait(false);
										bool flag17 = group.RfChannel != groupDevice.RFChannel;
										if (flag17)
										{
											group.RfChannel = groupDevice.RFChannel;
											await this.Models.Groups.UpdateAsync(group, false).ConfigureAwait(false);
										}
									}
								}
								catch (InvalidOperationException e2)
								{
									this.RespondWithError(e2.Message);
									hasAddFailed = true;
								}
							}
							else if ((int)groupDevice.nLaApiVersion >= 4)
							{
								try
								{
									EdgeDevice edgeDevice = this.Models.EdgeDevices.ById(group.EdgeDeviceKey);
									groupDevice.RFChannel = edgeDevice.RfChannel;
									await this.WriteDeviceRfSettings(client, groupDevice, group, coordinatorAlias, edgeDeviceAddress).ConfigureAwait(false);
									await this.RegisterDevice(client, groupDevice, group).ConfigureAwait(false);
								}
								catch (KeyNotFoundException e3)
								{
									AppAnalytics.TrackException(e3, "Unknown device", new Dictionary<string, string>
									{
										{
											"edgeDeviceId",
											group.EdgeDeviceKey
										}
									});
									hasAddFailed = true;
									Log.Error(string.Format("{0} Could not get edge device: {1}", DateTime.Now, e3));
									this.RespondWithError(AppResources.FailedToAddDeviceToNetwork);
								}
							}
							else
							{
								hasAddFailed = true;
								Log.Error(string.Format("{0} Device needs firmware update", DateTime.Now));
								this.RespondWithError(AppResources.DeviceRequiresUpdate);
							}
							// Any failure above returns the device to factory settings so it keeps
							// no partial group configuration.
							if (hasAddFailed)
							{
								await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId, false, -1).ConfigureAwait(false);
							}
						}
						// Runs for older devices on every path past the manufacturing and capacity
						// checks, including incompatible devices.
						bool flag18 = (int)groupDevice.nLaApiVersion < 4;
						if (flag18)
						{
							await client.ResetOnDisconnect().ConfigureAwait(false);
						}
					}
				}
			}
			catch (NoPacketResponseReceivedException e4)
			{
				AppAnalytics.TrackException(e4, "Failed to assign device", new Dictionary<string, string>
				{
					{
						"groupKey",
						group.CloudId
					},
					{
						"edgeDeviceId",
						group.EdgeDeviceKey
					}
				});
				Log.Error(string.Format("{0} Could not assign device to group. Request timed out: {1}", DateTime.Now, e4));
				this.RespondWithError(AppResources.CouldNotAddDeviceToGroup);
			}
			finally
			{
				// Runs on every exit, including early returns and caught timeouts.
				client.ResetCurtsy();
				this.RespondAccessPointsFree();
			}
		}

		/// <summary>
		/// On connection failure the callback sends the error and frees access points itself,
		/// because the main routine, and its finally block, never run.
		/// </summary>
		private async Task SetRfSettingsAndRegisterDevice(Guid accessPointId, Device groupDevice, RedboxDevice devSr, Group group)
		{
			await Ble.WithConnectionTo(accessPointId, async delegate(RedboxBleClient client)
			{
				await this.SetRfSettingsAndRegisterDevice(client, accessPointId, groupDevice, devSr, group).ConfigureAwait(false);
			}, delegate(bool taskCancelled)
			{
				this.RespondWithError(AppResources.CouldNotConnectToDevice);
				this.RespondAccessPointsFree();
				return TaskTools.NoOp();
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// The first device picks its channel from a scan, and each later one reuses the first
		/// stored device's channel. With devices already stored on channel 15, the result is 15 and
		/// no scan is made.
		/// </summary>
		private async Task<RfChannel> DetermineBestChannel(RedboxBleClient client)
		{
			RfChannel bestChannel = RfChannel.Unknown;
			bool flag = this.Models.Devices.Count<Device>() == 0;
			if (flag)
			{
				RfChannelScanResultsPayload results = await client.RequestChannelScanResults(DeviceId.RedboxConnectedId).ConfigureAwait(false);
				bool flag2 = results.SampleCount < this.Models.MinimumRfChannelScanResultsSampleCount;
				if (flag2)
				{
					// A scan with fewer samples than the configured minimum is rejected by
					// throwing instead of being used.
					throw new InvalidOperationException(this.GenerateInvalidSampleCountErrorMessage());
				}
				bestChannel = BaseController.SelectBestChannelFromResults(results.Results);
			}
			else
			{
				bestChannel = (RfChannel)this.Models.Devices.First<Device>().RFChannel;
			}
			return bestChannel;
		}

		private async Task WriteDeviceRfSettings(RedboxBleClient client, Device device, Group group, NetworkAddress coordinatorAlias, NetworkAddress edgeDeviceAddress)
		{
			// The last argument is true for devices that are not line powered.
			AdvancedRfSettingsPayload newRfSettings = BuildRfSettingsFor(group.GroupId, device.NetworkAddress, (RfChannel)device.RFChannel, coordinatorAlias, edgeDeviceAddress, !device.IsLinePowered);
			// The channel is read back from the built payload so the stored record matches what is
			// written to the device.
			device.RFChannel = (int)newRfSettings.Channel;
			await client.WriteAdvRfSettingsAsync(DeviceId.RedboxConnectedId, newRfSettings).ConfigureAwait(false);
		}

		/// <summary>
		/// Battery-powered devices are marked networked and stored without a network join call;
		/// only line-powered devices are added through the edge device.
		/// </summary>
		private async Task RegisterDevice(RedboxBleClient client, Device groupDevice, Group group)
		{
			bool flag = !groupDevice.IsLinePowered;
			if (flag)
			{
				groupDevice.IsNetworked = true;
				await this.Models.Devices.AddAsync(groupDevice, false).ConfigureAwait(false);
			}
			else
			{
				try
				{
					try
					{
						EdgeDevice edgeDevice = this.Models.EdgeDevices.ById(group.EdgeDeviceKey);
						DeviceId edgeDeviceId = edgeDevice.NetworkAddress.ToDeviceId();
						string error = string.Empty;
						IEnumerable<Device> linePoweredDevices = from d in this.Models.Devices
						where d.IsLinePowered
						select d;
						// When the new device, the edge device and every stored line-powered
						// device all support the repeater, the ping is skipped; otherwise the edge
						// device must pass a ping test with the configured RSSI thresholds.
						bool supportsRepeater = groupDevice.SupportsNLaRepeater && edgeDevice.SupportsNLaRepeater && linePoweredDevices.All((Device d) => d.SupportsNLaRepeater);
						bool proceedWithAdd = supportsRepeater;
						// Legacy mode is turned on only for this add and turned off again
						// afterwards, even if an exception is thrown in between.
						bool needsEdgeDeviceLegacyMode = edgeDevice.SupportsNLaRepeater && !groupDevice.SupportsNLaRepeater;
						bool flag2 = needsEdgeDeviceLegacyMode;
						if (flag2)
						{
							await this.TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, true).ConfigureAwait(false);
						}
						try
						{
						bool flag3 = !proceedWithAdd;
						if (flag3)
						{
							PingResults pingResults = await client.Ping(edgeDeviceId, this.Models.RssiThreshold.AllowedFailures, this.Models.RssiThreshold.PingRequirements).ConfigureAwait(false);
							proceedWithAdd = pingResults.PingTestPassed;
						}
						bool flag4 = proceedWithAdd;
						if (flag4)
						{
							// A false AddToNetwork result and a timeout give the same error; the
							// device is stored only on success.
							AirDeviceType type = groupDevice.FirmwareProductNumber.AppCodeNumber.Branch.Type.GetAirType();
							try
							{
								bool flag5 = await client.AddToNetwork(edgeDeviceId, groupDevice.NetworkAddress, group.GroupId, type).ConfigureAwait(false);
								if (flag5)
								{
									groupDevice.IsNetworked = true;
									await this.Models.Devices.AddAsync(groupDevice, false).ConfigureAwait(false);
								}
								else
								{
									error = AppResources.FailedToAddDeviceToNetwork;
								}
							}
							catch (NoPacketResponseReceivedException e)
							{
								AppAnalytics.TrackException(e, "Failed to network device", new Dictionary<string, string>
								{
									{
										"groupKey",
										group.CloudId
									}
								});
								error = AppResources.FailedToAddDeviceToNetwork;
							}
						}
						else
						{
							error = AppResources.CouldNotPingEdgeDevice;
						}
						}
						finally
						{
							bool flag6 = needsEdgeDeviceLegacyMode;
							if (flag6)
							{
								await this.TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, false).ConfigureAwait(false);
							}
						}
						// error stays empty only on success; any message causes a factory reset
						// before the response.
						bool flag7 = !string.IsNullOrEmpty(error);
						if (flag7)
						{
							await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId, false, -1).ConfigureAwait(false);
							this.RespondWithError(error);
						}
					}
					catch (KeyNotFoundException ex)
					{
						// An unknown edge device key is reported and the device is reset, as for a
						// failed add.
						AppAnalytics.TrackException(ex, "Unknown device", new Dictionary<string, string>
						{
							{
								"edgeDeviceId",
								group.EdgeDeviceKey
							}
						});
						await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId, false, -1).ConfigureAwait(false);
						Log.Error(string.Format("{0} Could not get edge device: {1}", DateTime.Now, ex));
						this.RespondWithError(AppResources.FailedToAddDeviceToNetwork);
					}
				}
				catch (NoPacketResponseReceivedException ex2)
				{
					// Timeouts not caught above, such as one from the ping, land here and also
					// reset the device.
					AppAnalytics.TrackException(ex2, "Failed to register device", new Dictionary<string, string>
					{
						{
							"groupKey",
							group.CloudId
						}
					});
					await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId, false, -1).ConfigureAwait(false);
					Log.Error(string.Format("{0} Could not assign device to group. Request timed out: {1}", DateTime.Now, ex2));
					this.RespondWithError(AppResources.CouldNotAddDeviceToGroup);
				}
			}
		}

		/// <summary>
		/// Returns false for unsupported versions, after marking the device and its access point's
		/// scan response as newer and sending the access point id to the client.
		/// </summary>
		private bool IsDeviceCompatible(Device device, Guid accessPointId)
		{
			bool dnInternalDevice = device.AreVersionsUnsupported();
			bool result = !dnInternalDevice;
			bool flag = dnInternalDevice;
			if (flag)
			{
				((from d in this.Models.ScanResponses
				where d is RedboxDevice
				select d).FirstOrDefault((IBleDevice dev) => dev.Id == accessPointId) as RedboxDevice).IsNewer = true;
				device.IsNewer = true;
				this.Respond("accessPoints:deviceIsNewer", new { accessPointId });
			}
			return result;
		}

		/// <summary>
		/// Sums scene and wallpod buttons of the new device and every stored switch, computes the
		/// effect storage they need and compares it with the smallest capacity among literal-output
		/// devices. It returns true only after sending an error.
		/// </summary>
		private bool WillExceedTriggerEffectCapacity(Device device)
		{
			bool flag = device.IsSceneSelector;
			if (flag)
			{
				ControlLayoutDetail dnDetail = device.SwitchControlLayoutDetail;
				// A device without layout detail adds zero buttons.
				int sceneButtonSupport = ((dnDetail == null) ? 0 : dnDetail.SceneButtonCount);
				int wallpodButtonSupport = ((dnDetail == null) ? 0 : dnDetail.WallpodButtonCount);
				foreach (ControlLayoutDetail detail in (from det in (from d in this.Models.Devices
				where d.IsSwitch
				select d).Select((Device d) => d.SwitchControlLayoutDetail)
				where det != null
				select det).ToList<ControlLayoutDetail>())
				{
					sceneButtonSupport += detail.SceneButtonCount;
					wallpodButtonSupport += detail.WallpodButtonCount;
				}
				// With no buttons, or no stored literal-output devices, there is nothing to check
				// and false is returned.
				bool flag2 = sceneButtonSupport + wallpodButtonSupport > 0;
				if (flag2)
				{
					List<int> triggerEffectCapacities = (from d in this.Models.Devices
					where d.HasLiteralOutput
					select d.MultipliedTriggerEffectCapacity).ToList<int>();
					bool flag3 = triggerEffectCapacities.Count > 0;
					if (flag3)
					{
						int roomEffectOffset = 8;
						// Each slot costs the effect length plus 1 plus the offset; for 2 wallpod
						// and 3 scene buttons the total is 2 × (room length + 9) + 3 × (zone
						// length + 9).
						int roomEffectLength = Effect.GetLength(EffectType.RoomEffect) + 1 + roomEffectOffset;
						int zoneEffectLength = Effect.GetLength(EffectType.ZoneEffect) + 1 + roomEffectOffset;
						int totalEffectStorage = wallpodButtonSupport * roomEffectLength + sceneButtonSupport * zoneEffectLength;
						// The smallest capacity decides, so one device with little room can block
						// the add.
						bool flag4 = totalEffectStorage > triggerEffectCapacities.Min();
						if (flag4)
						{
							this.RespondWithError(AppResources.DeviceTriggerEffectCapacityExceeded);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Copies the default and master settings, replaces four values and writes both payloads
		/// back, leaving all other settings as read. Override becomes 3, OccupiedBrightLevel 25,
		/// OccupancyTracking 1 and GlobalOccupancyTracking 0.
		/// </summary>
		private async Task SetFixtureToLowEnd(RedboxBleClient client, SettingsPayload defaultPayload, SettingsPayload masterPayload)
		{
			List<SettingValue> defaultValues = defaultPayload.GetValues();
			for (int i = 0; i < defaultValues.Count; i++)
			{
				bool flag = defaultValues[i].Type == SettingType.Override;
				if (flag)
				{
					defaultValues[i] = new SimpleSettingValue(defaultValues[i].Encoding, defaultValues[i].PoleNumber, 3);
				}
				bool flag2 = defaultValues[i].Type == SettingType.OccupiedBrightLevel;
				if (flag2)
				{
					defaultValues[i] = new SimpleSettingValue(defaultValues[i].Encoding, defaultValues[i].PoleNumber, 25);
				}
			}
			// The source's settings format key is kept so the rebuilt payload uses the same format
			// as the one it was read from.
			SettingsPayload defaultPackage = SettingsPayload.FromValues(DataFieldNamespace.Default, defaultPayload.SettingFormatKey, defaultValues);
			await client.WriteDefaultSettingsAsync(DeviceId.RedboxConnectedId, defaultPackage, true).ConfigureAwait(false);
			List<SettingValue> masterValues = masterPayload.GetValues();
			for (int j = 0; j < masterValues.Count; j++)
			{
				bool flag3 = masterValues[j].Type == SettingType.OccupancyTracking;
				if (flag3)
				{
					masterValues[j] = new SimpleSettingValue(masterValues[j].Encoding, masterValues[j].PoleNumber, 1);
				}
				bool flag4 = masterValues[j].Type == SettingType.GlobalOccupancyTracking;
				if (flag4)
				{
					masterValues[j] = new SimpleSettingValue(masterValues[j].Encoding, masterValues[j].PoleNumber, 0);
				}
			}
			SettingsPayload masterPackage = SettingsPayload.FromValues(DataFieldNamespace.Master, masterPayload.SettingFormatKey, masterValues);
			await client.WriteMasterSettingsAsync(DeviceId.RedboxConnectedId, masterPackage).ConfigureAwait(false);
		}
	}
}
