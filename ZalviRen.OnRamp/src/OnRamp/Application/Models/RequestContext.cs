/*
 * Describes one call requested by the web view: the controller instance, the reflected method and
 * the argument array that App.ProcessAsync passes to MethodInfo.Invoke.
 */
using System;
using System.Reflection;

using ZalviRen.OnRamp.Application.Interfaces;

namespace ZalviRen.OnRamp.Application.Models
{
    public class RequestContext
    {

        #region Public Properties

        public IController Controller { get; set; }

        public MethodInfo Action { get; set; }

        public object[] Parameters { get; set; }

        public string FullControllerName
        {
            get
            {
                // Returns the short type name without its namespace; throws if Controller is null.
                return Controller.GetType().Name;
            }
        }

        public string ActionName
        {
            get
            {
                return Action.Name;
            }
        }


        #endregion Public Properties
    }
}
