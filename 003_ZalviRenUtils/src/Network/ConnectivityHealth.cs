namespace ZalviRen.Utils.Network
{
    public enum ConnectivityHealth
    {
        /// <summary>
        /// Unknown is zero, so an unset health reads as Unknown.
        /// </summary>
        Unknown,
        Good,
        Poor,
        Offline
    }
}
