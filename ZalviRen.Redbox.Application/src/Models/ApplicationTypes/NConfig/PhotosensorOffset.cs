/*
 * Settings for one photosensor offset entry: a dim value, a pole number, and an optional device id
 * and names.
 */
using ZalviRen.nLight.Ids;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class PhotosensorOffset
    {
        public PhotosensorOffset()
        {
            IsIdentity = false;
            DimValue = 0;
            // Pole defaults to 1 rather than 0, while DimValue starts at 0 and IsIdentity at
            // false.
            Pole = 1;
        }
        public bool IsIdentity { get; set; }
        public string? DisplayName { get; set; }
        public string? DeviceModelName { get; set; }
        public int DimValue { get; set; }
        public DeviceId? DeviceId { get; set; }
        public int Pole { get; set; }
    }
}
