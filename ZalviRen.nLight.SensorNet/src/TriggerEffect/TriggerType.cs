namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    /// <summary>
    /// The type of the trigger
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// Zero is Device, so a default-initialised TriggerType reads as Device.
        /// </summary>
        Device = 0x00,
        Identity = 0x01
    }
}
