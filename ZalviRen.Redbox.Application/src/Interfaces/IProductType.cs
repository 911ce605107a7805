/*
 * Exposes an integer product type that can be both read and written.
 */
namespace ZalviRen.Redbox.Application.Interfaces
{
    public interface IProductType
    {
        int ProductType { get; set; }
    }
}
