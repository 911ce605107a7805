/*
 * Hands actions to an assignable Invoker delegate and drops them while it is null.
 */
using System;

namespace ZalviRen.Redbox.Application
{
    public class InvokeHelper
    {
        public static Action<Action> Invoker;

        public static void Invoke(Action action)
        {
            Invoker?.Invoke(action);
        }
    }
}
