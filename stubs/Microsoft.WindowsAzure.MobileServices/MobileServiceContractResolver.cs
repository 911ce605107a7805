// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServiceContractResolver of the
// mobile-apps client library (not served by NuGet for net10.0).
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// Writes property names in camel case (so Id becomes the "id" system column) unless a
    /// JsonProperty attribute names them, and maps a type to its table name.
    /// </summary>
    public class MobileServiceContractResolver : DefaultContractResolver
    {
        public MobileServiceContractResolver()
        {
            NamingStrategy = new CamelCaseNamingStrategy(false, false);
        }

        /// <summary>
        /// The table name of a type: the Title of its JsonObject attribute when set, else the
        /// type's name.
        /// </summary>
        public virtual string ResolveTableName(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            var jsonObject = type.GetTypeInfo().GetCustomAttribute<JsonObjectAttribute>(true);
            if (jsonObject != null && !string.IsNullOrWhiteSpace(jsonObject.Title))
            {
                return jsonObject.Title;
            }
            return type.Name;
        }
    }
}
