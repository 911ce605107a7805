/*
 * Defines the settings screen for each behavior type. The Templates property maps each
 * BehaviorType to a BehaviorTemplate made of a name and rows of controls. Each row pairs a label
 * string with a selector object, and the selector's Type string ("select" or "device") says what
 * kind of input it is. BehaviorValues holds a list of integers for one behavior, together with a
 * broadcast id and a daylight flag.
 */
using System;
using System.Collections.Generic;

namespace ZalviRen.OnRamp.Application.BehaviorProgramming
{
    /// <summary>
    /// Value is the integer code carried by the option; Magnitude is the amount paired with it, in
    /// the Units of the owning NumberSelect. In the time list, for example, Magnitude 7.5 maps to
    /// Value 5.
    /// </summary>
    public class NumberOption
    {
        public NumberOption() { }
        public int Value { get; set; }
        public double Magnitude { get; set; }
    }

    public class TextOption
    {
        public TextOption() { }
        public int Value { get; set; }
        public string Text { get; set; }
    }

    public class NumberSelect
    {
        public NumberSelect() { }
        /// <summary>
        /// NumberSelect and TextSelect both report "select", so Type alone does not separate them;
        /// only NumberSelect carries Units.
        /// </summary>
        public string Type { get { return "select"; } }
        public List<NumberOption> Options { get; set; }
        public int Default { get; set; }
        public string Units { get; set; }
    }

    public class TextSelect
    {
        public TextSelect() { }
        public string Type { get { return "select";  }  }
        public List<TextOption> Options { get; set; }
        public int Default { get; set; }
    }



    public class DeviceSelect
    {
        public DeviceSelect() { }
        public string Type { get { return "device"; } }
        /// <summary>
        /// Unlike the other selectors, this one has no Options list and its Default is always null.
        /// </summary>
        public string Default { get { return null; } }
    }

    public static class Behavior
    {
        /// <summary>
        /// A new dictionary, with new option lists, is built on every get. Changes made to a
        /// returned template do not carry over to the next read, and each read rebuilds the 101 dim
        /// options.
        /// </summary>
        public static Dictionary<BehaviorType, BehaviorTemplate> Templates
        {
            get
            {
                // The codes are not contiguous: 1 to 10 run in order, then Magnitude 30 jumps to
                // Value 20. Occupancy and Dimming share this one list instance within a single
                // get, so changing it through one template changes the other.
                var timeOptions = new List<NumberOption>
                {
                    new NumberOption { Magnitude = 30, Value = 20},
                    new NumberOption { Magnitude = 20, Value = 10},
                    new NumberOption { Magnitude = 17.5, Value = 9},
                    new NumberOption { Magnitude = 15, Value = 8},
                    new NumberOption { Magnitude = 12, Value = 7},
                    new NumberOption { Magnitude = 10, Value = 6},
                    new NumberOption { Magnitude = 7.5, Value = 5},
                    new NumberOption { Magnitude = 5, Value = 4},
                    new NumberOption { Magnitude = 2.5, Value = 3},
                    new NumberOption { Magnitude = .5, Value = 2},
                    new NumberOption { Magnitude = .25, Value = 1},
                };

                var dimOptions = new List<TextOption>();
                // This loop yields 101 entries. When i is 101, the entry is "Previous Dim Level"
                // with Value 0. The rest run from "100%" with Value 100 down to "1%" with Value 1.
                for (int i = 101; i >= 1; i--)
                {
                    dimOptions.Add(new TextOption { Text = i == 101 ? "Previous Dim Level" : i + "%", Value = i == 101 ? 0 : i});
                }
                
                // Each Controls list holds rows, and each row is a list of a label followed by its
                // selector. Dimming has two rows; every other template has one.
                return new Dictionary<BehaviorType, BehaviorTemplate>
                {
                    {BehaviorType.DaylightHarvesting, new BehaviorTemplate("Daylight harvesting", new List<object>{new List<object>{"Daylight harvesting by", new DeviceSelect()} } )},
                    {BehaviorType.OnBy, new BehaviorTemplate("OnBy", new List<object>{new List<object>{"On by", new TextSelect
                        {
                            Options = new List<TextOption> {new TextOption{ Text="Occupancy (auto-on)", Value=0}, new TextOption{Text="Switch (manual-on)", Value=1} },
                            Default=0
                        } } } )},
                    {BehaviorType.Occupancy, new BehaviorTemplate("Occupancy", new List<object>{new List<object>{"Off after", new NumberSelect{Units="min",  Options = timeOptions, Default = 6} } } )},
                    {BehaviorType.Dimming, new BehaviorTemplate("Dimming", new List<object>{new List<object>{"Turn on to", new TextSelect{ Options = dimOptions, Default = 100} }, new List<object>{"Dim after", new NumberSelect{Units="min",  Options = timeOptions, Default = 5}} })},
                                         {BehaviorType.Microphonics, new BehaviorTemplate("Microphonics", new List<object>{new List<object>{"Dual tech sensitivity", new TextSelect
                        {
                            Options = new List<TextOption> {new TextOption{ Text="normal", Value=2}, new TextOption{Text="medium", Value=3}, new TextOption { Text = "low", Value = 4}, new TextOption { Text="disabled", Value=1} },
                            Default=2
                        } } } )},
                };
            }
        }
    }

    public class BehaviorValues
    {
        public BehaviorValues()
        {
            // Values starts empty rather than null, so callers can add to it at once.
            Values = new List<int>();
        }
        public List<int> Values { get; set; }
        public String BroadcastId { get; set; }
        public bool isDaylightEnabled { get; set; }
    }
}
