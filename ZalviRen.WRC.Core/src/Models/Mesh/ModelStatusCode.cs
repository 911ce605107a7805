/*
 * Status codes 0x00 to 0x02, with Success at zero as the default.
 */
namespace ZalviRen.WRC.Core.Models.Mesh
{
	public enum ModelStatusCode
	{
	    Success          				= 0x00,
		CannotSetRangeMin				= 0x01,
		CannotSetRangeMax				= 0x02
	}
}
