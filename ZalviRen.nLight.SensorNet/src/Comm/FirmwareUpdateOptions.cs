/*
 * Tunable settings for a firmware update: payload size cap, three wait times and request options.
 */
namespace ZalviRen.nLight.SensorNet.Comm
{
    public class FirmwareUpdateOptions
    {
        public int MaxPayloadSize { get; set; } = 36;
        public int EnterBootloaderWaitTime { get; set; } = 2000;
        public int EraseFlashWaitTime { get; set; } = 2000;
        public int RebootWaitTime { get; set; } = 4000;
        public SensorNetRequestOptions RequestOptions { get; set; } = SensorNetRequestOptions.DontWaitForResponse;
        /// <summary>
        /// True exactly when the lowest bit of the request options' integer value is set.
        /// </summary>
        public bool IsAckless { get => ((int)RequestOptions & 1) > 0; }
    }
}
