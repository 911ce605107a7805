using ZalviRen.Redbox.Application.Enums;

namespace ZalviRen.Redbox.Application.Interfaces
{
    /// <summary>
    /// Site product types as stored in <see cref="IProductType.ProductType"/>; the values are those
    /// of <see cref="ApplicationAspect"/>.
    /// </summary>
    public static class Product
    {
        public const int nLightAir = (int)ApplicationAspect.nLightAir;
    }
}
