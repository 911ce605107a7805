// Stand-in for the radio between WRC (Bluetooth mesh) devices: what one stand-in device sends, the
// others in range of the same simulated adapter hear. Not the devices' code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZalviRen.Foundation.BluetoothLE;

namespace WrcStandIn
{
    /// <summary>
    /// The stand-in devices in range of one adapter, and the network PDUs they send each other.
    /// Each device decides from its own keys and addresses what it takes, relays to its phone or
    /// ignores.
    /// </summary>
    public class WrcMesh
    {
        /// <summary>
        /// A network PDU is on the air this long.
        /// </summary>
        private const int AirTimeMilliseconds = 5;

        private static readonly ConditionalWeakTable<MockBleAdapter, WrcMesh> InRangeOf = new ConditionalWeakTable<MockBleAdapter, WrcMesh>();

        private readonly List<WrcStandInDevice> _devices = new List<WrcStandInDevice>();

        /// <summary>
        /// Gets the mesh of the devices in range of the adapter.
        /// </summary>
        public static WrcMesh Of(MockBleAdapter adapter)
        {
            return InRangeOf.GetValue(adapter, _ => new WrcMesh());
        }

        public void Add(WrcStandInDevice device)
        {
            lock (_devices)
            {
                _devices.RemoveAll(d => d.State.Id == device.State.Id);
                _devices.Add(device);
            }
        }

        /// <summary>
        /// Sends the network PDUs, in order, to every other device in range.
        /// </summary>
        public void Transmit(WrcStandInDevice sender, List<byte[]> pdus)
        {
            List<WrcStandInDevice> listeners;
            lock (_devices)
            {
                listeners = _devices.Where(d => d != sender).ToList();
            }
            Task.Run(async () =>
            {
                await Task.Delay(AirTimeMilliseconds).ConfigureAwait(false);
                foreach (var pdu in pdus)
                {
                    foreach (var listener in listeners)
                    {
                        listener.Hear(pdu);
                    }
                }
            });
        }
    }
}
