using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.NConfig;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    /// <summary>
    /// Provides constants to configure user-interface elements
    /// in Commissioning Mobile (e.g. all labels/text).
    /// </summary>
    public class ConstantsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<ConstantsController>();

        /// <summary>
        /// Create a new instance of ConstantsController.
        /// </summary>
        /// <param name="app">App that will be used to connect the frontend to the backend.</param>
        public ConstantsController( App app ) : base( app ) { }

        /// <summary>
        /// Get the constants for the user interface.
        /// </summary>
        public void Get()
        {
            // Both values go to the interface in one "constants" message, so labels and the
            // version shown always come from the same response.
            var payload = new
            {
                BehaviorTemplates = BehaviorTemplate.Templates,
                Version = App.Version
            };

            // The "constants" key is the message name the frontend listens for; renaming it on one
            // side only stops the labels and version from arriving.
            App.Respond( "constants", payload );
        }
    }
}
