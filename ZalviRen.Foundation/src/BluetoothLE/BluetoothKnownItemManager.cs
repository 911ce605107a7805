/*
 * Declares a class with only an empty parameterless constructor and no state.
 */
namespace ZalviRen.Foundation.BluetoothLE
{
    public class BluetoothKnownItemManager
    {
        public BluetoothKnownItemManager()
        {
        }
    }
}
