/*
 * Turns Android's Bluetooth adapter state broadcasts into state notices on the app's BLE adapter:
 * Off becomes Unavailable, On becomes PoweredOn, and every other state is ignored.
 */
using System.Diagnostics.CodeAnalysis;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using ZalviRen.Foundation.Android.BluetoothLE;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.Android;

namespace ZalviRen.Redbox.Application.Android
{
    [BroadcastReceiver]
    [IntentFilter(new[] { BluetoothAdapter.ActionStateChanged })]
    public class BlueToothLEReceiver : BroadcastReceiver
    {
        private static readonly Serilog.ILogger logger = Serilog.Log.ForContext<BlueToothLEReceiver>();

        public override void OnReceive(Context context, Intent intent)
        {
            // A missing extra yields int.MinValue, which matches no case below, so nothing is
            // notified.
            int state = intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue);

            var adapter = MainActivity.GetInstance?.App?.GetAdapter() as AndroidBleAdapter;
            // The broadcast is dropped when no activity or app exists yet, or when the adapter is
            // not an AndroidBleAdapter.
            if (adapter == null)
            {
                return;
            }

            // Transitional states such as turning on or off have no case, so the adapter only
            // hears settled states.
            switch ((global::Android.Bluetooth.State)state)
            {
                case global::Android.Bluetooth.State.Off:
                    logger.Information("Bluetooth State Off");
                    adapter.NotifyStateChanged(BleAdapterState.Unavailable);
                    break;
                case global::Android.Bluetooth.State.On:
                    logger.Information("Bluetooth State On");
                    adapter.NotifyStateChanged(BleAdapterState.PoweredOn);
                    break;
            }
        }
    }
}
