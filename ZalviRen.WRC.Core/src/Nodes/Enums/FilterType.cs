/*
 * Byte-backed filter kind; InclusionList is another name for the value 0.
 */
namespace ZalviRen.WRC.Core.Nodes.Enums
{
    public enum FilterType : byte
    {
        WhiteListFilter             = 0x00,
        BlackListFilter             = 0x01,
        InclusionList               = WhiteListFilter
    }
}
