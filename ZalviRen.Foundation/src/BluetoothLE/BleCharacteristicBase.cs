using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Foundation.BluetoothLE
{
	/// <summary>
	/// Base for one GATT characteristic: the public methods check the Properties flags and the
	/// chunk-size range, then hand off to the protected abstract transport methods that each
	/// platform implements.
	/// </summary>
	public abstract class BleCharacteristicBase : IDisposable
	{
		/// <summary>
		/// Chunk sizes for FastWrite and WriteAsync must lie in MinChunkSize..MaxChunkSize
		/// inclusive. Anything outside that range throws before a single byte is sent.
		/// </summary>
		public const int MinChunkSize = 20;
		public const int MaxChunkSize = 251;

		/* EVENTS */
		public event EventHandler<BleCharacteristicEventArgs> ValueReceived = delegate { };

		/* PROPERTIES */
		public abstract Guid Id { get; }
		public abstract BleCharacteristicProperties Properties { get; }

		/// <summary>
		/// Set from outside and never assigned in this class, so it can be null unless the owner
		/// fills it in.
		/// </summary>
		public BleDeviceBase Device { get; set; }
		/// <summary>
		/// If not set or an empty string, NameOrId returns the Id property.
		/// <see cref="NameOrId"/>
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Returns first the Name property.  If string is empty, defaults to the Id property
		/// </summary>
		/// <value>The name or identifier.</value>
		public string NameOrId => string.IsNullOrEmpty(Name) ? Id.ToString() : Name;

		/// <summary>
		/// Properties is a flag set, so several of these checks can be true at once, for example
		/// Read and Notify together. Write and WriteWithoutResponse each make it writable.
		/// </summary>
		public bool CanRead => (Properties & BleCharacteristicProperties.Read) != 0;
		public bool CanWrite => (Properties & (BleCharacteristicProperties.Write | BleCharacteristicProperties.WriteWithoutResponse)) != 0;
		public bool CanNotify => (Properties & BleCharacteristicProperties.Notify) != 0;
		public bool CanIndicate => (Properties & BleCharacteristicProperties.Indicate) != 0;

		/* METHODS */
		public Task<byte[]> ReadAsync()
		{
			// Throws synchronously before any I/O, so callers see the exception at the call
			// itself, not when they await the returned task.
			if(!CanRead)
				throw new InvalidOperationException("Characteristic does not support READ");

			return Read();
		}

		/// <summary>
		/// Starts writing a byte-array to the characteristic without waiting
		/// for remote device responses.  This is faster, but there are no
		/// guarantees that the receiving device will have accepted your data.
		///
		/// The package will be split and sent in chunks up to the size of <param name="chunkSize"/>.
		///
		/// <param name="data">Data to send</param>
		/// <param name="initialOffset">Start writing from this array offset</param>
		/// <param name="writeLength">Write this number of bytes from the array.  Defaults to all.</param>
		/// <param name="chunkSize">Size of bytes per chunk.  Valid range is between MinChunkSize and MaxChunkSize.  Defaults to 20.  </param>
		/// </summary>
		public async Task FastWrite(byte[] data,int initialOffset=0,int writeLength=-1,int chunkSize=MinChunkSize)
		{
			if(!CanWrite)
				throw new InvalidOperationException("Characteristic does not support WRITE");

			// The range check runs before Chunk, so an invalid chunk size never sends a partial
			// payload.
			if(chunkSize < MinChunkSize || chunkSize > MaxChunkSize)
				throw new ArgumentOutOfRangeException($"Chunk size {chunkSize} has to be >= {MinChunkSize} and <= {MaxChunkSize}");

			// For example, 50 bytes with chunkSize 20 give chunks of 20, 20 and 10. writeLength -1
			// means "to the end of the array, starting at initialOffset".
			var chunked = data.Chunk(chunkSize,initialOffset,writeLength);
			var chunkNumber = 0;

			foreach(var chunk in chunked)
			{
				await FastWrite(chunk).ConfigureAwait(false);

				// Pauses for 50 ms after the chunks at indexes 7, 14, 21 and so on, but not after
				// chunk 0. The first pause therefore comes after the 8th chunk has been sent,
				// which paces unacknowledged writes.
				if(chunkNumber > 0 && chunkNumber % 7 == 0)
				{
					// Unlike the write above, this await has no ConfigureAwait(false), so the rest
					// of the loop resumes on the captured context, if there is one.
					await Task.Delay(50);
				}
				chunkNumber++;
			}
		}

		/// <summary>
		/// Does the same thing as FastWrite, but instead of sending individual chunks, it waits for a response from the
		/// remote device to signal successful reception.  The response time of this will be quite a bit slower than FastWrite and
		/// could take seconds or minutes depending on load.
		///
		/// This method is ideal when uptime and data-loss are not significant factors.  FastWrite will normally send a data package
		/// much faster than this method.
		///
		/// <param name="data">Data to send</param>
		/// <param name="initialOffset">Start writing from this array offset</param>
		/// <param name="writeLength">Write this number of bytes from the array.  Defaults to all.</param>
		/// <param name="chunkSize">Size of bytes per chunk.  Valid range is between MinChunkSize and MaxChunkSize.  Defaults to 20.  </param>
		/// </summary>
		public async Task WriteAsync(byte[] data,int initialOffset=0,int writeLength=-1,int chunkSize=MinChunkSize)
		{
			if(!CanWrite)
				throw new InvalidOperationException("Characteristic does not support WRITE");

			if(chunkSize < MinChunkSize || chunkSize > MaxChunkSize)
				throw new ArgumentOutOfRangeException($"Chunk size {chunkSize} has to be >= {MinChunkSize} and <= {MaxChunkSize}");

			var chunked = data.Chunk(chunkSize,initialOffset,writeLength);
			var ix = 0;

			foreach(var chunk in chunked)
			{
				// Chunks are awaited one at a time in order, so each acknowledged write completes
				// before the next chunk is started.
				await Write(chunk).ConfigureAwait(false);
				// ix adds up the bytes written but is never read afterwards.
				ix += chunk.Length;
			}
		}

		/// <summary>
		/// Subscribes this connection to indication of value changes for this characteristic.
		/// </summary>
		public Task StartIndicationsAsync(CancellationToken ct=default(CancellationToken))
		{
			if(!CanIndicate)
				throw new InvalidOperationException("Characteristic does not support INDICATE");

			Log.Info("Enabling change Indications for " + NameOrId + "...");
			// The token is passed straight through, so cancelling it is left to the platform
			// implementation.
			return StartIndications(ct);
		}

		/// <summary>
		/// Subscribes this connection to notification of value changes for this characteristic.
		/// </summary>
		public Task StartNotificationsAsync(CancellationToken ct=default(CancellationToken))
		{
			if(!CanNotify)
				throw new InvalidOperationException("Characteristic does not support NOTIFY");

			Log.Info("Enabling change notifications for " + NameOrId + "...");
			return StartNotifications(ct);
		}

		/// <summary>
		/// Unsubscribes this connection from notification of value changes for this characteristic.
		/// <param name="ct"> ct flows cancellation signal </param>
		/// </summary>
		public Task StopNotificationsAsync(CancellationToken ct=default(CancellationToken))
		{
			if(!CanNotify)
				throw new InvalidOperationException("Characteristic does not support NOTIFY");

			Log.Info("Stopping change notifications for " + NameOrId + "...");
			// Guarded by CanNotify, not CanIndicate, so a characteristic that only indicates
			// cannot be stopped through this method.
			return StopNotifications(ct);
		}

		/// <summary>
		/// Raises the ValueReceived event first and then completes the future with GetValue().
		/// Handlers therefore run before anyone awaiting ValueReceivedEventSink resumes.
		/// </summary>
		protected virtual void NotifyValueReceived()
		{
			ValueReceived(this,new BleCharacteristicEventArgs {Characteristic=this});
			ValueReceivedEventSink.SignalEvent(GetValue());
		}

		public abstract void Dispose();

		public abstract byte[] GetValue();

		/// <summary>
		/// Returns an enumerable collection of <see cref="IBleDescriptor"/>.
		/// </summary>
		/// <returns>Enumerable collection</returns>
		public abstract IEnumerable<IBleDescriptor> GetDescriptors();

		#region internal (possibly abstract)

		private static readonly ILog Log = LogProvider.For<BleCharacteristicBase>();

		/// <summary>
		/// Completed on every NotifyValueReceived call with the characteristic's current value.
		/// </summary>
		protected AutoResettingFuture<byte[]> ValueReceivedEventSink = new AutoResettingFuture<byte[]>();

		protected abstract Task<byte[]> Read();

		/// <summary>
		/// Writes a byte array without waiting for remote device acknowledge
		/// If byte array overflows a characteristic's accepted size, throws an exception.  Use WriteAsync to manually
		/// split the array.  FastWrite is actually faster for this unless you are writing tons of data quickly
		/// <param name="data"></param>
		///
		///
		/// </summary>
		protected abstract Task FastWrite(byte[] data);

		/// <summary>
		/// Writes a byte array, only returning control back to the developer once remote device responds
		/// which means the data was transferred in full
		/// If byte array overflows a characteristic's accepted size, throws an exception.  Use WriteAsync to manually
		/// split the array.
		/// <param name="data"></param>
		/// </summary>
		protected abstract Task Write(byte[] data);

		protected abstract Task StartNotifications(CancellationToken ct);

		protected abstract Task StopNotifications(CancellationToken ct);

		protected abstract Task StartIndications(CancellationToken ct);

		#endregion
	}
}
