namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.nLightAir
{
    /// <summary>
    /// Site kinds as stored in a site's ProductType.
    /// </summary>
    public static class Site
    {
        /// <summary>
        /// nLightAir is 0 (ApplicationAspect.nLightAir); BleInstaller is 2, the CLS sites
        /// (ApplicationAspect.CLS) that carry details.
        /// </summary>
        public enum Type
        {
            nLightAir = 0,
            BleInstaller = 2
        }
    }
}
