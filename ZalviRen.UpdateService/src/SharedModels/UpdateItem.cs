using System;
using System.Text;
using System.IO;

namespace ZalviRen.UpdateService.SharedModels {
    /// <summary>
    /// Represents a path to an update. Path format is Namespace/Channel/Product/Component/Version/File
    /// </summary>
    public class UpdateItem {
        public const string Seperator = "/";
        private readonly string _namespace;
        private readonly string _channel;
        private readonly string _product;
        private readonly string _component;
        private readonly string _version;
        private readonly string _file;

        /// <summary>
        /// Create a new <see cref="UpdateItem"/>
        /// </summary>
        /// <param name="namespace">Namespace to include. Required.</param>
        /// <param name="channel">Channel to include. Optional.</param>
        /// <param name="product">Product to include. Optional.</param>
        /// <param name="component">Component to include. Optional.</param>
        /// <param name="version">Version to include, if this is a specific version. Optional.</param>
        /// <param name="file">File to include, if this is a specific file. Optional.</param>
        public UpdateItem(string @namespace, string channel = null, string product = null, string component = null,
            string version = null,
            string file = null) {
            if (string.IsNullOrEmpty(@namespace)) {
                throw new ArgumentException("Namespace cannot be null or empty.");
            }

            _namespace = @namespace;
            _channel = channel;
            _product = product;
            _component = component;
            _version = version;
            _file = file;
        }

        /// <summary>
        /// Associated namespace with the update
        /// </summary>
        public string Namespace {
            get { return _namespace; }
        }

        /// <summary>
        /// Associated channel with the update
        /// </summary>
        public string Channel {
            get { return _channel; }
        }

        /// <summary>
        /// Product associated with the update
        /// </summary>
        public string Product {
            get { return _product; }
        }

        /// <summary>
        /// Component associated with the update
        /// </summary>
        public string Component {
            get { return _component; }
        }

        /// <summary>
        /// Version associated with the update
        /// </summary>
        public string Version {
            get { return _version; }
        }

        /// <summary>
        /// File associated with the update
        /// </summary>
        public string File {
            get { return _file; }
        }

        /// <summary>
        /// Gets the full update path, based on the defined scope
        /// </summary>
        public string UpdatePath {
            get { return GetPathToScope(Scope); }
        }

        /// <summary>
        /// Gets the scope associated with this item
        /// </summary>
        public UpdateScope Scope {
            // Scope is the deepest level reached before the first null field; anything after a gap
            // is ignored, so a set Product with a null Channel still gives Namespace.
            get {
                // The constructor rejects a null namespace, so this branch is only a guard.
                if (Namespace == null)
                    throw new UpdateFileException("No namespace defined");

                if (Channel != null) {
                    if (Product != null) {
                        if (Component != null) {
                            if (Version != null) {
                                return File != null ? UpdateScope.File : UpdateScope.Version;
                            }
                            return UpdateScope.Component;
                        }
                        return UpdateScope.Product;
                    }
                    return UpdateScope.Channel;
                }
                return UpdateScope.Namespace;
            }
        }

        /// <summary>
        /// Check if a scope is valid for this item
        /// </summary>
        /// <returns>True if item includes the required scope, false otherwise.</returns>
        public bool ContainsScope(UpdateScope scope) {
            // Each level needs every level above it set, matching how Scope and GetPathToScope
            // walk the path from the top.
            switch (scope) {
                case UpdateScope.Namespace:
                    return Namespace != null;
                case UpdateScope.Channel:
                    return Namespace != null && Channel != null;
                case UpdateScope.Product:
                    return Namespace != null && Channel != null && Product != null;
                case UpdateScope.Component:
                    return Namespace != null && Channel != null && Product != null && Component != null;
                case UpdateScope.Version:
                    return Namespace != null && Channel != null && Product != null && Component != null &&
                           Version != null;
                case UpdateScope.File:
                    return Namespace != null && Channel != null && Product != null && Component != null &&
                           Version != null && File != null;
                default:
                    throw new UpdateFileException("Unable to check unknown scope");
            }
        }

        /// <summary>
        /// Check if this instance is the same as another instance
        /// </summary>
        public bool Equals(UpdateItem other) {
            if (other == null) {
                return false;
            }
            // Every field is compared, so two items that differ only after a null gap stay
            // distinct.
            return Namespace == other.Namespace && Channel == other.Channel && Product == other.Product &&
                   Component == other.Component && Version == other.Version && File == other.File;
        }

        /// <summary>
        /// Gets a unique hashcode for this item
        /// </summary>
        public override int GetHashCode() {
            // XOR of the parts is order-free, so items with the same values in different fields
            // hash alike; it also mixes in fields below a null gap, which Equals compares too.
            var hash = Namespace.GetHashCode();
            if (Channel != null) {
                hash ^= Channel.GetHashCode();
            }
            if (Product != null) {
                hash ^= Product.GetHashCode();
            }
            if (Component != null) {
                hash ^= Component.GetHashCode();
            }
            if (Version != null) {
                hash ^= Version.GetHashCode();
            }
            if (File != null) {
                hash ^= File.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// <para>
        /// Parses a path up to the file level and intentionally skips channel
        /// </para> <para>
        /// NOTE: This is a shortcut and should only be used for dependencies
        /// </para>
        /// </summary>
        public static UpdateItem ParseUpdateFromDependencyString(string s) {
            return ParseUpdateFromString(s, true);
        }

        /// <summary>
        /// Parses a path up to the file level
        /// </summary>
        public static UpdateItem ParseUpdateFromString(string s) {
            return ParseUpdateFromString(s, false);
        }

        private static UpdateItem ParseUpdateFromString(string s, bool skipChannel) {
            if (string.IsNullOrEmpty(s)) {
                throw new UpdateFileException("Cannot parse empty or null string");
            }

            // Split on the separator keeps empty segments, so "a//b" gives three parts and "b"
            // lands in the third slot, not the second.
            var split = s.Split(Convert.ToChar(Seperator));

            string @namespace = null;
            string channel = null;
            string product = null;
            string component = null;
            string version = null;
            string file = null;
            for (var i = 0; i < split.Length; i++) {
                // An empty segment leaves its field null but still uses up its index, so a leading
                // or doubled separator shifts later parts into deeper slots.
                if (string.IsNullOrEmpty(split[i])) {
                    continue;
                }

                // Dependency strings have no channel, so indexes move down by one:
                // "ns/prod/comp/1.2/f.zip" gives product "prod" and version "1.2".
                if (skipChannel) {
                    switch (i) {
                        case 0:
                            @namespace = split[i];
                            break;
                        case 1:
                            product = split[i];
                            break;
                        case 2:
                            component = split[i];
                            break;
                        case 3:
                            version = split[i];
                            break;
                        case 4:
                            file = split[i];
                            break;
                        default:
                            // More than five segments (or six without skipChannel) fail here; a
                            // trailing separator only adds an empty segment, which was skipped
                            // above.
                            throw new UpdateFileException("Unknown Update Path Format");
                    }
                } else {
                    switch (i) {
                        case 0:
                            @namespace = split[i];
                            break;
                        case 1:
                            channel = split[i];
                            break;
                        case 2:
                            product = split[i];
                            break;
                        case 3:
                            component = split[i];
                            break;
                        case 4:
                            version = split[i];
                            break;
                        case 5:
                            file = split[i];
                            break;
                        default:
                            throw new UpdateFileException("Unknown Update Path Format");
                    }
                }
            }
            // An empty or all-separator input reaches here with a null namespace, and the
            // constructor then throws ArgumentException rather than UpdateFileException.
            return new UpdateItem(@namespace, channel, product, component, version, file);
        }

        /// <summary>
        /// Gets the relative path up to the defined scope
        /// </summary>
        public string GetPathToScope(UpdateScope scope) {
            // Each level joins the path of the level above with its own value, e.g. Product scope
            // gives "ns/chan/prod"; a null value at the asked level joins as an empty string.
            switch (scope) {
                case UpdateScope.Namespace:
                    return Namespace;
                case UpdateScope.Channel:
                    return string.Join(Seperator, GetPathToScope(UpdateScope.Namespace), Channel);
                case UpdateScope.Product:
                    return string.Join(Seperator, GetPathToScope(UpdateScope.Channel), Product);
                case UpdateScope.Component:
                    return string.Join(Seperator, GetPathToScope(UpdateScope.Product), Component);
                case UpdateScope.Version:
                    return string.Join(Seperator, GetPathToScope(UpdateScope.Component), Version);
                case UpdateScope.File:
                    return string.Join(Seperator, GetPathToScope(UpdateScope.Version), File);
                default:
                    throw new UpdateFileException("Unable to determine path for unknown scope");
            }
        }

        /// <summary>
        /// Gets the value defined within a specific scope
        /// </summary>
        public string GetPathInScope(UpdateScope scope) {
            switch (scope) {
                case UpdateScope.Namespace:
                    return Namespace;
                case UpdateScope.Channel:
                    return Channel;
                case UpdateScope.Product:
                    return Product;
                case UpdateScope.Component:
                    return Component;
                case UpdateScope.Version:
                    return Version;
                case UpdateScope.File:
                    return File;
                default:
                    throw new UpdateFileException("Unable to determine path for unknown scope");
            }
        }

        /// <summary>
        /// Determines if this item shares namespace, product and component with another item.
        /// </summary>
        /// <param name="other">Item to compare to</param>
        /// <returns>True if items share the same core, false otherwise.</returns>
        public bool IsSameCore(UpdateItem other) {
            // Channel is left out so that items parsed from dependency strings, which have no
            // channel, can match items that carry one.
            return other.Namespace == Namespace && other.Product == Product && other.Component == Component;
        }

        /// <summary>
        /// Asserts that this version is newer than the other version
        /// </summary>
        /// <param name="other">Other version to compare</param>
        /// <returns>True if this version is newer than the other version</returns>
        public bool IsNewerThan(UpdateItem other) {
            // A missing version on either side is never newer, so the comparison is not symmetric
            // with respect to missing values.
            if (other == null || string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(other.Version)) {
                return false;
            }

            System.Version thisVersion;
            System.Version otherVersion;
            // Both must parse as System.Version; if either does not, both fall back to the
            // weighted character sum below.
            if (System.Version.TryParse(Version, out thisVersion) && System.Version.TryParse(other.Version, out otherVersion)) {
                return thisVersion > otherVersion;
            }

            // Each character is weighted by its distance from the end: "ab" gives 97*2 + 98*1 =
            // 292.
            var thisSum = CHEAT_CALC_SUM(Version);
            var otherSum = CHEAT_CALC_SUM(other.Version);
            return thisSum > otherSum;
        }

        private int CHEAT_CALC_SUM(string str) {
            var sum = 0;
            for (var i = 0; i < str.Length; i++) {
                sum += (int) str[i] * (str.Length - i);
            }
            return sum;
        }

        public override string ToString() {
            // Unlike UpdatePath, this appends every non-null field with a trailing separator after
            // each one except File, so a Channel-scope item prints as "ns/chan/".
            var sb = new StringBuilder(Namespace + Seperator);
            if (Channel != null) {
                sb.Append(Channel);
                sb.Append(Seperator);
            }
            if (Product != null) {
                sb.Append(Product);
                sb.Append(Seperator);
            }
            if (Component != null) {
                sb.Append(Component);
                sb.Append(Seperator);
            }
            if (Version != null) {
                sb.Append(Version);
                sb.Append(Seperator);
            }
            if (File != null) {
                sb.Append(File);
            }
            return sb.ToString();
        }
    }
}
