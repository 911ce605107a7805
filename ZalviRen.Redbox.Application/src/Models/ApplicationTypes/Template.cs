/*
 * Builds named configuration templates whose payload is kept as a JSON string in RawData.
 * DefaultBehaviorTemplates is filled during static initialization: each entry calls a private
 * builder, and the object overload of FromValues serializes the result with Json.NET before
 * passing it to the string overload. Each builder makes ExpandoObject behaviors through
 * CreateControllerOutputBehavior, replaces their behaviorValues with lists from the definition
 * helpers, and wraps them in a "behaviors" list. Because this runs in a field initializer, an
 * exception thrown by a builder surfaces as a type initialization failure of Template.
 */
using System;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Utils.Logging;
using Newtonsoft.Json;
using System.Dynamic;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    // A configuration setting
    public class Template
    {
        /// <summary>
        /// Declared before DefaultBehaviorTemplates on purpose: static field initializers run in
        /// textual order, so Log is already assigned when FromValues may log while that list is
        /// built.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<Template>();

        /// <summary>
        /// Built once per process, and every caller gets the same list and the same Template
        /// instances, whose properties all have public setters.
        /// </summary>
        public static readonly List<Template> DefaultBehaviorTemplates = new List<Template>
        {
            Template.FromValues("autoOn", "Auto-On", "Lights on with occupancy to last level, off after 10 minutes of no activity. Switch(es) control entire space.", TemplateType.Behaviors, Template.GetAutoOnTemplate()),
            Template.FromValues("partialOn", "Partial-On", "Lights on with occupancy to 50%, off after 10 minutes of no activity.", TemplateType.Behaviors, Template.GetPartialOnTemplate()),
            Template.FromValues("manualOn", "Manual-On", "Lights require switch to turn on to last level, off after 10 minutes of no activity.", TemplateType.Behaviors, Template.GetManualOnTemplate()),
            Template.FromValues("outdoor", "Outdoor", "Lights on/off with photocell (sunrise/sunset). Lights dim to 30% after 7.5min of no activity.", TemplateType.Behaviors, Template.GetOutdoorTemplate())
        };

        public string CloudId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public TemplateType Type { get; set; }

        /// <summary>
        /// Serialized JSON payload; it holds the empty string when serialization in the object
        /// overload failed.
        /// </summary>
        public string RawData { get; set; }

        public static Template FromValues(string id, string name, string description, TemplateType type, object data)
        {
            // Starting from the empty string means a failed serialization still yields a Template
            // instead of throwing.
            var jsonData = string.Empty;
            try
            {
                // Json.NET writes an ExpandoObject as a JSON object keyed by its dynamic member
                // names, e.g.
                // {"behaviors":[{"behaviorType":...,"controllerZones":{"behaviorValues":[...]},"outputZones":{...}}]}.
                jsonData = JsonConvert.SerializeObject(data);
            }
            catch (Exception e)
            {
                Log.Error($"Invalid JSON data: {e}");
            }

            // jsonData is typed string, so overload resolution picks the string overload here
            // rather than calling this method again.
            return FromValues(id, name, description, type, jsonData);
        }

        public static Template FromValues(string id, string name, string description, TemplateType type, string jsonString)
        {
            return new Template
            {
                CloudId = id,
                Name = name,
                Description = description,
                Type = type,
                RawData = jsonString
            };
        }

        /// <summary>
        /// Gives every behavior both zone groups with empty int lists, so a group the caller leaves
        /// alone, such as controllerZones on the switch and daylight behaviors, still serializes as
        /// an empty array.
        /// </summary>
        private static object CreateControllerOutputBehavior(BehaviorType type)
        {
            dynamic behavior = new ExpandoObject();
            behavior.behaviorType = BehaviorTypeConversion.TypeToString(type);

            behavior.controllerZones = new ExpandoObject();
            behavior.controllerZones.behaviorValues = new List<int>();

            behavior.outputZones = new ExpandoObject();
            behavior.outputZones.behaviorValues = new List<int>();

            return behavior;
        }

        /// <summary>
        /// Same shape as CreateControllerOutputBehavior but with one individualZones group instead
        /// of separate controller and output groups.
        /// </summary>
        private static object CreateIndividualBehavior(BehaviorType type)
        {
            dynamic behavior = new ExpandoObject();
            behavior.behaviorType = BehaviorTypeConversion.TypeToString(type);

            behavior.individualZones = new ExpandoObject();
            behavior.individualZones.behaviorValues = new List<int>();

            return behavior;
        }

        /// <summary>
        /// Pairs an occupancy broadcast, using default broadcaster and tracker settings, with
        /// switch control that keeps RememberDimState.
        /// </summary>
        private static object GetAutoOnTemplate()
        {
            dynamic behavior = CreateControllerOutputBehavior(BehaviorType.BroadcastOccupancy);
            behavior.controllerZones.behaviorValues = OccupancyDefinition.Broadcaster.GetValuesFromSettings();
            behavior.outputZones.behaviorValues = OccupancyDefinition.Tracker.GetValuesFromSettings();

            dynamic switchBehavior = CreateControllerOutputBehavior(BehaviorType.SwitchControl);
            switchBehavior.outputZones.behaviorValues = SwitchDefinition.Tracker.GetValuesFromSettings(SwitchDimmingAdjustments.RememberDimState);

            dynamic template = new ExpandoObject();
            template.behaviors = new List<dynamic>
            {
                behavior,
                switchBehavior
            };

            return template;
        }

        private static object GetPartialOnTemplate()
        {
            dynamic behavior = CreateControllerOutputBehavior(BehaviorType.BroadcastOccupancy);
            behavior.controllerZones.behaviorValues = OccupancyDefinition.Broadcaster.GetValuesFromSettings();
            // Differs from Auto-On only here, where the tracker gets
            // OccupancyVacancyOnBy.Occupancy and 50, and in the switch behavior, which uses
            // ForgetDimState.
            behavior.outputZones.behaviorValues = OccupancyDefinition.Tracker.GetValuesFromSettings(OccupancyVacancyOnBy.Occupancy, 50);

            dynamic switchBehavior = CreateControllerOutputBehavior(BehaviorType.SwitchControl);
            switchBehavior.outputZones.behaviorValues = SwitchDefinition.Tracker.GetValuesFromSettings(SwitchDimmingAdjustments.ForgetDimState);

            dynamic template = new ExpandoObject();
            template.behaviors = new List<dynamic>
            {
                behavior,
                switchBehavior
            };

            return template;
        }

        private static object GetManualOnTemplate()
        {
            dynamic behavior = CreateControllerOutputBehavior(BehaviorType.BroadcastOccupancy);
            behavior.controllerZones.behaviorValues = OccupancyDefinition.Broadcaster.GetValuesFromSettings();
            // The tracker is set to OccupancyVacancyOnBy.Switch; the switch behavior below matches
            // Auto-On.
            behavior.outputZones.behaviorValues = OccupancyDefinition.Tracker.GetValuesFromSettings(OccupancyVacancyOnBy.Switch);

            dynamic switchBehavior = CreateControllerOutputBehavior(BehaviorType.SwitchControl);
            switchBehavior.outputZones.behaviorValues = SwitchDefinition.Tracker.GetValuesFromSettings(SwitchDimmingAdjustments.RememberDimState);

            dynamic template = new ExpandoObject();
            template.behaviors = new List<dynamic>
            {
                behavior,
                switchBehavior
            };

            // Of the four default templates, only this one adds deviceFeaturesRequirements, here a
            // list holding "isSwitch".
            template.deviceFeaturesRequirements = new List<string>{"isSwitch"};

            return template;
        }

        private static object GetOutdoorTemplate()
        {
            dynamic behavior = CreateControllerOutputBehavior(BehaviorType.BroadcastOccupancy);
            // The named argument changes only microphonics and leaves every other broadcaster
            // setting at its default.
            behavior.controllerZones.behaviorValues = OccupancyDefinition.Broadcaster.GetValuesFromSettings(_microphonics: MicrophonicsOptions.Disabled);
            // Positional arguments must follow the parameter order of GetValuesFromSettings; the
            // enum values are passed as integer casts.
            behavior.outputZones.behaviorValues = OccupancyDefinition.Tracker.GetValuesFromSettings(OccupancyVacancyOnBy.Occupancy, 100, 30, (TimeDelayNLight)0, (MaintainDimLevel)1, (FadeTime)13, true);

            // Daylighting takes the place of switch control, so this template holds no
            // SwitchControl behavior.
            dynamic daylightBehavior = CreateControllerOutputBehavior(BehaviorType.BroadcastDaylighting);
            daylightBehavior.outputZones.behaviorValues = DaylightDefinition.Tracker.GetValuesFromSettings(0);

            dynamic template = new ExpandoObject();
            template.behaviors = new List<dynamic>
            {
                behavior,
                daylightBehavior
            };

            return template;
        }
    }
}
