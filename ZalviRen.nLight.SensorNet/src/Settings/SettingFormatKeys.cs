/*
 * Int keys for setting formats, written as hex codes. Related names share a high byte, such as
 * 0x05 for the two bridges and 0x07 for the three gateways. No two keys are equal, so each value
 * maps back to one name. Because the keys are const, their values are compiled into the assemblies
 * that use them, and those assemblies must be rebuilt if a value changes.
 */
namespace ZalviRen.nLight.SensorNet.Settings
{
    public static class SettingFormatKeys
    {
        public const int Wired8PortBridge = 0x0501;
        public const int Wired4PortBridge = 0x0503;

        public const int Gateway1 = 0x0701;
        public const int Gateway2 = 0x0702;
        public const int Gateway3 = 0x0703;

        public const int MechanicalWallPod2L = 0x068a;
        public const int MechanicalWallPod4L = 0x068e;
        public const int VirtualWallPod      = 0x06f0;

        public const int PS80 = 0x0408;
        public const int EPS60 = 0x1624;
        public const int PP16 = 0x0401;
        public const int PCD = 0x0f02;

        /// <summary>
        /// IOLED shares the 0x0A high byte with the IO keys further down.
        /// </summary>
        public const int IOLED = 0x0A05;
        public const int EPPIM = 0x1619;
        public const int NCMR2P = 0x020C;
        /// <summary>
        /// The two-pole occupancy sensor with a photocell; no code gives its key, so it takes the
        /// next mask of the sensor scheme.
        /// </summary>
        public const int NCMR2PPhotocell = 0x020D;

        public const int StandardSceneSelector = 0x0901;
        public const int IOX = 0x0903;

        public const int MechanicalSceneSelector2S = 0x0905;
        public const int MechanicalSceneSelector4S = 0x0906;
        public const int MechanicalWallPod4P = 0x0907;
        public const int MechanicalSceneSelector1S = 0x0909;
        public const int MechanicalSceneSelector2SB = 0x090A;
        public const int MechanicalSceneSelector4SB = 0x090B;
        public const int MechanicalSceneSelector4SDX = 0x0918;
        /// <summary>
        /// This key sits among the 0x09 scene selectors, but its high byte is 0x27, so grouping by
        /// high byte does not put it with them.
        /// </summary>
        public const int MechanicalSceneSelector2SDX = 0x271A;

        public const int StandardIO = 0x0A01;
        public const int OneSceneIO = 0x0A14;
        public const int OneSceneIONormallyLowInput = 0x0A15;
        public const int OneSceneIOKnockOut = 0x0A11;

        public const int GraphicWallPod = 0x0D01;

        public const int Gateway2Screen = 0x0D02;

        public const int Panel = 0x1401;

        public const int Term = 0x1901;


    }
}
