namespace ZalviRen.Utils.Network
{
    /// <summary>
    /// Callers of different versions name the same levels differently, so each level carries all
    /// of its names with one value.
    /// </summary>
    public enum ConnectivityHealth
    {
        /// <summary>
        /// Unknown is zero, so an unset health reads as Unknown.
        /// </summary>
        Unknown,
        Good,
        Poor,
        Offline,

        // Good: the server answers promptly.
        CanAccessServer = Good,
        CloudConnectivity = Good,
        Healthy = Good,
        Connected = Good,

        // Poor: the server answers, but slowly.
        Limited = Poor,
        CanAccessInternet = Poor,
        CloudConnectivityLimited = Poor,
        Degraded = Poor,
    }
}
