/*
 * Holds an authentication token read from JSON as a creation timestamp, the token in hex and a
 * crypto string; GetBytes decodes the hex and GetPayload parses it as an authentication attempt.
 */
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Utils.Bits;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application
{
    public class AuthToken
    {
        [JsonProperty("createdKeyFileTimeUTC")]
        public long CreatedTimestampUtc { get; set; }

        [JsonProperty("tokenHex")]
        public string TokenHex { get; set; }

        [JsonProperty("crypto")]
        public string TokenCrypto { get; set; }

        public byte[] GetBytes() => BitHelper.HexToBytes(TokenHex);

        public AuthenticationAttemptPayload GetPayload() => AuthenticationAttemptPayload.FromHex(TokenHex);
    }
}
