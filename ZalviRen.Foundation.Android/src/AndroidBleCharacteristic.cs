/*
 * Wraps an Android GATT characteristic for the shared BLE layer, and reaches the connection and
 * callbacks through the owning AndroidBleDevice and its AndroidBleAdapter. Reads, writes and
 * notification setup share one pattern: register an expectation, submit the Android request
 * through RetryUntilSuccess until Android accepts it, then await the callback's result. Adapter
 * value-update events are filtered by characteristic Id and passed to the base class, so Dispose
 * must undo the constructor's subscription.
 */
using Android.Bluetooth;
using ZalviRen.Foundation.BluetoothLE;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ZalviRen.Foundation.Android.BluetoothLE
{
    public class AndroidBleCharacteristic : BleCharacteristicBase
    {
        protected BluetoothGattCharacteristic _nativeCharacteristic;


        public AndroidBleCharacteristic(BluetoothGattCharacteristic nativeCharacteristic,
                                        AndroidBleDevice device)
        {
            _nativeCharacteristic = nativeCharacteristic;
            Device = device;
            Adapter.CharacteristicValueUpdated += CharacteristicValueUpdatedHandler;
        }

        public override void Dispose()
        {
            Adapter.CharacteristicValueUpdated -= CharacteristicValueUpdatedHandler;
        }

        private void CharacteristicValueUpdatedHandler(Guid id)
        {
            if (id == Id)
            {
                NotifyValueReceived();
            }
        }

        public new AndroidBleDevice Device
        {
            get { return (AndroidBleDevice)base.Device; }
            set { base.Device = value; }
        }

        public BluetoothGatt Gatt
        {
            // Read through Device each time, so a Gatt replaced by ConnectAsync is used without
            // rebuilding the characteristic.
            get { return Device.Gatt; }
        }

        public AndroidBleAdapter Adapter
        {
            get { return Device.Adapter; }
        }

        public override Guid Id
        {
            get { return _nativeCharacteristic.Uuid.ToGuid();}
        }

        public override BleCharacteristicProperties Properties
        {
            // A plain enum cast keeps Android's bit values, so each flag maps to the member with
            // the same number.
            get { return (BleCharacteristicProperties)_nativeCharacteristic.Properties; }
        }


        public override byte[] GetValue()
        {
            return _nativeCharacteristic.GetValue();
        }

        public override IEnumerable<IBleDescriptor> GetDescriptors()
        {
            return _nativeCharacteristic.Descriptors.Select((descriptor) => { return new AndroidBleDescriptor(descriptor); });
        }


        /// <summary>
        /// Calls action until Android accepts the request, waiting retryDelayMilliseconds between
        /// tries. Returns false once the device state is Disconnected, which can happen before any
        /// try. The token is checked only after each delay, and cancellation throws
        /// OperationCanceledException.
        /// </summary>
        private async Task<bool> RetryUntilSuccess(GattAction action, int retryDelayMilliseconds = 10, CancellationToken ct = default)
        {
            while (Device.State != Foundation.BluetoothLE.ConnectionState.Disconnected)
            {
                if (action())
                {
                    return true;
                }

                await Task.Delay(retryDelayMilliseconds).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
            }

            return false;
        }

        protected override async Task<byte[]> Read()
        {
            // Set up before the request so that a fast callback is not missed.
            var readTask = ValueReceivedEventSink.ExpectEvent();

            if (!await RetryUntilSuccess(() => { return Gatt.ReadCharacteristic(_nativeCharacteristic); }).ConfigureAwait(false))
            {
                throw new OperationCanceledException("Read Characteristic: Device disconnected");
            }

            return await readTask.ConfigureAwait(false);
        }

        protected override async Task FastWrite(byte[] data)
        {
            // Delegates to Write, so it also waits for the write callback.
            await Write(data).ConfigureAwait(false);
        }

        protected override async Task Write(byte[] data)
        {
            // Android sends the value stored on the native object, so it is set before
            // WriteCharacteristic.
            _nativeCharacteristic.SetValue(data);
            // Registered before the write; Item2 of its result is the GattStatus checked below.
            var actionResult = Adapter.ExpectWroteCharacteristicValue(_nativeCharacteristic.Uuid);

            if (!await RetryUntilSuccess(() => { return Gatt.WriteCharacteristic(_nativeCharacteristic); }).ConfigureAwait(false))
            {
                throw new OperationCanceledException("Write Characteristic: Device disconnected");
            }

            var result = await actionResult.ConfigureAwait(false);
            if (result.Item2 != GattStatus.Success)
            {
                throw new OperationCanceledException($"Write Characteristic: Characteristic Error, GattStatus: {result.Item2}");
            }
        }

        protected override async Task StartIndications(CancellationToken ct)
        {
            await StartNotificationsOrIndications(ct, BluetoothGattDescriptor.EnableIndicationValue.ToArray()).ConfigureAwait(false);
        }

        protected override async Task StartNotifications(CancellationToken ct = default)
        {
            await StartNotificationsOrIndications(ct, BluetoothGattDescriptor.EnableNotificationValue.ToArray()).ConfigureAwait(false);
        }

        private async Task StartNotificationsOrIndications(CancellationToken ct, byte[] descriptorValue)
        {
            // If the device disconnects here, the method returns without error and the descriptor
            // is never written.
            if (!await RetryUntilSuccess(() => { return Gatt.SetCharacteristicNotification(_nativeCharacteristic, true); }, 100, ct).ConfigureAwait(false))
            {
                return;
            }

            // get the client characteristic configuration descriptor
            var descriptor = _nativeCharacteristic.GetDescriptor(global::Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
            // Without the 0x2902 Client Characteristic Configuration descriptor, only local
            // delivery is enabled and the method returns; writing the enable value to that
            // descriptor turns peripheral sending on.
            if (descriptor == null)
            {
                return;
            }
            descriptor.SetValue(descriptorValue);
            var descriptorTask = Adapter.ExpectWroteDescriptor(descriptor.Uuid, ct);

            if (!await RetryUntilSuccess(() => { return Gatt.WriteDescriptor(descriptor); }, 100, ct).ConfigureAwait(false))
            {
                return;
            }

            await descriptorTask.ConfigureAwait(false);
        }

        protected override async Task StopNotifications(CancellationToken ct = default)
        {
            // Only turns off local delivery; the configuration descriptor keeps its written value.
            await RetryUntilSuccess(() => { return Gatt.SetCharacteristicNotification(_nativeCharacteristic, false); }, 100, ct).ConfigureAwait(false);
        }

        private delegate bool GattAction();
    }
}
