using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZalviRen.UpdateService.SharedModels {
    /// <summary>
    /// Represents a dependencies blob for a component
    /// </summary>
    public class ComponentDependencies {
        private readonly Dictionary<string, SingleVersionDependency> _dependenciesByVersion;
        private readonly UpdateItem _item;

        /// <summary>
        /// Creates a component dependencies instance
        /// </summary>
        /// <param name="json"> The JSON blob </param>
        /// <param name="item"> The item calling this -- i.e. what are these the dependencies of </param>
        public ComponentDependencies(JObject json, UpdateItem item) {
            // Needs channel, product and component; the Dependencies constructor supplies these
            // from its own item.
            if (!item.ContainsScope(UpdateScope.Component)) {
                throw new ArgumentException("Update item must include channel, product, and component");
            }

            _dependenciesByVersion = new Dictionary<string, SingleVersionDependency>();
            foreach (var keyValuePair in json.ToObject<Dictionary<string, JToken>>()) {
                // Keys are version strings and each value must be an object; a non-numeric key
                // only fails later, when versions are sorted.
                _dependenciesByVersion.Add(keyValuePair.Key, new SingleVersionDependency((JObject) keyValuePair.Value, item));
            }

            _item = item;
        }

        /// <summary>
        /// Check if the dependencies are cross component or cross core dependencies
        /// </summary>
        /// <returns>True if there is any cross component or cross core dependency, false otherwise</returns>
        public bool HasCrossDependency {
            get { return _dependenciesByVersion.Values.ToList().Exists(d => d.HasCrossDependency);  }
        }

        /// <summary>
        /// Get the latest compatible version given the provided current version
        /// </summary>
        public string GetLatestCompatibleVersion(Version curVersion) {
            if (HasCrossDependency) {
                throw new NotSupportedException("Cannot check cross dependencies");
            }

            var keys = _dependenciesByVersion.Keys.ToList();
            // The sort is newest first, so the first compatible key found is the newest one.
            keys.Sort((v1, v2) => Version.Parse(v2).CompareTo(Version.Parse(v1)));

            foreach (var key in keys) {
                // Once keys are no newer than the current version nothing later can be an upgrade,
                // so the loop stops.
                if (Version.Parse(key) <= curVersion) {
                    break;
                }

                if (_dependenciesByVersion[key].CheckSingleDependency(curVersion)) {
                    return key;
                }
            }
            return null;
        }
    }
}
