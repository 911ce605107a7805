/*
 * Defines per-BehaviorType templates, each a name plus a list of labeled selector controls. It
 * also defines the option and selector types those controls use and a holder for chosen values.
 * The static Templates property assembles the daylighting and occupancy templates from option
 * lists it builds on each read. Selectors expose a fixed Type string and a Default, and option
 * entries pair an int Value with a displayed number or text.
 */
using ZalviRen.nLight.Ids;
using System;
using System.Collections.Generic;
using ZalviRen.nLight;

namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    public class BehaviorTemplate
    {
        /// <summary>
        /// Stores the given list reference as is, so later changes the caller makes to that list
        /// show up in Controls.
        /// </summary>
        public BehaviorTemplate(string name, List<object> controls)
        {
            Name = name;
            Controls = controls;
        }

        /// <summary>
        /// Controls then holds only the name string and no selector rows.
        /// </summary>
        public BehaviorTemplate(string name)
        {
            Name = name;
            Controls = new List<object>
            {
                name
            };
        }

        public string Name { get; set; }
        public List<object> Controls { get; set; }

        /// <summary>
        /// Builds new option lists, selectors and dictionary on every read, so edits to a returned
        /// template are not seen by later reads. Only the BroadcastDaylighting and
        /// BroadcastOccupancy keys exist, and indexing any other type throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<BehaviorType, BehaviorTemplate> Templates
        {
            get
            {
                // Entries run from largest Magnitude to smallest, and Value is a code rather than
                // the magnitude: 17.5 maps to 9 and 30 to 20. The "Off after" row shows these in
                // minutes, and its Default of 6 equals the Value of the 10 entry.
                List<NumberOption> BrightnessOptions = new List<NumberOption>();
                BrightnessOptions.Add(new NumberOption() { Magnitude = 30, Value = 20 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 20, Value = 10 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 17.5, Value = 9 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 15, Value = 8 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 12, Value = 7 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 10, Value = 6 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 7.5, Value = 5 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 5, Value = 4 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 2.5, Value = 3 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 0.5, Value = 2 });
                BrightnessOptions.Add(new NumberOption() { Magnitude = 0.25, Value = 1 });

                List<TextOption> DimLevelOptions = new List<TextOption>();
                // Yields 101 entries. For i = 101 it adds "Previous Dim Level" with Value 0, then
                // "100%" down to "1%" with Value equal to the percentage, so Default 100 equals
                // the "100%" entry.
                for (int i = 101; i >= 1; i--)
                {
                    DimLevelOptions.Add(new TextOption() { Text = i == 101 ? "Previous Dim Level" : i.ToString() + "%", Value = i == 101 ? 0 : i });
                }

                // Each template's Controls holds one row per value, a label followed by its selector;
                // the occupancy rows follow the tracker values of BehaviorDefinitions.Occupancy.
                Dictionary<BehaviorType, BehaviorTemplate> templates = new Dictionary<BehaviorType, BehaviorTemplate>
                {
                    { BehaviorType.BroadcastDaylighting, new BehaviorTemplate("Daylight harvesting", new List<object> { new List<object> { "Daylight harvesting by", new DeviceSelect() } }) },
                    { BehaviorType.BroadcastOccupancy, new BehaviorTemplate("Occupancy", new List<object>
                        {
                            new List<object> { "On by", new TextSelect
                            {
                                Options = new List<TextOption> { new TextOption { Text = "Occupancy (auto-on)", Value = 0 }, new TextOption { Text = "Switch (manual-on)", Value = 1 } },
                                Default = 0
                            } },
                            new List<object> { "Turn on to", new TextSelect { Options = DimLevelOptions, Default = 100 } },
                            new List<object> { "Off after", new NumberSelect { Units = "min", Options = BrightnessOptions, Default = 6 } }
                        }) }
                };
                return templates;
            }
        }
    }
    public class NumberOption
    {
        public NumberOption()
        {
        }

        public int Value { get; set; }
        public double Magnitude { get; set; }
    }

    public class TextOption
    {
        public TextOption()
        {
        }

        public int Value { get; set; }
        public string Text { get; set; }
    }

    public class NumberSelect
    {
        public NumberSelect()
        {
        }

        /// <summary>
        /// Read-only and the same string as TextSelect, while DeviceSelect reports "device".
        /// </summary>
        public string Type { get { return "select"; } }
        public List<NumberOption> Options { get; set; }
        public int Default { get; set; }
        public string Units { get; set; }
    }

    public class TextSelect
    {
        public TextSelect()
        {
        }

        public string Type { get { return "select"; } }
        public List<TextOption> Options { get; set; }
        public int Default { get; set; }
    }

    public class DeviceSelect
    {
        public DeviceSelect()
        {
        }

        public string Type { get { return "device"; } }
        /// <summary>
        /// No default device is ever given.
        /// </summary>
        public string Default { get { return null; } }
    }

    public class BehaviorValues
    {
        /// <summary>
        /// Starts empty, so values can be added without a null check unless the list is replaced.
        /// </summary>
        public List<int> Values { get; set; } = new List<int>();

        public BehaviorValues()
        {
        }

        public DeviceId BroadcastId { get; set; }

        public bool isDaylightEnabled { get; set; }
    }
}
