/*
 * Simulates a BLE characteristic and its descriptor in memory, with no radio behind it. Writes are
 * handed synchronously to OnWrite subscribers. Notify stores a value, raises the base class's
 * value-received handling and then reports the characteristic's Id to the owning MockBleDevice. A
 * read registers to wait for the next Notify before raising OnRead, so a responder may answer from
 * inside that handler.
 */
namespace ZalviRen.Foundation.BluetoothLE
{
	public class MockBleCharacteristic : BleCharacteristicBase
	{
	    private System.Guid _id;
	    public override System.Guid Id { get { return _id; } }

	    private BleCharacteristicProperties _properties;
	    public override BleCharacteristicProperties Properties { get { return _properties; } }

		private byte[] _value;

	    private System.Collections.Generic.List<byte[]> _collectedWrites =
	        new System.Collections.Generic.List<byte[]>();

	    private System.Collections.Generic.List<byte[]> _collectedFastWrites =
	        new System.Collections.Generic.List<byte[]>();

	    public event System.Action<byte[]> OnWrite = _ => { };

	    /// <summary>
	    /// Raised when a read starts, once the read waits for the next Notify, so that a simulated
	    /// peripheral can answer the read by calling Notify.
	    /// </summary>
	    public event System.Action OnRead = () => { };

		public MockBleCharacteristic(MockBleDevice device, System.Guid id, BleCharacteristicProperties properties)
		{
		    Device = device;
		    _properties = properties;
		    _id = id;
            Name = id.ToString();
		}

		public override void Dispose()
		{
		}

		/// <summary>
		/// The value is stored before notifying, so handlers calling GetValue see the new bytes.
		/// </summary>
		public void Notify(byte[] val)
		{
		    _value = val;
            NotifyValueReceived();
		}

		protected override void NotifyValueReceived()
		{
			// Base handling runs first, then the device is told which characteristic fired; the
			// cast requires Device to be a MockBleDevice.
			base.NotifyValueReceived();
            ((MockBleDevice)Device).NotifyReceivedOnCharacteristic(Id);
		}

		public override byte[] GetValue()
		{
			return _value;
		}

		/// <summary>
		/// Completes only on the next Notify, so a read that no OnRead handler answers and no later
		/// Notify completes never finishes.
		/// </summary>
		protected override System.Threading.Tasks.Task<byte[]> Read()
		{
		    // Registering the wait before raising OnRead matters: a handler that calls Notify
		    // synchronously would otherwise fire before anyone waits.
		    var value = ValueReceivedEventSink.ExpectEvent(System.Threading.CancellationToken.None);
		    OnRead();
		    return value;
		}

	    protected override async System.Threading.Tasks.Task FastWrite(byte[] data)
	    {
	        // Subscribers see the data before the returned task exists.
	        OnWrite(data);
            await Utils.Threading.TaskTools.NoOp();
	    }

        protected override System.Threading.Tasks.Task Write(byte[] data)
		{
		    OnWrite(data);
            return System.Threading.Tasks.Task.Run(() => { });
		}

		public override System.Collections.Generic.IEnumerable<IBleDescriptor> GetDescriptors()
		{
			// Exactly one descriptor, reusing this characteristic's Id and Name.
			return new System.Collections.Generic.List<MockBleDescriptor>
			{
			    new MockBleDescriptor(Id, Name)
			};
		}

		protected override System.Threading.Tasks.Task StartIndications(System.Threading.CancellationToken ct)
		{
            // Subscription changes have no effect here; the task just runs an empty action.
            return System.Threading.Tasks.Task.Run(() => { });
		}

		protected override System.Threading.Tasks.Task StartNotifications(System.Threading.CancellationToken ct)
		{
            return System.Threading.Tasks.Task.Run(() => { });
        }

        protected override System.Threading.Tasks.Task StopNotifications(System.Threading.CancellationToken ct)
        {
            return System.Threading.Tasks.Task.Run(() => { });
        }
	}

    public class MockBleDescriptor : IBleDescriptor
    {
        public object NativeDescriptor
        {
            // A fresh object on every get, so two reads are never the same reference.
            get { return new object(); }
        }

        public System.Guid Id { get; private set; }
        public string Name { get; private set; }

        public MockBleDescriptor(System.Guid id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
