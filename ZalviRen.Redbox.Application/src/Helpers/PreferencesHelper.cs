using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using Newtonsoft.Json;
using Xamarin.Essentials;
using ZalviRen.Utils.Bits;
using App = ZalviRen.Redbox.Application.App;

namespace ZalviRen.Redbox.Application.Helpers
{
    /// <summary>
    /// A static class to help encrypt and decrypt preferences.
    /// </summary>
    public static class PreferencesHelper
    {
        /// <summary>
        /// The keychain names below are fixed; changing them makes values encrypted before the
        /// change undecryptable.
        /// </summary>
        private static readonly ILog Log = LogProvider.GetLogger("ZalviRen.Redbox.Application.Helpers.PreferencesHelper");

        /// <summary>
        /// Use these preferences and their types to provide the list of all known preferences to the app.
        /// The value tells whether the preference holds a serialized object.
        /// </summary>
        public static Dictionary<string, bool> KnownKeys = new Dictionary<string, bool>
        {
            // Add local preferences.
            {KeyAppVersion, false},
            {KeyCurrentAppVersionStartCount, false},
            {KeyLatestActiveUserId, false},

            // Add preferences where the value is an object (not a string, bool, or number).
            {KeyGeneral, true},
            {KeyProfile, true}
        };

        /// <summary>
        /// The keys whose values are stored encrypted. Values stored under these keys are decrypted
        /// before being returned.
        /// </summary>
        public static HashSet<string> KeysRequiringEncryption = new HashSet<string>
        {
            KeyProfile
        };

        // Local preferences.
        private const string KeyAppVersion = "AppVersion";
        /// <summary>
        /// Stored as an int, while the other local keys hold strings.
        /// </summary>
        private const string KeyCurrentAppVersionStartCount = "AppStartCount";
        private const string KeyLatestActiveUserId = "LatestActiveUserId";

        // Global preferences.
        public const string KeyGeneral = "General";
        public const string KeyProfile = "Profile";

        /// <summary>
        /// Key and IV are both kept as hex strings in SecureStorage and are always created or
        /// replaced together.
        /// </summary>
        public const string KeychainKeyAesKey = "Clairity_Preferences_AES-Key";
        public const string KeychainKeyAesIV  = "Clairity_Preferences_AES-IV";

        /// <summary>
        /// Returns how many times this app version has started, counting the current start; a new
        /// version resets the count to 1.
        /// </summary>
        public static int StoreAppVersion(string version)
        {
            var prevVersion = Preferences.Get(KeyAppVersion,"");
            var isNewVersion = version != prevVersion;
            int startCount = 1;
            if (isNewVersion)
            {
                // If the App version has changed, make that the current version and set start count to 1
                Preferences.Set(KeyAppVersion, version);
                Preferences.Set(KeyCurrentAppVersionStartCount, startCount);
                
                // A first install has no previous version, so it is not logged as an upgrade.
                if (!String.IsNullOrEmpty(prevVersion))
                {
                    Log.Info($"App was upgraded from {prevVersion} to {version}");
                }
            }
            else
            {
                // Increment the start count if this is the same version
                startCount = Preferences.Get(KeyCurrentAppVersionStartCount,0);
                // Pre-increment so the stored value and the returned value are the same; for
                // example, a stored 3 becomes 4.
                Preferences.Set(KeyCurrentAppVersionStartCount, ++startCount);
            }

            return startCount;
        }

        public static void StoreLatestUserId(string userId)
        {
            Preferences.Set(KeyLatestActiveUserId, userId);
        }

        public static async Task<string> Encrypt(string plainText)
        {
            string aesKeyString = await SecureStorage.GetAsync(KeychainKeyAesKey).ConfigureAwait(false);
            string aesIVString  = await SecureStorage.GetAsync(KeychainKeyAesIV).ConfigureAwait(false);

            // On the first call a fresh random key and IV are generated and saved, so later calls
            // and Decrypt reuse them.
            byte[] aesKey = new byte[] {};
            byte[] aesIV  = new byte[] {};

            try
            {
                // A missing key or a missing IV regenerates both, which leaves any data encrypted
                // under the old pair unreadable.
                if (string.IsNullOrWhiteSpace(aesKeyString) || string.IsNullOrWhiteSpace(aesIVString))
                {
                    Log.Info("No existing Clairity_Preferences_AES-Key and Clairity_Preferences_AES-IV pair in keychain. Creating new ones.");

                    // Create a new Aes object and set default Key and IV
                    using (var aesAlg = Aes.Create())
                    {
                        aesKey = aesAlg.Key;
                        aesIV  = aesAlg.IV;
                    }

                    // If either key is empty, overwrite both
                    await SecureStorage.SetAsync(KeychainKeyAesKey, BitHelper.BytesToHex(aesKey)).ConfigureAwait(false);
                    await SecureStorage.SetAsync(KeychainKeyAesIV, BitHelper.BytesToHex(aesIV)).ConfigureAwait(false);
                }
                else
                {
                    aesKey = BitHelper.HexToBytes(aesKeyString);
                    aesIV  = BitHelper.HexToBytes(aesIVString);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Preferences keychain exception: {e}");
                // Every failure returns an empty string instead of throwing, so callers must treat
                // empty as "not encrypted".
                return string.Empty;
            }

            // Encrypt the value and return it as a base64-encoded string
            byte[] encrypted = new byte[] {};
            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = aesKey;
                    aesAlg.IV  = aesIV;

                    // Create an encryptor
                    ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                    // Create the streams used for encryption
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            using (var streamWriter = new StreamWriter(cryptoStream))
                            {
                                // Write all data to the stream
                                streamWriter.Write(plainText);
                            }
                            // Read only after the writer is disposed, which flushes the final
                            // padded block into the memory stream; reading earlier would cut off
                            // the ciphertext.
                            encrypted = memoryStream.ToArray();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Preferences encryption exception: {e}");
                return string.Empty;
            }

            return System.Convert.ToBase64String(encrypted);
        }

        public static async Task<string> Decrypt(string cipherTextString)
        {
            string aesKeyString = await SecureStorage.GetAsync(KeychainKeyAesKey).ConfigureAwait(false);
            string aesIVString  = await SecureStorage.GetAsync(KeychainKeyAesIV).ConfigureAwait(false);

            // Decrypt never creates keys; without a stored pair it returns empty.
            if (string.IsNullOrWhiteSpace(aesKeyString) || string.IsNullOrWhiteSpace(aesIVString))
            {
                Log.Error("No existing Clairity_Preferences_AES-Key and Clairity_Preferences_AES-IV pair in keychain. Unable to decrypt.");
                return string.Empty;
            }

            string plaintext = string.Empty;
            try
            {
                byte[] aesKey = BitHelper.HexToBytes(aesKeyString);
                byte[] aesIV  = BitHelper.HexToBytes(aesIVString);

                // Decrypt the value back to plain text
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = aesKey;
                    aesAlg.IV  = aesIV;

                    // Create a decryptor
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    // Create the streams used for decryption
                    using (var memoryStream = new MemoryStream(Convert.FromBase64String(cipherTextString)))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(cryptoStream))
                            {
                                // read the decrypted bytes from the decrypting stream and place them in a string
                                plaintext = streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Preferences decryption exception: {e}");
                return string.Empty;
            }

            return plaintext;
        }

        /// <summary>
        /// Values are tried as string, then int, then bool, because reading a preference with the
        /// wrong type throws; if all three fail the result is empty.
        /// </summary>
        private static string GetPreferenceValueAsString(string key)
        {
            string value = string.Empty;
            try
            {
                value = Preferences.Get(key,"");
            }
            catch (Exception)
            {
                // Check for an int then for a bool
                // Preferences don't know about original type, so it returns default value i.e. 0 for int, false for boolean etc.
                try
                {
                    value = Preferences.Get(key,0).ToString();
                }
                catch
                {
                    try
                    {
                        value = Preferences.Get(key,false).ToString();
                    }
                    catch
                    { }
                }
            }

            return value;
        }

        /// <summary>
        /// Gets the preference profile for the given user ID from persistent storage. The profile
        /// will be empty if the user has signed out.
        /// </summary>
        public static async Task<string> GetUserProfile(string userId)
        {
            // Start with no profile i.e. signed out
            string userProfile = string.Empty;

            // Get the entire profile preference as a dictionary
            var serializedValue = GetPreferenceValueAsString(KeyProfile);
            if (serializedValue.Length > 0)
            {
                serializedValue = await PreferencesHelper.Decrypt(serializedValue).ConfigureAwait(false);
                var valueContainer = DeserializePreference(serializedValue, KeyProfile);

                // If the userID exists as a key in the container, set it to the one
                // queryied by the user.
                if (valueContainer != null && valueContainer.ContainsKey(userId))
                {
                    // Wraps the stored entry as the text "{profile: ...}"; the entry is not
                    // escaped, and the property name has no quotes.
                    userProfile = $"{{profile: {valueContainer[userId]}}}";
                }
            }

            return userProfile;
        }

        /// <summary>
        /// Sends every known preference to the app in one response; an object preference that
        /// cannot be parsed is left out rather than sent as null.
        /// </summary>
        public static async Task Respond(App app)
        {
            var preferences = new Dictionary<string, object>();
            foreach (var property in KnownKeys)
            {
                var key                = property.Key;
                var isObject       = property.Value;

                // Preference values from persistent storage are strings
                var value = GetPreferenceValueAsString(key);

                // An empty value is not decrypted, since it means the preference was never set.
                if (KeysRequiringEncryption.Contains(key) && value.Length > 0)
                {
                    value = await PreferencesHelper.Decrypt(value).ConfigureAwait(false);
                }

                if (isObject)
                {
                    // serialized str --> JSON object
                    var desValue = DeserializePreference(value, key);
                    if (desValue != null)
                    {
                        preferences[key] = desValue;
                    }
                }
                else
                {
                    // string & int values don't require desrialization
                    preferences[key] = value;
                }
            }

            app.Respond("preferences", preferences);
        }

        /// <summary>
        /// Returns null on any parse failure, including empty input, after reporting the failure to
        /// analytics.
        /// </summary>
        private static Dictionary<string,object> DeserializePreference(string value, string key)
        {
            Dictionary<string,object> desValue = null;
            try
            {
                desValue = JsonConvert
                    .DeserializeObject<Dictionary<string, object>>(value);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                AppAnalytics.TrackException(e,"Failed to parse preference key " + key);
                Log.Error($"Preference {key} value is invalid: {value}");
            }
            catch (System.Exception e)
            {
                AppAnalytics.TrackException(e,"Failed to parse preference key " + key);
                Log.Error($"Preference {key} value is bad: {value}");
            }
            return desValue;
        }
    }
}
