/*
 * Stores user and app settings in Xamarin.Essentials Preferences and sends the current preferences
 * back through PreferencesHelper.Respond. Simple typed values are written directly under their
 * key. Profile and General settings are instead kept as one JSON dictionary per preference key.
 * SaveDynamic reads that dictionary, decrypting it when the key is listed in
 * KeysRequiringEncryption, replaces one entry, then serializes and re-encrypts it before writing
 * it back. Every save ends by responding with the preferences as they are now stored.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Xamarin.Essentials;

using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application.Controllers.Common
{
    public class PreferencesController : CommonBaseController
    {
        private static readonly ILog Log = LogProvider.For<PreferencesController>();

        public PreferencesController(App app) : base(app) { }

        public void StoreBoolPreference(string key, bool value)
        {
            Preferences.Set(key, value);
        }

        public void StoreIntPreference(string key, int value)
        {
            Preferences.Set(key, value);
        }

        public void StoreStringPreference(string key, string value)
        {
            Preferences.Set(key, value);
        }

        public async Task Get()
        {
            await PreferencesHelper.Respond(App).ConfigureAwait(false);
        }

        // Maintains all other records in the preference 
        // JSON object so other user/app settings stay put
        private async Task    SaveDynamic(string preferenceKey,
                                          string key,
                                          dynamic dynamicObject)
        {
            // If this key is one of the encrypted strings
            var preferenceValueNeedsEncrypting = PreferencesHelper.KeysRequiringEncryption.Contains(preferenceKey);

            // A missing preference reads as an empty string, and decryption is skipped for an
            // empty value.
            var dynamicExistingString = Preferences.Get(preferenceKey, "");

            // If we need it decrypted, decode it and deal with it in plain text
            if (preferenceValueNeedsEncrypting && dynamicExistingString.Length > 0)
                dynamicExistingString = await PreferencesHelper.Decrypt(dynamicExistingString).ConfigureAwait(false);

            try
            {
                // Empty input deserializes to null, which the next check turns into an empty
                // dictionary.
                var dynamicExistingObject = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(dynamicExistingString);

                if (dynamicExistingObject == null)
                    dynamicExistingObject = new Dictionary<string, dynamic>();

                // Only this entry is added or overwritten. For example, {"a":1} saved with key "b"
                // and value true becomes {"a":1,"b":true}.
                dynamicExistingObject[key] = dynamicObject;

                string toSaveData = JsonConvert.SerializeObject(dynamicExistingObject);

                // Now put it back into preferences
                if (preferenceValueNeedsEncrypting)
                    toSaveData = await PreferencesHelper.Encrypt(toSaveData).ConfigureAwait(false);

                // Reached only when parsing and encryption succeeded, so a failure leaves the
                // stored value unchanged.
                Preferences.Set(preferenceKey, toSaveData);
            }
            catch (JsonException jsonException)
            {
                AppAnalytics.TrackException(jsonException, "Failed to parse preferences " + preferenceKey);
                Log.Error($"Preferences/{preferenceKey} JSON error: {jsonException}");
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, "Failed to parse preferences " + preferenceKey);
                Log.Error($"Preferences/{preferenceKey} error: {e}");
            }

            // Runs after both success and a caught failure, so the client always receives the
            // current stored preferences.
            await PreferencesHelper.Respond(App).ConfigureAwait(false);
        }

        public async Task SaveProfile(string userId, object profile)
        {
            // Profiles are kept in the "Profile" dictionary, one entry per user id.
            await SaveDynamic(preferenceKey: "Profile", key: userId, dynamicObject: profile).ConfigureAwait(false);
        }

        public async Task SaveGeneral(string key, object settings)
        {
            await SaveDynamic(preferenceKey: "General", key: key, dynamicObject: settings).ConfigureAwait(false);
        }
    }
}
