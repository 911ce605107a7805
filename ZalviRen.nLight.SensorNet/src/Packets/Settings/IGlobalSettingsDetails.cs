namespace ZalviRen.nLight.SensorNet.Packets.Settings
{
    /// <summary>
    /// The global (tracking and broadcasting) settings of one pole, as a global settings payload
    /// holds them.
    /// </summary>
    public interface IGlobalSettingsDetails
    {
    }
}
