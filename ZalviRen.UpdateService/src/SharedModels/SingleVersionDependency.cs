/*
 * Parses one version's entry of a dependencies blob, turning its optional "depends" object into a
 * map from dependency paths to version strings. ComponentDependencies builds one of these per
 * version key and asks CheckSingleDependency whether a current version satisfies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZalviRen.UpdateService.SharedModels {
    /// <summary>
    /// A dependency of a single version
    /// </summary>
    public class SingleVersionDependency {
        private const string DependsToken = "depends";

        private readonly Dictionary<UpdateItem, string> _depends;
        private readonly UpdateItem _item;

        /// <summary>
        /// Create a new single version dependency
        /// </summary>
        public SingleVersionDependency(JObject json, UpdateItem item) {
            if (!item.ContainsScope(UpdateScope.Component)) {
                throw new ArgumentException("Update item must include channel, product, and component");
            }

            _item = item;

            JToken token;
            // Without a "depends" key, _depends stays null, which HasCrossDependency reads as
            // false and CheckSingleDependency reads as no constraint.
            if (!json.TryGetValue(DependsToken, out token)) {
                _depends = null;
                return;
            }

            _depends = new Dictionary<UpdateItem, string>();
            foreach (var keyValuePair in token.ToObject<Dictionary<string, string>>()) {
                // Keys are parsed without a channel segment, so "ns/prod/comp" gives namespace,
                // product and component; two keys that parse to equal items make Add throw.
                var fileItem = UpdateItem.ParseUpdateFromDependencyString(keyValuePair.Key);
                _depends.Add(fileItem, keyValuePair.Value);
            }
        }

        /// <summary>
        /// Check if there are cross dependencies
        /// </summary>
        public bool HasCrossDependency {
            // IsSameCore compares only namespace, product and component, so a key differing from
            // _item in channel or version is not a cross dependency.
            get { return _depends != null && _depends.Keys.ToList().Exists(i => !i.IsSameCore(_item));}
        }

        /// <summary>
        /// Check if the provided version is compatible with the dependency
        /// </summary>
        public bool CheckSingleDependency(Version curVersion) {
            if (_depends == null) {
                return true;
            }
            if (HasCrossDependency) {
                throw new NotSupportedException("Cannot check dependencies with cross-product or cross-component dependencies");
            }

            // Each value is a version that curVersion must reach: value "1.2" fails against 1.1
            // and passes against 1.2, and Version.Parse throws on malformed values.
            foreach (var keyValuePair in _depends) {
                if (Version.Parse(keyValuePair.Value) > curVersion) {
                    return false;
                }
            }
            return true;
        }
    }
}
