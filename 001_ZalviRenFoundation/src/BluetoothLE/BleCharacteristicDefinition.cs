namespace ZalviRen.Foundation.BluetoothLE
{
}
