/*
 * Relays every result from Android's legacy LE scan callback, unchanged, to the adapter supplied
 * at construction.
 */
using System;

using Android.Bluetooth;


namespace ZalviRen.Foundation.Android.BluetoothLE
{
	/// <summary>
	/// Java.Lang.Object base lets Android invoke this as a Java listener.
	/// </summary>
	public class BleScanCallbackDeprecated : Java.Lang.Object, BluetoothAdapter.ILeScanCallback
	{
		readonly AndroidBleAdapter _adapter;
		
		public BleScanCallbackDeprecated(AndroidBleAdapter adapter ) 
		{
			this._adapter = adapter;
		}
	
		public void OnLeScan (BluetoothDevice device, int rssi, byte[] scanRecord)
		{
			this._adapter.NotifyDeviceScanned(device, rssi, scanRecord);
		}

	}
}
