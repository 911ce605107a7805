/*
 * One scene's settings: its id, name, button id, scene type, configuration and change flags, a
 * scene-level dim value and the list of DevicePoles it holds.
 */
using ZalviRen.nLight.SensorNet.Scenes;
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class Scenes
    {
        public Scenes(int sceneID, bool isSceneTest = false)
        {
            SceneID = sceneID;
            DevicePoles = new List<DevicePoles>();
            // The flag is stored only on the scene; the DevicePoles entries added later each carry
            // their own IsSceneTest.
            IsSceneTest = isSceneTest;
            // A new scene starts at a dim value of 100, unlike DevicePoles, whose DimmingValue
            // defaults to 0.
            DimValue = 100;
        }

        public int SceneID { get; set; }
        public string? SceneName { get; set; }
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
