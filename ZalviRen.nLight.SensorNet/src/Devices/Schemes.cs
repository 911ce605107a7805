/*
 * Gives each device scheme a plain int constant, so it compares with an int scheme number without
 * a cast.
 */
namespace ZalviRen.nLight.SensorNet.Devices
{
    public static class Schemes
    {
        public const int CeilingSensor = 2;
        public const int WallSwitchSensor = 3;
        public const int PowerPack = 4;
        public const int Bridge = 5;
        public const int WallPod = 6;
        public const int Gateway = 7;
        public const int WideViewHallwaySensor = 8;
        public const int SceneSelector = 9;
        public const int IO = 10;
        public const int SlaveRelayPack = 11;
        /// <summary>
        /// EmbeddedRelayPack and WallSwitchSensorX sit between 11 and 12 in the listing but hold 22
        /// and 23; all seventeen values are distinct, so a scheme number maps back to at most one
        /// name.
        /// </summary>
        public const int EmbeddedRelayPack = 22;
        public const int WallSwitchSensorX = 23;
        public const int CommissioningTool = 12;
        public const int GraphicWallPod = 13;
        public const int PhaseControlDimming = 15;
        public const int Panel = 20;
        public const int Term = 25;
    }
}
