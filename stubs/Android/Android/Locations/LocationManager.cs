// Stand-in for the Android API (Android.Locations.LocationManager), not Android: location services are on.
namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        internal static readonly LocationManager Instance = new LocationManager();

        private LocationManager()
        {
        }

        public bool IsLocationEnabled
        {
            get { return true; }
        }
    }
}
