/*
 * Maps one JSON token record, with its creation time, hex token and crypto name, and turns the hex
 * into raw bytes or into an RF authentication payload.
 */
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application
{
    public class RfRekeyToken
    {
        /// <summary>
        /// Compared across tokens to pick the newest one when no crypto name matches.
        /// </summary>
        [JsonProperty("createdKeyFileTimeUTC")]
        public long CreatedTimestampUtc { get; set; }
        
        [JsonProperty("tokenHex")]
        public string TokenHex { get; set; }

        [JsonProperty("crypto")]
        public string TokenCrypto { get; set; }

        public byte[] GetBytes() =>
            BitHelper.HexToBytes(TokenHex);

        public SetRfAuthenticationPayload GetPayload() =>
            SetRfAuthenticationPayload.FromHex(TokenHex);
    }
}
