/*
 * Base for cloud records carrying an Id and Version, convertible to an application type.
 */
namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public abstract class CloudEntityBase <T>
    {
        public string Id { get; set; }

        public abstract string Version { get; set; }

        public abstract T ToAppType();
    }
}
