/*
 * Holds one group's settings. Poles and DeletedDevices map string keys to integer lists,
 * WallPodButtonModes is an integer list, and Behaviors maps each BehaviorType to its
 * BehaviorValues. The constructor creates every collection empty, so none starts null.
 */
using System.Collections.Generic;

namespace ZalviRen.OnRamp.Application.BehaviorProgramming
{
    public class BehaviorGroup
    {
        public BehaviorGroup()
        {
            Poles = new Dictionary<string, List<int>>();
            DeletedDevices = new Dictionary<string, List<int>>();
            Behaviors = new Dictionary<BehaviorType, BehaviorValues>();
            WallPodButtonModes = new List<int>();
        }
        public Dictionary<string, List<int>> Poles { get; set; }
        public List<int> WallPodButtonModes { get; set; }
        public Dictionary<string, List<int>> DeletedDevices { get; set; }
        public Dictionary<BehaviorType, BehaviorValues> Behaviors { get; set; }
    }
}
