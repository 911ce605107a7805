/*
 * Answers a request for fixed client data by sending the behavior templates and the app version
 * together under the "constants" response name.
 */
#region Using Directives


using ZalviRen.OnRamp.Application.BehaviorProgramming;
using ZalviRen.OnRamp.Application.Interfaces;

#endregion

namespace ZalviRen.OnRamp.Application.Controllers
{
    public class ConstantsController : IController
    {
        private App App { get; set; }

        public ConstantsController(App app)
        {
            App = app;
        }

        public void Get()
        {
            var responseParameters = new
            {
                behaviors = Behavior.Templates,
                version = App.Version
            };
            App.Respond("constants", responseParameters);
        }
    }
}
