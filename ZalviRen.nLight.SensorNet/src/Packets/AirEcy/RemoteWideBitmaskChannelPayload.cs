/*
 * Pairs a four-byte device ID with a wide-bitmask channel settings payload, so that a channel
 * setting can address a specific device. GetSettingsPayload always rebuilds the settings from the
 * bytes after the ID, using the CanTrackAndBroadcast flag. FromValues builds the combined bytes
 * for the opposite direction.
 */
namespace ZalviRen.nLight.SensorNet.Packets.AirEcy {
	using System;
	using ZalviRen.nLight.Ids;
	using ZalviRen.nLight.SensorNet.Packets.Settings;
	using ZalviRen.nLight.SensorNet.Settings;
	using ZalviRen.Utils.Collections;

	public class RemoteWideBitmaskChannelPayload : ImmutableBinaryChunk {
		public RemoteWideBitmaskChannelPayload(byte[] payloadBytes)
			: base(payloadBytes, true) {
		}

		public RemoteWideBitmaskChannelPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment, true) {
		}

		public RemoteWideBitmaskChannelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count, false) {
		}

		protected RemoteWideBitmaskChannelPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public DeviceId GetDeviceId() {
			return new DeviceId(this.GetBytes(0, 4));
		}
		/// <summary>
		/// Reads from offset 4 onward and passes GlobalPoleFlags.CanTrackAndBroadcast as the flag
		/// every time.
		/// </summary>
		public WideBitmaskChannelPayload GetSettingsPayload() {
			return new WideBitmaskChannelPayload(GlobalPoleFlags.CanTrackAndBroadcast, this.GetBytes(4));
		}

		public static RemoteWideBitmaskChannelPayload FromValues(DeviceId deviceId, WideBitmaskChannelPayload channelPayload) {
			// Only deviceId is checked for null; channelPayload is handed to FlattenList as given.
			if (deviceId == null) {
				throw new ArgumentNullException("deviceId");
			}

			byte[] deviceIdBytes = deviceId.ToBytes();
			// Takes the bytes that FlattenList produces from the ID and the channel payload, and
			// wraps them with untrustedInputSource set to false.
			return new RemoteWideBitmaskChannelPayload(CollectionHelper.FlattenList(deviceIdBytes, channelPayload), false);
		}

	}
}
