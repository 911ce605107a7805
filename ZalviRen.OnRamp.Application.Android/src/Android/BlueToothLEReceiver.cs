/*
 * Listens for Bluetooth adapter on/off broadcasts and passes each change to the app's shared BLE
 * adapter, which it reaches through the running MainActivity. Turning off also sends an alert to
 * the app.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Util;
using ZalviRen.Foundation.Android.BluetoothLE;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.OnRamp.Application.Android
{
    [BroadcastReceiver]
    [IntentFilter(new string[]{BluetoothAdapter.ActionStateChanged})]
    public class BlueToothLEReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // A broadcast with no state extra yields int.MinValue. That value matches neither
            // case, so the broadcast is ignored. Intermediate states such as turning on or turning
            // off are ignored as well.
            int state = intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue);
            var adapter = MainActivity.GetInstance?.App?.BleAdapter as AndroidBleAdapter;
            // The adapter is null until MainActivity.OnCreate has built App. Until then, state
            // changes are dropped.
            if(adapter == null)
                return;

            switch (state)
            {
                case (int)State.Off:
                    var error = new StringPair<string, string>("error", "Bluetooth Adapter was turned off");
                    App.GetInstance.Respond("alert", error);
                    adapter.NotifyStateChanged(BleAdapterState.PoweredOff);
                    break;
                case (int)State.On:
                    adapter.NotifyStateChanged(BleAdapterState.PoweredOn);
                    break;
            }
        }

    }
}
