using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet.TriggerEffect;

namespace ZalviRen.nLight.Devices
{
    /// <summary>
    /// Which buttons of a switch control layout are scene buttons (multi-function poles) and
    /// which are wall pod buttons (the on/off and toggle poles), by 0-based pole index. One entry
    /// per layout of <see cref="TriggerControlLayoutHelper"/>.
    /// </summary>
    public class ControlLayoutDetail
    {
        public static readonly Dictionary<int, ControlLayoutDetail> Details =
            TriggerControlLayoutHelper.Layouts.ToDictionary(l => l.Key, l => new ControlLayoutDetail(l.Value));

        private ControlLayoutDetail(TriggerControlLayout layout)
        {
            SceneButtonIndices = new HashSet<int>();
            WallpodButtonIndices = new HashSet<int>();
            for (var pole = 0; pole < layout.PoleCount; pole++)
            {
                if (layout.PoleTypes[pole] == PoleType.MultiFunction)
                {
                    SceneButtonIndices.Add(pole);
                }
                else
                {
                    WallpodButtonIndices.Add(pole);
                }
            }
        }

        public HashSet<int> SceneButtonIndices { get; private set; }

        public HashSet<int> WallpodButtonIndices { get; private set; }

        public int SceneButtonCount
        {
            get { return SceneButtonIndices.Count; }
        }

        public int WallpodButtonCount
        {
            get { return WallpodButtonIndices.Count; }
        }
    }
}
