using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Enums.NConfig;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    /// <summary>
    /// Base controller for NConfig. Controller must inherit from this class. Contains common methods and properties
    /// </summary> 
    public abstract class BaseController : CommonBaseController
    {
        /// <summary>
        /// A logger to be used by all classes that inherited from this controller
        /// </summary>
        private static readonly ILog Log = LogProvider.For<BaseController>();
        protected const string NConfigRoutePrefix = "nconfig.";
        /// <summary>
        /// Used until a pin is set; shared across all NConfig controllers through the static field
        /// below.
        /// </summary>
        private const string DefaultPinCode = "0";
        protected static string CurrentPinCode = DefaultPinCode;

        /// <inheritdoc />
        protected BaseController(App app) : base(app)
        {
        }

        /// <summary>
        /// Send back to Javascript an object with mutated data
        /// </summary>
        /// <param name="responseRoute">Route to javascript</param>
        protected void Respond(string responseRoute, object value)
        {
            // Every NConfig route is prefixed, so "notify" is sent as "nconfig.notify".
            string fullJavaScriptRoute = NConfigRoutePrefix + responseRoute;
            App.Respond(fullJavaScriptRoute, value);
        }

/// <summary>
/// Sends error key to javascript. This error is used to notify user
/// </summary>
/// <param name="errorKey">error key, which is defining the error</param>
        protected void NotifyError(ErrorKey errorKey)
        {
            // The key is sent as its enum name text, so renaming an ErrorKey member changes what
            // the screen receives.
            Respond($"notify", new { errorKey = errorKey.ToString() });
        }

        protected void RespondAccessPointsFree()
        {
        }

        internal DeviceId GetDeviceId(Guid accessPointId)
        {
            // Throws KeyNotFoundException when the access point has no mapped id; callers must
            // only pass ids already added.
            return AccessPointNlightIds[accessPointId];
        }

        private Dictionary<Guid, DeviceId> AccessPointNlightIds { get; set; } = new Dictionary<Guid, DeviceId>();
    }
}
