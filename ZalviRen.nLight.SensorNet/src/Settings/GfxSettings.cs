/*
 * Holds fixed file names, offsets, byte counts and wait durations used by GFX file and scene
 * handling.
 */
namespace ZalviRen.nLight.SensorNet.Settings
{
    public static class GfxSettings
    {
        public const string VirtualDeviceFileName = "virtdev.bin";
        public const int NPOD_GFX_PACKET_OFFSET = 16;
        public const byte NPOD_GFX_NUM_BYTES_TO_READ = 16;
        public const int NPOD_GFX_CREATE_FILE_SLEEP = 2000;
        public const long NPOD_GFX_FILE_EOF = 0x80000000;
        public const int NPOD_GFX_EOF_SLEEP = 2500;
        /// <summary>
        /// Both scene name formats take one argument at {0} through string.Format.
        /// </summary>
        public const string SceneFileName = "scene{0}.bin";
        public const string SceneDisplayFileName = "Scene {0}";
        public const int ReadWriteSceneWait = 500;
        public const int DeleteSceneWait = 500;
        public const int ExecuteSceneWait = 250;
    }
}
