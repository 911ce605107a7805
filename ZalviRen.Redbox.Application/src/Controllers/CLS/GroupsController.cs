using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.CLS;
using ZalviRen.Redbox.Application.Enums;

namespace ZalviRen.Redbox.Application.Controllers.CLS
{
  /// <summary>
  /// Provide functionality for manipulating CSL groups and their devices.
  /// </summary>
  public class GroupsController : BaseController
  {
    /// <summary>
    /// The logger for this class.
    /// </summary>
    private static readonly ILog Log = LogProvider.For<GroupsController>();

    /// <summary>
    /// Create a new GroupsController.
    /// </summary>
    /// <param name="app">The application instance that owns this instance.</param>
    public GroupsController(App app) : base(app)
    {

    }

    /// <summary>
    /// Create a new group in the specifed site.
    /// </summary>
    /// <param name="siteKey">The cloud key for the target site.</param>
    /// <param name="name">The name of the group.</param>
    /// <param name="details"> 'object' containing group details (procured from WRC).</param>
    /// <returns></returns>
    public async Task Create(string siteKey, string name, dynamic details)
    {
      AppAnalytics.TrackEvent(new Dictionary<string, string>
      {
        { nameof(siteKey), siteKey }
      });

      // If serialization fails the group is still created, with empty details.
      string serializedDetails = string.Empty;
      try
      {
        // The cast to object makes the dynamic argument bind to the ordinary SerializeObject
        // overload.
        serializedDetails = Newtonsoft.Json.JsonConvert.SerializeObject(details as object);
      }
      catch (Exception e)
      {
        AppAnalytics.TrackException(e, "Failed to parse group details");
        Log.Error($"Failed to parse group details: {e}");
      }

      Models.ApplicationTypes.Group group = new Models.ApplicationTypes.Group
      {
        Name = Group.ClipName(name),
        SiteCloudId = siteKey,
        GroupId = GroupId.Default,
        GroupTableCrc = string.Empty,
        IsStable = true,
        ProductType = (int)ProductType.Cls,
        Details = serializedDetails
      };

      // The stored group returned by AddAsync is the one sent in the response rather than the
      // local instance.
      group = await Models.Groups.AddAsync(group).ConfigureAwait(false);
      Respond("group:added", group);
    }

    /// <summary>
    /// Update the name and details of an existing group.
    /// </summary>
    /// <param name="group"></param>
    /// <returns></returns>
    public async Task Update(Models.ApplicationTypes.Group group)
    {
      AppAnalytics.TrackEvent(new Dictionary<string, string>
      {
        { "groupKey", group.CloudId }
      });

      // SingleOrDefault yields null for an unknown key, so the next line would throw; it also
      // throws if two groups share the key.
      Models.ApplicationTypes.Group dbGroup = Models.Groups.SingleOrDefault(g => g.CloudId == group.CloudId);
      dbGroup.Name = group.Name;
      dbGroup.Details = group.Details;

      await Models.Groups.UpdateAsync(dbGroup).ConfigureAwait(false);
    }

    /// <summary>
    /// Remove connection to site from group.  Does not remove from site.
    /// </summary>
    /// <param name="groupKey"></param>
    /// <returns></returns>
    public async Task Delete(string groupKey)
    {
      AppAnalytics.TrackEvent(new Dictionary<string, string>
      {
        { nameof(groupKey), groupKey }
      });

      // Devices are removed before the group itself so none are left pointing at a missing group
      // key.
      IEnumerable<Device> devices = Models.Devices.Where(d => d.GroupCloudId == groupKey);
      foreach (Device device in devices)
      {
        await Models.Devices.DeleteAsync(device.CloudId).ConfigureAwait(false);
      }
      await Models.Groups.DeleteAsync(groupKey).ConfigureAwait(false);
    }

    /// <summary>
    /// Add devices to an existing group.
    /// </summary>
    /// <param name="accessPoints">List of accesspoints</param>
    /// <param name="groupKey">The cloud key for the target group.</param>
    /// <returns></returns>
    public async Task AddDevices(List<dynamic> accessPoints, string groupKey)
    {
      AppAnalytics.TrackEvent(new Dictionary<string, string>
      {
        { nameof(groupKey), groupKey }
      });

      // First throws when no group has this key, before any device is processed.
      Models.ApplicationTypes.Group group = Models.Groups.First(g => g.CloudId == groupKey);

      foreach (dynamic accessPoint in accessPoints)
      {
        // Each access point is handled on its own; a malformed entry is logged and skipped without
        // stopping the rest of the batch.
        try
        {
          dynamic testEntry = accessPoint["deviceTest"];

          // The firmware string must have at least two dot-separated numeric parts; "2.7.1" gives
          // major 2 and minor 7, while "2" or a non-numeric part throws and the catch below skips
          // this access point only.
          string[] rawFirmwareVersion = ((string)accessPoint["firmwareVersions"]["firmware"]).Split('.');

          DeviceHistoryEntry test = new DeviceHistoryEntry(
            (int)testEntry["number"],
            (ClsTestType)testEntry["type"],
            (ClsTestResult)testEntry["result"],
            (long)testEntry["epochTime"]
          );

          Device groupDevice = new Device
          {
            GroupCloudId = group.CloudId,
            SiteCloudId = group.SiteCloudId,
            GroupCoordinates = new GridCoordinates(0, 0),
            IsCommissioned = false,
            MacId = (string)accessPoint["uuid"],
            ProductType = (int)ProductType.Cls,
            Details = $"{{\"ciCode\":\"{accessPoint["ciCode"]}\",\"description\":\"\",\"rawFirmwareMajor\":{int.Parse(rawFirmwareVersion[0])},\"rawFirmwareMinor\":{int.Parse(rawFirmwareVersion[1])},\"history\":[]}}"
          };

          Log.Info($"Test result for {groupDevice.MacId}: number={test.Number}, type={test.Type}, result={test.Result}, time={test.EpochTime}");

          // A device counts as already present only when both MAC and group match, so the same MAC
          // may still be added to a different group.
          if (!Models.Devices.Any(d => d.MacId == groupDevice.MacId && d.GroupCloudId == groupDevice.GroupCloudId))
          {
            //Take details of best duplicate and use it for active instance, if selected.
            List<Device> duplicates = Models.Devices.Where(d => d.MacId == groupDevice.MacId).ToList();
            // Duplicates are matched by MAC across every group, so history recorded for earlier
            // copies of this device carries over to the new one.
            Device duplicate = GetBestDuplicateDevice(duplicates);

            //Add supplied test to history if one was present.
            if (test.EpochTime > 0)
            {
              // History is merged into the duplicate's details when one exists, otherwise into the
              // freshly built details with an empty history array.
              if (DeviceHistoryEntry.TryAddEntry(duplicate != null ? duplicate.Details : groupDevice.Details, test, out string updatedDeviceDetails))
              {
                Log.Debug($"AddDevices, adding entry {test} for UUID {groupDevice.MacId}");
              }
              // The out value is assigned even when TryAddEntry returns false, so a rejected entry
              // still replaces the details with whatever it reports.
              groupDevice.Details = updatedDeviceDetails;
            }
            else
            {
              // With no test to record, the duplicate's details replace the new ones entirely,
              // including its ciCode and firmware values.
              groupDevice.Details = duplicate != null ? duplicate.Details : groupDevice.Details;
            }

            await Models.Devices.AddAsync(groupDevice).ConfigureAwait(false);
          }
          else
          {
            Log.Warn($"Prevented adding {groupDevice.MacId}: device already in group");
          }
        }
        catch (Exception e)
        {
          AppAnalytics.TrackException(e, "Failed to parse access point");
          Log.Error($"Failed to parse access point: {e}");
        }
      }
    }

    /// <summary>
    /// Remove devices from an existing group.  Does not remove from site.
    /// </summary>
    /// <param name="deviceKeys">The cloud devices (access points) to be removed.</param>
    /// <returns></returns>
    public async Task RemoveDevices(List<string> deviceKeys)
    {
      // Keys are deleted one at a time in list order; a failure part-way leaves earlier deletions
      // in place.
      foreach (string key in deviceKeys)
      {
        await Models.Devices.DeleteAsync(key).ConfigureAwait(false);
      }
    }
  }
}
