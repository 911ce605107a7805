namespace ZalviRen.Redbox.Application.Behaviors
{
    /// <summary>
    /// Options of the microphonics setting, with the values the device stores; Disabled is 1.
    /// </summary>
    public enum Microphonics
    {
        Default = 0,
        Disabled = 1,
        Normal = 2,
        Medium = 3,
        Low = 4
    }
}
