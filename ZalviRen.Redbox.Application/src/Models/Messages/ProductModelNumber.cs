namespace ZalviRen.Redbox.Application.Models.Messages
{
    /// <summary>
    /// Product values stored in a group's ProductType: Redbox is 0, the value of nLight AIR groups
    /// (ApplicationAspect.nLightAir); RedboxAir is 2, the value of CLS groups
    /// (ApplicationAspect.CLS), which carry no group address.
    /// </summary>
    public enum ProductModelNumber
    {
        Redbox = 0,
        RedboxAir = 2
    }
}
