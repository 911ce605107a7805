/*
 * Pairs a behavior name with its controls. The name-only constructor fills Controls with a single
 * item, the name string itself, instead of the label-and-selector rows built by
 * Behavior.Templates.
 */
using System.Collections.Generic;

namespace ZalviRen.OnRamp.Application.BehaviorProgramming
{
    public class BehaviorTemplate
    {
        public BehaviorTemplate(string name, List<object> controls)
        {
            Name = name;
            Controls = controls;
        }

        public BehaviorTemplate(string name)
        {
            Name = name;
            Controls = new List<object>() { name };
        }

        public string Name { get; set; }
        public List<object> Controls { get; set; }
    }
}
