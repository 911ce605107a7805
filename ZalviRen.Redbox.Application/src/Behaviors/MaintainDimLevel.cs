namespace ZalviRen.Redbox.Application.Behaviors
{
    /// <summary>
    /// Options of the maintain-dim-level (open office) setting, with the values the device stores.
    /// </summary>
    public enum MaintainDimLevel
    {
        Default = 0,
        No = 1,
        Yes = 2
    }
}
