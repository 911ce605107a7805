using System;

namespace ZalviRen.Utils.DataAnnotations
{
    /// <summary>
    /// Human-readable text for a field, such as an enum member, read back through reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class DisplayAttribute : Attribute
    {
        /// <summary>
        /// The description shown for the field.
        /// </summary>
        public string Description { get; set; }
    }
}
