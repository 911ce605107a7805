/*
 * Describes one selectable setting value: a binary code, display text and an optional description,
 * with an optional range value that, when given, becomes the effective Value.
 */
namespace ZalviRen.nLight.SensorNet.Settings
{
    public class SettingOption
    {
        public SettingOption(int binaryValue, string text, string description = null)
        {
            BinaryValue = binaryValue;
            Text = text;
            Description = description;
        }

        public SettingOption(int binaryValue, string text, int rangeValue, string description = null)
        : this(binaryValue, text, description)
        {
            RangeValue = rangeValue;
            // Marks the option as range-based so that Value and ToString use RangeValue; the first
            // constructor leaves this false and RangeValue at 0.
            IsRangeValue = true;
        }

        public int BinaryValue { get; private set; }
        public int RangeValue { get; private set; }
        public string Text { get; private set; }
        public string Description { get; private set; }
        public bool IsRangeValue { get; private set; }

        public int Value { get { return IsRangeValue ? RangeValue : BinaryValue; } }

        public bool IsDefaultOption
        {
            // True only for zero or negative codes whose text is exactly "Default" or "Ignore",
            // e.g. BinaryValue 0 with Text "Ignore".
            get { return BinaryValue < 1 && (Text == "Default" || Text == "Ignore"); }
        }

        /// <summary>
        /// Returns a <see cref="T:System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return IsRangeValue ? string.Format("{0}: {1} (R)", Text, RangeValue) : string.Format("{0}: {1}", Text, BinaryValue);
        }
    }
}
