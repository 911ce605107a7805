/*
 * Turns an incoming JSON array of the form [controller, action, parameters] into a RequestContext
 * that holds a controller instance, the action method and its arguments. The controller is looked
 * up through the App by its name with "Controller" appended, the action by its method name, and
 * the arguments by matching parameter names against the keys of the parameters object. Writing is
 * not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using ZalviRen.OnRamp.Application.Controllers;
using ZalviRen.OnRamp.Application.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalviRen.OnRamp.Application.Converters
{
    public class RequestContextConverter : JsonConverter
    {
        public App App { get; set; }

        public RequestContextConverter(App app)
        {
            App = app;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(RequestContext) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var context = JArray.Load(reader);
            var controllerName = context[0].Value<string>();
            var actionName = context[1].Value<string>();
            var actualParams = context[2].Value<JObject>();

            var requestContext = new RequestContext();
            // For example, ["zones", "Get", {...}] asks App.GetController for "zonesController".
            requestContext.Controller = App.GetController(controllerName + "Controller");
            // Only public instance methods declared on the controller class itself qualify; First
            // throws if none has this name, and for overloads it takes the first match returned.
            requestContext.Action = requestContext.Controller.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).First(m => m.Name == actionName);
            requestContext.Parameters = DeserializeParameters(actualParams, requestContext.Action.GetParameters()).ToArray();
            return requestContext;
        }

        /// <summary>
        /// A parameter missing from the request yields nothing, so the array can be shorter than
        /// the method's parameter list.
        /// </summary>
        private static IEnumerable<object> DeserializeParameters(IDictionary<string, JToken> actualParams, System.Reflection.ParameterInfo[] expectedParams)
        {
            // A fresh serializer has default settings, so converters registered on the outer
            // serializer are not used here.
            var serializer = new JsonSerializer();
            foreach (var param in expectedParams)
            {
                JToken value;
                if (actualParams.TryGetValue(param.Name, out value))
                {
                    var jr = new JTokenReader(value);
                    var obj = serializer.Deserialize(jr, param.ParameterType);
                    yield return obj;
                }
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
