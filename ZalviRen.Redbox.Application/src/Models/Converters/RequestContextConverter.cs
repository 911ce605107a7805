/*
 * Turns a JSON array shaped as [controllerName, actionName, {paramName: value}] into a
 * RequestContext holding a controller instance, one of its methods and the argument values. The
 * controller is fetched from the App given to the constructor, and the method is found by
 * reflection. Each argument is deserialized by the same serializer to the method's declared
 * parameter type. Writing is not supported.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class RequestContextConverter : JsonConverter
    {
        /// <summary>
        /// This is the source of controller instances used by ReadJson.
        /// </summary>
        public
        App
        App
        { get; set; }

        public
        RequestContextConverter
        (App app)
        {
            App = app;
        }

        public override
        bool
        CanConvert
        (System.Type objectType)
        {
            return typeof(RequestContext) == objectType;
        }

        public override
        object
        ReadJson
        (Newtonsoft.Json.JsonReader reader
        , System.Type              objectType
        , object                   existingValue
        , JsonSerializer           serializer
        )
        {
            var array = JArray.Load(reader);

            // The positions are fixed: name at index 0, action at index 1, parameter object at
            // index 2.
            var controllerName = array[0].Value<string>();
            var actionName = array[1].Value<string>();
            var parameters = array[2].Value<JObject>();

            var result = new RequestContext();

            // The suffix is appended here, so "Zone" in the JSON looks up "ZoneController".
            result.Controller = App.GetController(controllerName + "Controller");

            // GetRuntimeMethods also returns non-public members, hence the IsPublic filter.
            // IsSpecialName excludes property accessors and operators. If overloads share the
            // name, the first one listed is taken. If nothing matches, First throws
            // InvalidOperationException.
            result.Action
                = result
                    .Controller
                    .GetType()
                    .GetRuntimeMethods()
                    .First(m => m.Name == actionName
                             && m.IsPublic
                             && !m.IsSpecialName
                             && m.DeclaringType != typeof(object));

            result.Parameters
                = DeserializeParameters(parameters, result.Action.GetParameters(), serializer)
                    .ToArray();

            return result;
        }

        /// <summary>
        /// Values are yielded in declared-parameter order, and extra JSON keys are ignored. A
        /// parameter missing from the JSON is skipped rather than given a placeholder, so the
        /// resulting array is shorter and later values move up one position. The sequence is lazy
        /// and is forced by ToArray in ReadJson.
        /// </summary>
        private
        static
        IEnumerable<object>
        DeserializeParameters
        ( IDictionary<string, JToken> actualParams
        , ParameterInfo[]             expectedParams
        , JsonSerializer              serializer
        )
        {
            foreach (var parameterInfo in expectedParams)
            {
                if (actualParams.TryGetValue(parameterInfo.Name, out var paramValue))
                {
                    // Reading from the already loaded token through the given serializer means any
                    // converters registered on it, such as the id converters, also apply to
                    // arguments.
                    var paramReader = new JTokenReader(paramValue);
                    var deserialized = serializer.Deserialize(paramReader, parameterInfo.ParameterType);
                    yield return deserialized;
                }
            }
        }

        public override
        void
        WriteJson
        ( JsonWriter     writer
        , object         value
        , JsonSerializer serializer
        )
        {
            throw new System.NotSupportedException();
        }
    }
}
