using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZalviRen.UpdateService.SharedModels {
    /// <summary>
    /// Represents a full dependencies.json blob
    /// </summary>
    public class Dependencies {
        private readonly JObject _dependenciesJson;
        private readonly Dictionary<string, ComponentDependencies> _dependenciesByComponent;
        private readonly UpdateItem _item;

        /// <summary>
        /// Manifests whose "version" field is above 1.0 are treated as unsupported instead of being
        /// parsed.
        /// </summary>
        private static readonly Version MaxVersion = Version.Parse("1.0");
        private const string VersionToken = "version";

        /// <summary>
        /// Creates the dependencies class 
        /// </summary>
        /// <param name="json"> The JSON blob </param>
        /// <param name="item"> The item calling these dependencies </param>
        public Dependencies(JObject json, UpdateItem item) {
            // An unsupported manifest builds an empty instance, which SupportedVersion reports and
            // ParseDependencies rejects; the item is not checked in that case.
            if (!CheckVersion(json)) {
                _dependenciesJson = null;
                _dependenciesByComponent = null;
                return;
            }

            if (string.IsNullOrEmpty(item.Namespace) || string.IsNullOrEmpty(item.Product)) {
                throw new ArgumentException("UpdateItem must include namespace and product");
            }

            _dependenciesByComponent = new Dictionary<string, ComponentDependencies>();
            // Every top-level key except "version" names a component, and its value must be an
            // object or the cast throws.
            foreach (var keyValuePair in json.ToObject<Dictionary<string, JToken>>()) {
                if (keyValuePair.Key == VersionToken) {
                    continue;
                }

                // The component items have no version, and a component key repeated in the JSON
                // would make Add throw.
                _dependenciesByComponent.Add(keyValuePair.Key, new ComponentDependencies((JObject) keyValuePair.Value,
                    new UpdateItem(item.Namespace, item.Channel, item.Product, keyValuePair.Key)));
            }

            _dependenciesJson = json;
            _item = item;
        }

        /// <summary>
        /// Checks if any of the dependencies have cross dependencies
        /// </summary>
        /// <returns>True if any dependencies are cross dependencies, false otherwise</returns> 
        public bool HasCrossDependency {
            // While the manifest is unsupported the dictionary is null, so reading this throws.
            get { return _dependenciesByComponent.Values.ToList().Exists(d => d.HasCrossDependency); }
        }

        /// <summary>
        /// Checks the version to see if it is supported
        /// </summary>
        private static bool CheckVersion(JObject json) {
            // Check for version
            JToken token;
            if (!json.TryGetValue(VersionToken, out token)) {
                return false;
            }

            // Make sure we can parse token
            string versionStr;
            try {
                // A token that cannot be turned into a string counts as unsupported rather than
                // failing the constructor.
                versionStr = token.ToObject<string>();
            } catch (ArgumentException) {
                return false;
            }

            // Make sure version is parseable
            Version version;
            if (!Version.TryParse(versionStr, out version)) {
                return false;
            }

            // Make sure version is supported
            if (version > MaxVersion) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if this is a supported version
        /// </summary>
        public bool SupportedVersion {
            get { return _dependenciesByComponent != null; }
        }

        /// <summary>
        /// Retrieves the latest supported version of a dependency
        /// </summary>
        public string ParseDependencies(UpdateItem item) {
            if (!item.ContainsScope(UpdateScope.Version)) {
                throw new ArgumentException(
                    "Update item must include channel, product, component, and version");
            }

            if (!SupportedVersion) {
                throw new NotSupportedException("Unsupported dependencies version");
            }

            // Cross dependencies are checked before the component lookup, so one anywhere in the
            // manifest blocks every component.
            if (HasCrossDependency) {
                throw new NotSupportedException("Cannot parse cross dependencies");
            }

            if (!_dependenciesByComponent.ContainsKey(item.Component)) {
                throw new ArgumentException("Missing key from component " + item.Component);
            }

            Version version;
            if (!Version.TryParse(item.Version, out version)) {
                throw new ArgumentException("Invalid version string");
            }

            // Returns null when no newer version is compatible with the current one.
            return _dependenciesByComponent[item.Component].GetLatestCompatibleVersion(version);
        }
    }
}
