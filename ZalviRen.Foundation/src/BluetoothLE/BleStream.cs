/*
 * Presents a BLE service as a byte Stream. Notifications on a receive characteristic are queued in
 * a bounded buffer, and reads hand those bytes out. Writes go to a transmit characteristic, at
 * most 20 bytes per call. The constructor starts resolving the service and characteristics and
 * enabling notifications, and every read and write awaits that task first, so its failures surface
 * there. The notification handler and the readers share readBuffer under a lock and meet through
 * an auto-reset event. Seeking is unsupported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Foundation.BluetoothLE
{
	public class BleStream : Stream
	{
		readonly Task _initTask;
		readonly BleDeviceBase _device;
		IBleService _service;
		BleCharacteristicBase _receive;
		BleCharacteristicBase _transmit;
		BleCharacteristicBase _reset;

		Guid _serviceId;
		Guid _receiveCharId;
		Guid _transmitCharId;
		Guid _resetCharId;

		/// <summary>
		/// Capacity is preallocated at twice the limit, and the handler trims the buffer whenever
		/// an arrival would push it past ReadBufferSize.
		/// </summary>
		const int ReadBufferSize = 64 * 1024;
		readonly List<byte> readBuffer = new List<byte>(ReadBufferSize * 2);
		/// <summary>
		/// Each Set releases one waiting reader, since the event resets itself.
		/// </summary>
		readonly AutoResetEvent dataReceived = new AutoResetEvent(false);


		public BleStream(BleDeviceBase device, Guid serviceId, Guid receiveCharId, Guid transmitCharId, Guid resetCharId)
		{
			_device = device;
			_serviceId = serviceId;
			_receiveCharId = receiveCharId;
			_transmitCharId = transmitCharId;
			_resetCharId = resetCharId;

			// The task is started here without awaiting it and is kept so that reads and writes
			// can await it.
			_initTask = InitializeAsync();
		}

		async Task InitializeAsync()
		{
			if (_service == null)
				_service = await _device.GetServiceAsync(_serviceId).ConfigureAwait(false);

			if (_receive == null)
				_receive = await _service.GetCharacteristicAsync(_receiveCharId).ConfigureAwait(false);

			if (_transmit == null)
				_transmit = await _service.GetCharacteristicAsync(_transmitCharId).ConfigureAwait(false);

			if (_reset == null)
				_reset = await _service.GetCharacteristicAsync(_resetCharId).ConfigureAwait(false);

			// Attaching the handler before notifications start means the first notified value is
			// not missed.
			_receive.ValueReceived += ValueReceivedHandler;

			await _receive.StartNotificationsAsync().ConfigureAwait(false);
		}

		async void ValueReceivedHandler(object sender, BleCharacteristicEventArgs e)
		{
			var receivedBytes = e.Characteristic.GetValue();
			if (receivedBytes == null || receivedBytes.Length == 0)
				return;

			lock (readBuffer)
			{
				// Example: 60,000 bytes are buffered and 10,000 arrive; 70,000 exceeds 65,536, so
				// the oldest 32,768 bytes are dropped, leaving 27,232, and the new bytes make
				// 37,232.
				if (readBuffer.Count + receivedBytes.Length > ReadBufferSize)
				{
					// trim buffer
					readBuffer.RemoveRange(0, ReadBufferSize / 2);
				}
				readBuffer.AddRange(receivedBytes);
			}

			// The reset characteristic is written after each non-empty notification, before
			// waiting readers are woken. A failed write (a device that is disconnecting, or no
			// reset characteristic) must not escape this handler; the bytes are buffered, so
			// the readers are woken all the same.
			try
			{
				await _reset.WriteAsync(new byte[] { 1 }).ConfigureAwait(false);
			}
			catch (Exception)
			{
			}

			dataReceived.Set();
		}

		/// <summary>
		/// Detaches from the receive characteristic and stops its notifications, so a disposed
		/// stream neither buffers data nor writes resets, and frees the wait event.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_receive != null)
				{
					_receive.ValueReceived -= ValueReceivedHandler;
					TaskTools.DontBlock(_receive.StopNotificationsAsync());
				}
				dataReceived.Dispose();
			}
			base.Dispose(disposing);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			var task = ReadAsync(buffer, offset, count, CancellationToken.None);
			// Blocks until the async read finishes, and any failure is rethrown wrapped in an
			// AggregateException.
			task.Wait();
			return task.Result;
		}

		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			await _initTask.ConfigureAwait(false);

			// A read returns whatever is buffered, up to count, without waiting for count bytes,
			// and returns 0 only when cancellation is seen before any data.
			while (!cancellationToken.IsCancellationRequested)
			{
				lock (readBuffer)
				{
					if (readBuffer.Count > 0)
					{
						// Example: with count 100 and 30 bytes buffered, all 30 are copied and
						// removed and the read returns 30.
						var actual = Math.Min(count, readBuffer.Count);
						readBuffer.CopyTo(0, buffer, offset, actual);
						readBuffer.RemoveRange(0, actual);

						return actual;
					}
				}
				// The blocking wait runs on a thread-pool thread, so the awaiting caller is not
				// held. After waking, the loop checks the buffer again under the lock.
				await Task.Run(() => dataReceived.WaitOne()).ConfigureAwait(false);
			}
			return 0;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			WriteAsync(buffer, offset, count).Wait();
		}

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			// Larger payloads are rejected before initialization is awaited, so callers must split
			// data into chunks of 20 bytes or fewer.
			if (count > 20)
				throw new ArgumentOutOfRangeException("count", "This function is limited to buffers of 20 bytes and less.");

			await _initTask.ConfigureAwait(false);

			var arr = buffer;
			// A copy is made only when the slice is not the whole array; otherwise the caller's
			// array is passed on unchanged.
			if (offset != 0 || count != arr.Length)
			{
				arr = new byte[count];
				Array.Copy(buffer, offset, arr, 0, count);
			}

			await _transmit.WriteAsync(arr).ConfigureAwait(false);
			// Each write pauses one millisecond per byte sent, for example 20 ms after a full
			// 20-byte chunk.
			await Task.Delay(TimeSpan.FromMilliseconds(arr.Length)).ConfigureAwait(false);
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override long Length
		{
			get { return 0; }
		}

		public override long Position
		{
			get
			{
				return 0L;
			}
			set
			{
				throw new NotSupportedException();
			}
		}
	}
}
