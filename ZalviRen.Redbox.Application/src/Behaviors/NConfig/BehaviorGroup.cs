/*
 * Holds one behavior group's data: pole lists for included and deleted devices keyed by device ID,
 * wall pod button modes, and the values for each behavior type. The constructor starts every
 * collection empty, so callers can add entries without null checks.
 */
using System.Collections.Generic;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    public class BehaviorGroup
    {
        public BehaviorGroup()
        {
            this.Poles = new Dictionary<DeviceId, List<int>>();
            this.DeletedDevices = new Dictionary<DeviceId, List<int>>();
            this.Behaviors = new Dictionary<BehaviorType, BehaviorValues>();
            this.WallPodButtonModes = new List<int>();
        }

        public Dictionary<DeviceId, List<int>> Poles { get; set; }

        public List<int> WallPodButtonModes { get; set; }

        public Dictionary<DeviceId, List<int>> DeletedDevices { get; set; }

        public Dictionary<BehaviorType, BehaviorValues> Behaviors { get; set; }
    }
}
