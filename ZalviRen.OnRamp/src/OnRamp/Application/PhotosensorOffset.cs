/*
 * Holds one device's photosensor offset as plain settable data.
 */
namespace ZalviRen.OnRamp.Application
{
    public class PhotosensorOffset
    {
        /// <summary>
        /// A new instance is not identity, has dim value 0 and pole 1; its string fields stay null
        /// until set.
        /// </summary>
        public PhotosensorOffset()
        {
            this.IsIdentity = false;
            this.DimValue = 0;
            this.Pole = 1;
        }

        public bool IsIdentity { get; set; }

        public string DisplayName { get; set; }

        public string DeviceModelName { get; set; }

        public int DimValue { get; set; }

        public string DeviceId { get; set; }

        public int Pole { get; set; }
    }
}
