/*
 * Forwards each reported error message and stack trace unchanged to the App's JavaScript exception
 * log, using the App given at construction.
 */
namespace ZalviRen.OnRamp.Application.Controllers
{
    public class ApplicationController : Interfaces.IController
    {
        private App App { get; set; }

        public ApplicationController(App app)
        {
            App = app;
        }

        public void ReportError(string errorMessage, string stackTrace)
        {
            App.LogJavascriptException(errorMessage, stackTrace);
        }
    }
}
