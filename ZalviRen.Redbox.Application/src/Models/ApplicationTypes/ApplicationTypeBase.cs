/*
 * Abstract base for application models that carry a cloud id and a version and convert to an
 * entity of type T.
 */
using System;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public abstract class ApplicationTypeBase<T>
    {
        public string CloudId { get; set; }

        public abstract long Version { get; set; }

        /// <summary>
        /// The hash code comes from the entity that ToEntityType builds, so it depends on every
        /// value that conversion carries over.
        /// </summary>
        public override int GetHashCode()
        {
            return ToEntityType().GetHashCode();
        }

        public abstract T ToEntityType();
    }
}
