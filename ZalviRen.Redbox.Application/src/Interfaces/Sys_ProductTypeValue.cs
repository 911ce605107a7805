using ZalviRen.Redbox.Application.Models.Messages;

namespace ZalviRen.Redbox.Application.Interfaces
{
    /// <summary>
    /// Group and device product types as stored in <see cref="IProductType.ProductType"/>; the
    /// values are those of <see cref="ProductModelNumber"/>.
    /// </summary>
    public static class Sys_ProductTypeValue
    {
        public const int Redbox = (int)ProductModelNumber.Redbox;
    }
}
