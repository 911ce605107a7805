using ZalviRen.Utils.Bits;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AppCenter.Analytics;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application
{
    public class SiteTokensPackage
    {
        private static readonly ILog Log = LogProvider.For<SiteTokensPackage>();

        // Common keys that are known to be tokens
        public const string CommonDefaultKey = "default";
        public const string CommonSiteKey = "sitekey";
        public const string CommonAesRecoveryKey = "aessiterecoverykey";

        [JsonProperty("siteKey")]
        public string SiteId { get; set; }

        [JsonProperty("tokensAuth")]
        public List<AuthToken> AuthTokens { get; set; }

        [JsonProperty("tokensBLE")]
        public List<BleRekeyToken> BleTokens { get; set; }

        [JsonProperty("tokensAIR")]
        public List<RfRekeyToken> SubGhzTokens { get; set; }

        /// <summary>
        /// Get all the Authentication Tokens
        /// First we we grab the ordered known token (in order, so there is trust in our sorting list)
        /// Second we grab all the rest, and spit them out in reverse (MUST BE IN REVERSE) so the oldest are tried last
        /// </summary>
        public IEnumerable<AuthenticationAttemptPayload> GetAuthTokens()
        {
            // Create an ordered list of tokens to be returned
            var allTokens = new List<AuthenticationAttemptPayload>();

            // Known order of keys
            var standardTokens = new List<string>
            {
                CommonDefaultKey,
                CommonSiteKey,
                CommonAesRecoveryKey
            };

            // Pull these known keys. Since we know their order, we can pull them off individually.
            foreach (var cryptoName in standardTokens)
            {
                // Find keeps only the first match, so a duplicate crypto name beyond the first is
                // neither returned here nor added as unknown.
                var t = AuthTokens.Find(a => a.TokenCrypto.ToLower() == cryptoName);
                if (t != null)
                {
                    allTokens.Add(t.GetPayload());
                }
            }

            // Get all the unknown cryptos, reverse them
            var unknownTokens = AuthTokens.FindAll(a =>
                                    !standardTokens.Contains(a.TokenCrypto.ToLower())
                                );

            // If we have any, reverse and add them
            if (unknownTokens.Count > 0)
            {
                // Reversing puts the last-listed unknown token first, so the ones listed earliest
                // are tried last.
                allTokens.AddRange(unknownTokens
                                        .Select(a => a.GetPayload())
                                        .Reverse()
                                        ) ;
            }

            // Combine into one big list
            return allTokens;
        }

        /// <summary>
        /// Get a BLE Token
        /// 1 - By Crypto Key (default key unless given)
        /// 2 - By Newest
        /// </summary>
        public SetBleAuthenticationPayload GetBleToken(string cryptoKey = CommonDefaultKey)
        {
            // Only the stored name is lowercased; a cryptoKey passed with uppercase letters never
            // matches.
            var foundToken = BleTokens.Find(t => t.TokenCrypto.ToLower() == cryptoKey);

            AppAnalytics.TrackEvent(new Dictionary<string, string> // Track the finding target of the key
            {
                {"crypto" , cryptoKey },
                {"found" , (foundToken != null).ToString() }
            });

            if (foundToken != null)
            {
                return foundToken.GetPayload();
            }
            Log.Warn($"GetBleToken could not find token key {cryptoKey}");
            // Fallback picks the newest token; it throws if BleTokens is empty, and a null
            // TokenCrypto throws earlier in Find.
            return BleTokens.MaxBy(bt => bt.CreatedTimestampUtc).GetPayload();
        }

        /// <summary>
        /// Get an RF Token
        /// 1 - By Crypto Key (default key unless given)
        /// 2 - By Newest
        /// </summary>
        public SetRfAuthenticationPayload GetRfToken(string cryptoKey = CommonDefaultKey)
        {
            // Same lookup as the BLE case: only the stored name is lowercased before comparing.
            var foundToken = SubGhzTokens.Find(t => t.TokenCrypto.ToLower() == cryptoKey);

            AppAnalytics.TrackEvent(new Dictionary<string, string> // Track the finding target of the key
            {
                {"crypto" , cryptoKey },
                {"found" , (foundToken != null).ToString() }
            });

            if (foundToken != null)
            {
                return foundToken.GetPayload();
            }
            Log.Warn($"GetRfToken could not find token key {cryptoKey}");
            // Newest-token fallback; throws if SubGhzTokens is empty.
            return SubGhzTokens.MaxBy(bt => bt.CreatedTimestampUtc).GetPayload();
        }

        /// <summary>
        /// Builds a package with one random token of each kind and a new GUID site id, for tests;
        /// each token is the package's default one.
        /// </summary>
        public static SiteTokensPackage Random()
        {
            var random = RandomNumberGenerator.Create();

            var authBytes = new byte[113];
            random.GetBytes(authBytes);
            var auth = new AuthToken
            {
                CreatedTimestampUtc = DateTime.UtcNow.Ticks,
                TokenCrypto = CommonDefaultKey,
                TokenHex = BitHelper.BytesToHex(authBytes)
            };

            var bleBytes = new byte[192];
            random.GetBytes(bleBytes);
            var ble = new BleRekeyToken
            {
                CreatedTimestampUtc = DateTime.UtcNow.Ticks,
                TokenCrypto = CommonDefaultKey,
                TokenHex = BitHelper.BytesToHex(bleBytes)
            };

            var rfBytes = new byte[112];
            random.GetBytes(rfBytes);
            var rf = new RfRekeyToken
            {
                CreatedTimestampUtc = DateTime.UtcNow.Ticks,
                TokenCrypto = CommonDefaultKey,
                TokenHex = BitHelper.BytesToHex(rfBytes)
            };

            return new SiteTokensPackage
            {
                SiteId = Guid.NewGuid().ToString(),
                AuthTokens = new List<AuthToken>{auth},
                BleTokens = new List<BleRekeyToken>{ble},
                SubGhzTokens = new List<RfRekeyToken>{rf},
            };
        }
    }
}
