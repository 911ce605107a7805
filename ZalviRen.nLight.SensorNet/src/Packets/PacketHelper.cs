using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets
{
	public static class PacketHelper
	{
		#region private

		/// <summary>
		///     Default dictionary that maps every request packet type to its implicit ACK packet. If a subject isn't contained
		///     in the dictionary, it's ACK is SensorNetSubject.Ack.
		///     When a packet is a request and it's ACK isn't SensorNetSubject.Ack, the request packet includes the subject
		///     used for the ACK response.
		///     When a packet is a response and it's ACK isn't SensorNetSubject.Ack, the response packet does not include the
		///     subject, since it's implied from the request.
		/// </summary>
		internal static DefaultDictionary<SensorNetSubject, SensorNetSubject> GetAcks()
		{
			// Subjects not listed here fall back to DefaultValue, which is the generic Ack.
			var acks = new DefaultDictionary<SensorNetSubject, SensorNetSubject>
				{
					{SensorNetSubject.NetworkQuery, SensorNetSubject.NetworkQueryResponse},
					{SensorNetSubject.Discovery, SensorNetSubject.DiscoveryResponse},
					{SensorNetSubject.GlobalGetOrWriteSetting, SensorNetSubject.SingleAdrGetOrWriteResponse},
					{SensorNetSubject.SearchForChildren, SensorNetSubject.ChildFound},
					{SensorNetSubject.Link, SensorNetSubject.LinkResponse},
					{SensorNetSubject.Identify, SensorNetSubject.IdentifyResponse},
					{SensorNetSubject.ApplyDimming, SensorNetSubject.Netcat},
					{SensorNetSubject.SetSensorID, SensorNetSubject.NetworkWriteResponse},
					{SensorNetSubject.DefaultSetting, SensorNetSubject.DefaultSettingResponse}
				};
			acks.DefaultValue = SensorNetSubject.Ack;
			return acks;
		}

		#endregion

		/// <summary>
		///     Returns the Acknowledge packet's SensorNetSubject associated with requestSubj
		/// </summary>
		public static SensorNetSubject GetAck(SensorNetSubject subject) => Acks[subject];

		/// <summary>
		///     Returns true if the <see cref="SensorNetSubject" /> represents an ACK of any kind.
		/// </summary>
		public static bool IsAck(this SensorNetSubject subject)
		{
			SensorNetSubject requestSubj;
			return (subject == SensorNetSubject.Ack) || IsSpecialAck(subject, out requestSubj);
		}

		public static bool HasSpecialAck(this SensorNetSubject requestSubj, out SensorNetSubject ack)
		{
			ack = GetAck(requestSubj);

			// requestSubj has a special ack
			return ack != SensorNetSubject.Ack;
		}

		/// <summary>
		/// A reverse lookup through the map. It returns the first request whose special ack
		/// matches. On a miss, requestSubj is set to GlobalBroadcast only as a placeholder.
		/// </summary>
		public static bool IsSpecialAck(this SensorNetSubject ack, out SensorNetSubject requestSubj)
		{
			if (ack != SensorNetSubject.Ack)
			{
				foreach (var kvpair in Acks)
				{
					if (kvpair.Value == ack)
					{
						requestSubj = kvpair.Key;
						return true;
					}
				}
			}

			requestSubj = SensorNetSubject.GlobalBroadcast;
			return false;
		}

		private static readonly DefaultDictionary<SensorNetSubject, SensorNetSubject> Acks = GetAcks();
	}
}
