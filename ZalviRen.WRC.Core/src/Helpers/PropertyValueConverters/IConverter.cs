/*
 * Converts between an int value and a byte array, with one method for each direction.
 */
namespace ZalviRen.WRC.Core.Helpers.PropertyValueConverters
{
	public interface IConverter
	{
		byte[] ToData(int value);
		int ToValue(byte[] data);
	}
}
