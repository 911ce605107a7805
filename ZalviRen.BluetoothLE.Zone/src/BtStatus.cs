using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Bits;
using System;

namespace ZalviRen.BluetoothLE.Zone
{
	/// <summary>
	/// Represents Halo Zone BT status.
	/// </summary>
	public class BtStatus : IBtStatusCharacteristic
	{
		private StatusValueCollection _statusValues;

		/// <summary>
		/// Initializes a new instance of the <see cref="BtStatus"/> class.
		/// </summary>
		public BtStatus()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BtStatus"/> class.
		/// </summary>
		/// <param name="statusValues">Status values.</param>
		/// <param name="lastSubject">Last subject.</param>
		public BtStatus(StatusValueCollection statusValues, SensorNetSubject lastSubject)
		{
			LastSubject = lastSubject;
			_statusValues = statusValues;
		}

		/// <summary>
		/// Gets the last packet subject.
		/// </summary>
		public SensorNetSubject LastSubject { get; private set; }

		/// <summary>
		/// Parse the specified rawData.
		/// </summary>
		/// <returns>The parse.</returns>
		/// <param name="rawData">Raw data.</param>
		public static BtStatus Parse(byte[] rawData)
		{
			var chunk = new SimpleBinaryChunk(rawData);
			// Byte 19 is read before any parsing happens, so the input must hold at least 20
			// bytes. Bytes 0 to 18 carry the status values and byte 19 carries the last subject.
			var lastSubject = (SensorNetSubject) chunk[19];

			var statusValues = new StatusValueCollection();

			try
			{
				statusValues.Parse(chunk.GetBytes(0, 19));
			}
			catch (FormatException)
			{
				// Only FormatException is turned into a null result. Any other exception from
				// parsing propagates to the caller.
				return null; // Either a recoverable error or the wrong format.
			}

			return new BtStatus(statusValues, lastSubject);
		}

		/// <summary>
		/// Parses the specified rawData into this instance, as the links read a status
		/// notification.
		/// </summary>
		/// <param name="rawData">Raw data.</param>
		/// <exception cref="ArgumentException">The data is not in the status format.</exception>
		void IBtStatusCharacteristic.Parse(byte[] rawData)
		{
			var parsed = Parse(rawData);

			if (parsed == null)
				throw new ArgumentException("Status characteristic is not in the status format");

			LastSubject = parsed.LastSubject;
			_statusValues = parsed._statusValues;
		}

		private bool GetBool(StatusType statusType)
		{
			// A missing collection or a missing status type reads as false, as it does for an
			// instance made with the parameterless constructor.
			if (_statusValues == null)
				return false;

			var statusValue = _statusValues.Find(s => s.Type == statusType);

			if (statusValue == null)
				return false;

			return statusValue.GetValueBool();
		}

		private int GetInt(StatusType statusType)
		{
			// The value -1 marks a missing collection or a missing status type, so callers cannot
			// tell it apart from a real -1.
			if (_statusValues == null)
				return -1;

			var statusValue = _statusValues.Find(s => s.Type == statusType);

			if (statusValue == null)
				return -1;

			return statusValue.GetValueInt32();
		}

		/// <summary>
		/// Gets a value indicating whether this instance is discovering.
		/// </summary>
		public bool IsDiscovering
		{
			get { return GetBool(StatusType.IsDiscovering); }
		}

		/// <summary>
		/// Gets a value indicating whether metadata is pending.
		/// </summary>
		public bool MetadataPending
		{
			get { return GetBool(StatusType.MetadataPending); }
		}

		/// <summary>
		/// Gets a value indicating whether it's usurping control.
		/// </summary>
		public bool UsurpControl
		{
			get { return GetBool(StatusType.UsurpIsBusy); }
		}

		/// <summary>
		/// Gets a value indicating whether a packet was received.
		/// </summary>
		public bool PacketReceived
		{
			get { return GetInt(StatusType.LastPacketStatus) != 0; }
		}

		/// <summary>
		/// Gets the rssi value of the BT chip.
		/// </summary>
		public int Rssi
		{
			get { return GetInt(StatusType.BluetoothSignalRssi); }
		}

		/// <summary>
		/// Gets a value indicating whether BT client is connected.
		/// </summary>
		public bool IsConnected
		{
			get { return GetBool(StatusType.IsBluetoothClientConnected); }
		}

		/// <summary>
		/// Gets a value indicating whether the unit has passed the self test.
		/// </summary>
		public bool PassedSelfTest
		{
			get { return GetBool(StatusType.HasPassedSelfTest); }
		}

		/// <summary>
		/// Gets a value indicating whether a specific packet was acked.
		/// </summary>
		public bool AckedPacket
		{
			// Only status 1 counts as acknowledged. Any other nonzero value is reported as a NACK
			// in ToString.
			get { return GetInt(StatusType.LastPacketStatus) == 1; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is authenticated.
		/// </summary>
		public bool ClientAuthenticated
		{
			get { return GetBool(StatusType.IsBluetoothClientAuthenticated); }
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="ZalviRen.BluetoothLE.Zone.BtStatus"/>.
		/// </summary>
		/// <returns>A <see cref="System.String"/> that represents the current <see cref="ZalviRen.BluetoothLE.Zone.BtStatus"/>.</returns>
		public override string ToString()
		{
			var str = "Status: {";

			str += string.Format("Discovering: {0}, ", IsDiscovering);
			str += string.Format("Metadata Pending: {0}, ", MetadataPending);
			str += string.Format("Rssi: {0}, ", Rssi);
			str += string.Format("Authenticated: {0}, ", ClientAuthenticated);
			str += "Last packet: ";

			if (PacketReceived)
			{
				const string ack = "ACK/0x";
				const string nack = "NACK/0x";
				// The subject is narrowed to a single byte, so ToString shows it as two hex
				// digits.
				var subject = BitHelper.BytesToHex(new byte[] { (byte)LastSubject });

				str += AckedPacket ? ack + subject : nack + subject;
			}
			else
			{
				str += "None";
			}

			str += "}";

			return str;
		}
	}
}
