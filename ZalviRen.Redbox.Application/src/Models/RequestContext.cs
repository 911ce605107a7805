/*
 * Carries the controller, the reflected action method and the argument array for one request; the
 * two name properties throw if Controller or Action is unset.
 */
using ZalviRen.Redbox.Application.Interfaces;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models
{
    public class RequestContext
    {
        public IController Controller { get; set; }

        public MethodInfo Action { get; set; }

        public object[] Parameters { get; set; }

        public string FullControllerName => Controller.GetType().Name;

        public string ActionName => Action.Name;
    }
}
