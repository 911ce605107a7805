/*
 * Holds one scene's identity, configuration flags and per-pole dimming layout as a list of
 * DevicePoles.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Scenes;

namespace ZalviRen.nLight
{
    public class Scenes
    {
        /// <summary>
        /// For example, new Scenes(4) gives SceneID 4, DimValue 100, no poles and IsSceneTest
        /// false; the name, button, flags and CurrentType keep their type defaults until set.
        /// </summary>
        public Scenes(int sceneID, bool isSceneTest = false)
        {
            this.SceneID = sceneID;
            this.DevicePoles = new List<DevicePoles>();
            this.IsSceneTest = isSceneTest;
            DimValue = 100;
        }

        public int SceneID { get; set; }

        public string SceneName { get; set; }

        public int ButtonID { get; set; }

        public bool IsConfigured { get; set; }

        public bool isDupConfigured { get; set; }

        public List<DevicePoles> DevicePoles { get; set; }

        public int DimValue { get; set; }

        public bool IsSceneTest { get; set; }

        public bool IsSceneChanged { get; set; }

        public SceneType CurrentType { get; set; }
    }
}
