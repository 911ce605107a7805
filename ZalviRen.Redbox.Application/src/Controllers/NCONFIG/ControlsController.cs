/*
 * Reads the devices of an nLight zone over a Bluetooth connection to an access point, turns their
 * pole statuses into per-channel on/off and dimming summaries for the frontend, and writes test
 * changes back to the devices. GetControls awaits GetDeviceData, which fills the shared fields
 * devicesInZone and deviceDimmingValue, then groups device poles by behavior channel, averages and
 * rounds their levels to multiples of 5, and responds with one Control. TestScene wraps a single
 * pole group and hands it to TestAllScenes, which sends virtual wallpod commands per device pole
 * and updates the cached levels on the ZoneDevice objects. Progress is shown to the frontend
 * through spinner and button-status responses that are turned off on success and on failure.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Behaviors.NConfig;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Utils.Threading;
using ZalviRen.nLight.Ids;
using Control = ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig.Control;
using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig.Device;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    /// <summary>
    /// Provides interactions with nLight controls from the user interface.
    /// </summary>
    public class ControlsController : BaseController
    {
        #region Fields

        private static readonly ILog Log = LogProvider.For<ControlsController>();
        /// <summary>
        /// Devices from the latest GetDeviceData; null before any read or after a failed
        /// connection, which makes GetControls return early and TestAllScenes read the zone itself.
        /// </summary>
        private ZoneDevice[] devicesInZone;
        /// <summary>
        /// One entry per device pole from the latest read, rebuilt from empty on each
        /// GetDeviceData; GetControls finds entries by device id and pole number.
        /// </summary>
        private List<DimmingDeviceInfo> deviceDimmingValue = new List<DimmingDeviceInfo>();
        #endregion

        #region Nested Types & Enums
        /// <summary>
        /// Values match the changeType argument of the test methods: 1 turns on, 2 turns off, 3
        /// sets a dimming level.
        /// </summary>
        public enum DimmingState
        {
            On = 1, Off, Value
        }
        /// <summary>
        /// Snapshot of one device pole: its level already rounded to 1 or a multiple of 5, its
        /// on/off state, and whether it came from a dimming status rather than an on/off status.
        /// </summary>
        public class DimmingDeviceInfo
        {
            public DimmingDeviceInfo( DeviceId deviceId, int poleNumber, int dimValue, ControlState state, bool isDimmable )
            {
                DeviceID = deviceId;
                PoleNumber = poleNumber;
                DimValue = dimValue;
                State = state;
                IsDimmable = isDimmable;
            }
            public DeviceId DeviceID
            {
                get;
                set;
            }
            public int PoleNumber
            {
                get;
                set;
            }
            public int DimValue
            {
                get;
                set;
            }
            public ControlState State
            {
                get;
                set;
            }
            public bool IsDimmable
            {
                get;
                set;
            }
        }
        #endregion

        /// <summary>
        /// Create a new instance of ControlsController.
        /// </summary>
        /// <param name="app">App that will be used to connect the frontend to the backend.</param>
        public ControlsController( App app ) : base( app ) { }

        /// <summary>
        /// Gets the control details from the device present in the zone.
        /// </summary>
        public async Task GetControls( Guid accessPointId )
        {
            // The spinner is hidden again at the end of this method, or by the error handler of
            // GetDeviceData when the connection fails and this method returns early.
            App.Respond( "controls:updateShowSpinner", new { showSpinner = true, accessPointId } );
            await Task.Delay( 1000 );
            // DimValue starts at 1 and collects each pole's DimmingValue, so that 1 is part of the
            // final average: poles at 50 and 30 give 81, 81 / 2 / 5 floored is 8, times 5 is 40.
            var controlItem = new Control()
            {
                DimValue = 1
            };
            await GetDeviceData( accessPointId );
            if ( devicesInZone == null )
                return;
            // Behaviors are rebuilt from the devices just read, so each access point shows its own.
            NConfigBehaviors.GetBehaviors( devicesInZone );
            var DeviceBehaviours = NConfigBehaviors.Behaviours;
            // Each behavior index maps to channel number groupNumber + 1; a channel whose pole
            // list ends up empty is left out of the result.
            for ( int groupNumber = 0; groupNumber < DeviceBehaviours.Count; groupNumber++ )
            {
                var ControlPoleItem = new ControlPole()
                {
                    DimState = ControlState.On
                };
                var dimmingValueList = new List<int>();

                foreach ( var poleItem in DeviceBehaviours[ groupNumber ].Poles )
                {
                    // If no device matches, or any step below throws, the exception is swallowed
                    // and that device is simply missing from the channel.
                    var zoneDevice = devicesInZone.FirstOrDefault( dev => dev.DeviceId == poleItem.Key );
                    try
                    {
                        var supportedChannels = GetSupportedChannels( zoneDevice );
                        foreach ( var pole in poleItem.Value )
                        {
                            // A pole is listed under this channel only if the device reports the
                            // channel among its own or broadcast channels.
                            if ( supportedChannels.Distinct().Any( channelItem => channelItem == groupNumber + 1 ) )
                            {
                                var ControlDeviceItem = new Device( Guid.Empty, DateTime.UtcNow, 0 );
                                ControlPoleItem.ChannelNumber = groupNumber + 1;
                                // Pole values from the behavior are matched against stored pole
                                // numbers plus one; a device pole without a stored reading is not
                                // listed.
                                var dimmingDeviceDetails = deviceDimmingValue.FirstOrDefault( p => p.DeviceID == zoneDevice.DeviceId && p.PoleNumber == pole + 1 );
                                if ( dimmingDeviceDetails != null )
                                {
                                    ControlDeviceItem.DimState = dimmingDeviceDetails.State;
                                    ControlDeviceItem.IsDimmable = dimmingDeviceDetails.IsDimmable;
                                    // Only dimmable readings feed the average; on/off-only devices
                                    // affect the channel state but not its level.
                                    if ( dimmingDeviceDetails.IsDimmable )
                                        dimmingValueList.Add( dimmingDeviceDetails.DimValue );
                                    ControlDeviceItem.DeviceID = poleItem.Key;
                                    ControlDeviceItem.PoleNumber = pole + 1;
                                    // Multi-pole devices get their pole appended to the name, so
                                    // pole 2 is shown as the model name followed by " P2".
                                    ControlDeviceItem.DeviceModelName = zoneDevice.PoleCount > 1 ? zoneDevice.ModelName + " P" + ( pole + 1 ).ToString() : zoneDevice.ModelName;
                                    ControlDeviceItem.IsIdentitySupport = zoneDevice.CanCurtsy;
                                    ControlPoleItem.Devices.Add( ControlDeviceItem );
                                }
                            }
                        }

                    }
                    catch ( Exception )
                    { }
                }
                if ( ControlPoleItem.Devices.Count > 0 )
                {
                    int avg = 1;
                    ControlPoleItem.DimmingValue = 1;
                    // All poles Off gives Off and leaves the level at 1; all On gives On; any mix
                    // gives Intermediate. The last two take the average of the dimmable levels, or
                    // 1 when none exist.
                    if ( ControlPoleItem.Devices.Count( p => p.DimState == ControlState.Off ) == ControlPoleItem.Devices.Count )
                        ControlPoleItem.DimState = ControlState.Off;
                    else if ( ControlPoleItem.Devices.Count( p => p.DimState == ControlState.On ) == ControlPoleItem.Devices.Count )
                    {
                        ControlPoleItem.DimState = ControlState.On;
                        avg = dimmingValueList.Count > 0 ? (int)dimmingValueList.Average() : 1;
                    }
                    else
                    {
                        ControlPoleItem.DimState = ControlState.Intermediate;
                        avg = dimmingValueList.Count > 0 ? (int)dimmingValueList.Average() : 1;
                    }

                    if ( dimmingValueList.Count > 0 )
                        ControlPoleItem.IsAverage = dimmingValueList.Distinct().Count() == 1 ? false : true;

                    // An average below 5 shows as 1; otherwise the mean is floored to a multiple
                    // of 5, e.g. levels 40 and 55 average 47.5, 47.5 / 5 floors to 9, giving 45.
                    ControlPoleItem.DimmingValue = avg >= 0 && avg < 5 ? 1 : (int)Math.Abs( dimmingValueList.Average() / 5 ) * 5;

                    controlItem.DimValue += ControlPoleItem.DimmingValue;
                    controlItem.DevicePoles.Add( ControlPoleItem );
                }
            }
            // All() is true on an empty list, so a zone with no channels reports Off.
            controlItem.DimState = ControlState.Intermediate;
            if ( controlItem.DevicePoles.All( item => item.DimState == ControlState.Off ) )
                controlItem.DimState = ControlState.Off;
            else if ( controlItem.DevicePoles.All( item => item.DimState == ControlState.On ) )
                controlItem.DimState = ControlState.On;
            // The sum is divided by the channel count and floored to a multiple of 5; with no
            // channels the value is 1.
            controlItem.DimValue = controlItem.DevicePoles.Count > 0 ? (int)Math.Abs( controlItem.DimValue / controlItem.DevicePoles.Count / 5 ) * 5 : 1;
            // Keeps the overall level at 1 or above, matching the per-channel floor.
            controlItem.DimValue = controlItem.DimValue < 1 ? 1 : controlItem.DimValue;
            // The overall level counts as an average when any channel's level differs from it.
            if ( controlItem.DevicePoles.Count > 0 && controlItem.DevicePoles.Exists( p => (int)p.DimmingValue != (int)controlItem.DimValue ) )
                controlItem.IsAverage = true;
            App.Respond( "controls:updateShowSpinner", new { showSpinner = false, accessPointId } );
            App.Respond( "controlsLoaded", new { control = controlItem } );
        }
        /// <summary>
        /// Get all the device details present in the zone.
        /// </summary>
        /// <param name="accessPointId">Activated devices id.</param>
        private async Task GetDeviceData( Guid accessPointId )
        {
            // The action runs with a client for the access point and PIN; the error action runs
            // instead when the connection or action is cancelled or fails.
            await Ble.WithConnectionToNConfig(
             accessPointId: accessPointId,
             pin: CurrentPinCode,
             action: async ( client, _ ) =>
             {
                 // Both shared fields are replaced here, so results from an earlier access point
                 // never mix with this one.
                 devicesInZone = await client.GetZoneDevicesAsync().ConfigureAwait( continueOnCapturedContext: false );
                 deviceDimmingValue.Clear();
                 // Only devices with an output or dimming are read, and dimmable devices that also
                 // have a photocell are skipped.
                 foreach ( ZoneDevice device in devicesInZone.Where( p => ( p.HasOutput || p.IsDimmable ) && ( !p.IsDimmable || !p.HasPhotocell ) ) )
                 {
                     // Per-pole levels on the device are rebuilt here; TestAllScenes reads and
                     // updates them when sending level changes.
                     device.DimmingValue.Clear();
                     var statusValues = new StatusValueCollection();
                     bool dimmable = true;
                     statusValues = await client.ReadDeviceStatusInfoAsync( device.DeviceId );
                     int dimming = 0;
                     // Dimming-pole statuses are preferred; a device without any falls back to its
                     // on/off statuses and is marked not dimmable.
                     var dimmingPoles = statusValues.FindAll( s => s.Type == StatusType.DimmingPole );
                     if ( dimmingPoles == null || dimmingPoles.Count == 0 )
                     {
                         dimmable = false;
                         dimmingPoles = statusValues.FindAll( s => s.Type == StatusType.OnOff );
                     }
                     if ( dimmingPoles != null && dimmingPoles.Count > 0 )
                         foreach ( var dimmingPole in dimmingPoles )
                         {
                             // On/off-only entries carry no level, so dimming keeps its earlier
                             // value for them.
                             if ( dimmingPole.Type == StatusType.DimmingPole )
                                 dimming = (int)dimmingPole.GetValueInt32();
                             var OnOffPole = statusValues.FirstOrDefault( s => s.Type == StatusType.OnOff && s.PoleNumber == dimmingPole.PoleNumber );

                             ControlState state = ControlState.Off;
                             // A matching on/off status decides the state; without one, the pole
                             // counts as On when its level is above 0.
                             if ( ( OnOffPole != null && (bool)OnOffPole.GetValueBool() ) || ( OnOffPole == null && dimming > 0 ) ) state = ControlState.On;
                             // Levels 0 to 4 become 1 and the rest are floored to a multiple of 5,
                             // e.g. 0 becomes 1, 37 becomes 35 and 100 stays 100.
                             dimming = ( dimming >= 0 && dimming < 5 ) ? 1 : Math.Abs( dimming / 5 ) * 5;
                             // Entries are cleared at the start of every read, so a later
                             // lookup by device and pole finds the latest reading stored.
                             deviceDimmingValue.Add( item: new DimmingDeviceInfo( deviceId: device.DeviceId, dimmingPole.PoleNumber, dimValue: dimming, state, dimmable ) );
                             device.DimmingValue.Add( dimmingPole.PoleNumber, dimming );
                         }
                 }
             },
             errorAction: async taskCancelled =>
             {
                 // Clearing the devices tells GetControls, which checks for null after this call,
                 // that the read failed.
                 devicesInZone = null;
                 App.Respond( "controls:updateShowSpinner", new { showSpinner = false, accessPointId } );
                 App.RespondWithError( "Failed to retrieve device information" );
                 await TaskTools.NoOp();
             } ).ConfigureAwait( continueOnCapturedContext: false );
        }

        /// <summary>
        /// Gets the channel numbers supported by the zone device.
        /// </summary>
        /// <param name="zoneDevice">Zone devices which are present in the zone.</param>
        /// <returns>List of channel numbers supported.</returns>
        private List<int> GetSupportedChannels( ZoneDevice zoneDevice )
        {
            var supportedChannels = new List<int>();
            // Channels from the device and from three broadcast settings are simply appended, so a
            // number can appear more than once; GetControls applies Distinct before matching.
            supportedChannels.AddRange( NConfigBehaviors.GetChanels( zoneDevice ) );
            supportedChannels.AddRange( NConfigBehaviors.GetBroadCastingChannels( SettingType.RelayControlState, zoneDevice ) );
            supportedChannels.AddRange( NConfigBehaviors.GetBroadCastingChannels( SettingType.Broadcast, zoneDevice ) );
            supportedChannels.AddRange( NConfigBehaviors.GetBroadCastingChannels( SettingType.PaperAirBroadcast, zoneDevice ) );
            return supportedChannels;
        }
        /// <summary>
        /// Test the selected scene group to test the device functionality.
        /// </summary>
        /// <param name="controlPoles">Device Group</param>
        /// <param name="dimmingValue">Dimming value</param>
        /// <param name="changeType">On=1, Off=2, Value=3</param>
        /// <param name="accessPointId">Bluetooth enabled device id</param>
        public async Task TestScene( ControlPole controlPoles, int dimmingValue, int changeType, Guid accessPointId )
        {
            Log.Error( "ChangeType - Test => " + changeType );
            App.Respond( "controls:updateButtonStatus", new { showInProgress = true, accessPointId } );
            // A single group is wrapped in a list so one pole uses the same write path as a full
            // test.
            var devicePoles = new List<ControlPole>() { controlPoles };
            await TestAllScenes( devicePoles, dimmingValue, changeType, accessPointId );
        }
        /// <summary>
        /// Test the device functionality.
        /// </summary>
        /// <param name="devicePoles">Device Group</param>
        /// <param name="dimmingValue">Dimming value</param>
        /// <param name="changeType">On=1, Off=2, Value=3</param>
        /// <param name="accessPointId">Bluetooth enabled device id</param>
        public async Task TestAllScenes( List<ControlPole> devicePoles, int dimmingValue, int changeType, Guid accessPointId )
        {
            Log.Error( "ChangeType - TestAll => " + changeType );
            App.Respond( "controls:updateButtonStatus", new { showInProgress = true, accessPointId } );
            await Ble.WithConnectionToNConfig(
               accessPointId: accessPointId,
               pin: CurrentPinCode,
               action: async ( client, _ ) =>
               {
                   // Devices cached by GetControls are reused, including levels updated by earlier
                   // Value tests; when nothing is cached the zone is read again on this
                   // connection.
                   var devicesList = devicesInZone ?? await client.GetZoneDevicesAsync().ConfigureAwait( continueOnCapturedContext: false );
                   foreach ( var group in devicePoles )
                   {
                       foreach ( var Zdevice in group.Devices )
                       {
                           var device = devicesList.FirstOrDefault( dvc => dvc.DeviceId == Zdevice.DeviceID );
                           try
                           {
                               // With changeType 3 and a target equal to the current level, the
                               // status stays NoChange with a step count of 0.
                               var changeStatus = OnOffUpDown.NoChange;
                               var scaledLevel = 0;
                               // Any changeType other than 1 or 2 is handled as a level change.
                               if ( changeType == (int)DimmingState.On ) { changeStatus = OnOffUpDown.On; }
                               else if ( changeType == (int)DimmingState.Off ) { changeStatus = OnOffUpDown.Off; }
                               else
                               {
                                   // A pole with no stored level throws here and is reported by
                                   // the catch below.
                                   int dimmingLevel = device.DimmingValue[ Zdevice.PoleNumber ];
                                   if ( dimmingLevel < dimmingValue ) changeStatus = OnOffUpDown.Up;
                                   else if ( dimmingLevel > dimmingValue ) changeStatus = OnOffUpDown.Down;
                                   // A current level of 1 is the floor for readings below 5, so
                                   // the full target is used as the step: 1 to 40 sends 40 / 5 = 8
                                   // with Up.
                                   scaledLevel = (int)dimmingLevel == 1 ? dimmingValue : dimmingValue - dimmingLevel;
                                   // The device takes the change in steps of 5: going from 20 to
                                   // 60 sends 40 / 5 = 8 with Up. A target of 1 sends the current
                                   // level / 5, with status Down when the current level is above
                                   // it.
                                   scaledLevel = dimmingValue == 1 ? dimmingLevel / 5 : Math.Abs( scaledLevel / 5 );
                               }
                               Log.Error( "Device " + device.ModelName + "   Channel " + Zdevice.PoleNumber + "       DimValue " + scaledLevel + "  Status " + changeStatus );
                               // Devices that cannot dim only receive On and Off commands; level
                               // changes for them are not sent.
                               if ( device.IsDimmable || changeStatus == OnOffUpDown.On || changeStatus == OnOffUpDown.Off )
                               {
                                   await client.WriteVirtualWallpod( device.DeviceId, Zdevice.PoleNumber, (byte)scaledLevel, changeStatus );
                                   // Storing the new target makes the next level change step from
                                   // it instead of from the last read.
                                   if ( changeType == (int)DimmingState.Value )
                                       device.DimmingValue[ Zdevice.PoleNumber ] = dimmingValue;
                               }
                           }
                           catch ( Exception )
                           {
                               // A failed device ends the rest of its own group, but later groups
                               // are still processed and the button status is reset again after
                               // the loop.
                               App.Respond( "controls:updateButtonStatus", new { showInProgress = false, accessPointId } );
                               App.RespondWithError( "Test failed for the device " + device?.ModelName + "-" + Zdevice.DeviceID );
                               break;
                           }
                       }
                   }
                   App.Respond( "controls:updateButtonStatus", new { showInProgress = false, accessPointId } );
               },
               errorAction: async taskCancelled =>
               {
                   // Called when the connection or action fails, so the button is reset and a
                   // general failure is shown.
                   App.Respond( "controls:updateButtonStatus", new { showInProgress = false, accessPointId } );
                   App.RespondWithError( "Test failed" );
                   await TaskTools.NoOp();
               } ).ConfigureAwait( continueOnCapturedContext: false );
        }
    }
}
