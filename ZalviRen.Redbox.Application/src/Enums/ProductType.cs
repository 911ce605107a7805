namespace ZalviRen.Redbox.Application.Enums
{
    /// <summary>
    /// Product values stored in the int ProductType of sites and groups, so they compare with it
    /// directly. None is 0, the value of nLight AIR entries, which have no product details; Cls is
    /// 2, the value of CLS entries (ApplicationAspect.CLS).
    /// </summary>
    public static class ProductType
    {
        public const int None = 0;
        public const int Cls = 2;
    }
}
