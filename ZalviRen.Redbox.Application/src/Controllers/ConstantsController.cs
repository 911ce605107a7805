/*
 * Publishes the enumerations and fixed limits needed by the receiver of Respond, all in one
 * response named constants. Most entries turn an enum into a dictionary keyed by each member name
 * passed through LowercaseFirst. The value is the member's integer, or the same converted name for
 * the string variant. Other entries are fixed ranges, configuration values, and dictionaries built
 * elsewhere, such as trigger and effect lengths and text byte limits. The whole object is rebuilt
 * on each Get call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Controllers.WRC;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Enums.NConfig;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Models.ViewModels.nConfig;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using static System.Int32;
using ZalviRen.Utils.Text;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class ConstantsController : BaseController
    {
        public ConstantsController(App app) : base(app)
        {
        }

        /// <summary>
        /// Enum.GetNames yields every member name, and each name is parsed back and converted, so a
        /// member with underlying value 3 maps its converted name to 3. Underlying values must fit
        /// in an int or Convert.ToInt32 throws OverflowException. Two names that convert to the
        /// same key make ToDictionary throw.
        /// </summary>
        public static Dictionary<string, int> EnumToLowerCamelDictionaryWithInts<T>()
        {
            return Enum.GetNames(typeof(T)).ToDictionary(n => n.LowercaseFirst(), n => Convert.ToInt32(Enum.Parse(typeof(T), n)));
        }
        /// <summary>
        /// Keys and values are both the converted member name. Enum.GetValues returns one entry per
        /// member, but members sharing a value print the same name through ToString. Such an enum
        /// would repeat a key and make ToDictionary throw, so enums passed here need distinct
        /// values.
        /// </summary>
        public static Dictionary<string, string> EnumToLowerCamelDictionaryWithStrings<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>().ToDictionary(t => t.ToString().LowercaseFirst(), t => t.ToString().LowercaseFirst());
        }
        
        /// <summary>
        /// Starts with two fixed entries, deviceTriggerLength 7 and identityTriggerLength 4. It
        /// then adds one entry per effect from Effect.GetLengths, keyed by the converted effect
        /// name. Dictionary.Add throws if an effect name converts to either fixed key or to another
        /// effect's key.
        /// </summary>
        public static Dictionary<string, int> TriggerEffectConstantsToLowerCamelDictionaryWithInts()
        {
            var d = new Dictionary<string, int>();
            d.Add("deviceTriggerLength", 7);
            d.Add("identityTriggerLength", 4);
            foreach (var effectLength in Effect.GetLengths())
            {
                var effectName = effectLength.Key.ToString();
                var effectValue = effectLength.Value;
                d.Add(effectName.LowercaseFirst(), effectValue);
            }
            return d;
        }

        public void Get()
        {
            // Enum-backed entries are regenerated on each call, so adding an enum member changes
            // the response without editing this method. The fixed ranges are min/max pairs as
            // written: dim 1 to 100, CCT 7 to 100 in steps of 1. Phase cutting is bounded by the
            // Ten member and by OneHundredTwenty or TwoHundredSeventySeven.
            var constants = new
            {
                airApiVersion = EnumToLowerCamelDictionaryWithInts<AirApiVersion>(),
                applicationAspect = EnumToLowerCamelDictionaryWithInts<ApplicationAspect>(),
                behaviorType = EnumToLowerCamelDictionaryWithStrings<BehaviorType>(),
                switchDimmingAdjustments = EnumToLowerCamelDictionaryWithInts<SwitchDimmingAdjustments>(),
                maintainDimLevel = EnumToLowerCamelDictionaryWithInts<MaintainDimLevel>(),
                microphonics = EnumToLowerCamelDictionaryWithInts<Microphonics>(),
                occupancyBroadcasting = EnumToLowerCamelDictionaryWithInts<OccupancyBroadcasting>(),
                occupancyVacancyOnBy = EnumToLowerCamelDictionaryWithInts<OccupancyVacancyOnBy>(),
                occupancyPirSensitivity = EnumToLowerCamelDictionaryWithInts<OccupancyPirSensitivity>(),
                appVersion = AppVersion,
                environmentName = Configuration.EnvironmentName,
                envflags = EnumToLowerCamelDictionaryWithInts<EnvFlags>(),
                envflag = Configuration.EnvironmentFlag,
                uploadStates = new {
                    state = EnumToLowerCamelDictionaryWithInts<FirmwareUploadState>(),
                    verificationState = EnumToLowerCamelDictionaryWithInts<FirmwareUpdateVerificationState>(),
                    firmwareType = EnumToLowerCamelDictionaryWithInts<RedboxFirmwareType>()
                },
                switchState = EnumToLowerCamelDictionaryWithInts<OnOffUpDown>(),
                uniqueTokenHeader = "deviceKey",
                triggerConstants = TriggerEffectConstantsToLowerCamelDictionaryWithInts(),
                dimThreshold = new { min = 1, max = 100 },
                cctThreshold = new { min = 7, max = 100, step = 1 },
                phaseCutting = new { min = PhaseCutDimmingTrim.Ten, max = PhaseCutDimmingTrim.OneHundredTwenty },
                phaseCutting277 = new { min = PhaseCutDimmingTrim_277.Ten, max = PhaseCutDimmingTrim_277.TwoHundredSeventySeven },
                systemInputMode = EnumToLowerCamelDictionaryWithInts<SystemInputMode>(),
                phaseCuttingDimmingType = EnumToLowerCamelDictionaryWithInts<PhaseCutDimmingType>(),
                userActionType = EnumToLowerCamelDictionaryWithInts<UserActionType>(),
                userAccessType = EnumToLowerCamelDictionaryWithInts<UserAccessType>(),
                red = EnumToLowerCamelDictionaryWithInts<ScanResponseFormat>(),
                noDisabableOutputBehaviorValue = -1,
                stepStatus = EnumToLowerCamelDictionaryWithInts<ProgressState>(),
                nConfigErrorKey = EnumToLowerCamelDictionaryWithStrings<ErrorKey>(),
                progressStatus = EnumToLowerCamelDictionaryWithInts<NConfigProgressKeys>(),
                nConfigProgressErrors = NConfigProgressErrors.NConfigProgressErrorsDictionary,
                progressValues = ProgressName.BehaviorValuesDictionary,
                rfChannelError = EnumToLowerCamelDictionaryWithInts<ErrorReasons>(),
                progressKeys = ProgressName.GroupTaskKeysDictionary,
                networkAddStatuses = new
                {
                    networkAdd = EnumToLowerCamelDictionaryWithInts<GroupNetworkAddStatuses>(),
                    networkRemove = EnumToLowerCamelDictionaryWithInts<GroupNetworkRemoveStatuses>(),
                    networkChannelMigration = EnumToLowerCamelDictionaryWithInts<GroupNetworkChannelMigrationStatuses>()
                },
                networkAddState = EnumToLowerCamelDictionaryWithInts<DeviceNetworkState>(),
                nlightAir4BRfChanneling = EdgeDevicesController.UseAutomaticRfChannel,
                textSizeLimit = TextInputByteLimit.makeDictionary(),
                templateTypes = EnumToLowerCamelDictionaryWithInts<TemplateType>(),
                wrcPasscodeType = EnumToLowerCamelDictionaryWithInts<WRC.GroupsController.PasscodeType>(),
                wrcFirmwareStatus = EnumToLowerCamelDictionaryWithInts<WrcFirmwareStatus>(),
                wrcFirmwareType = EnumToLowerCamelDictionaryWithInts<WrcFirmwareType>(),
                passcodeResult = EnumToLowerCamelDictionaryWithInts<WRC.BaseController.PasscodeResult>(),
                wrcTaskStatus = EnumToLowerCamelDictionaryWithInts<WrcTaskStatus>(),
                redTestType = EnumToLowerCamelDictionaryWithInts<ClsTestType>(),
                redTestResult = EnumToLowerCamelDictionaryWithInts<ClsTestResult>()
            };
            // Sent as a single response under the name constants; nothing is cached, so each call
            // repeats every enum conversion above.
            Respond("constants", constants);
        }
    }
}
