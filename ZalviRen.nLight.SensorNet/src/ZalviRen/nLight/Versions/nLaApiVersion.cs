namespace ZalviRen.nLight.Versions
{
    /// <summary>
    /// The nLight AIR API version a device reports. The numbers are the release numbers: 1 is
    /// the first (alpha) API, 4 the first to support networking across gateways, 7 the first
    /// to address repeated switch channels.
    /// </summary>
    public enum nLaApiVersion
    {
        V1 = 1,
        API_NLA_ALPHA = V1,
        V4 = 4,
        API_NLA_CROSS_GATEWAY_SUPPORT = V4,
        V7 = 7,
    }
}
