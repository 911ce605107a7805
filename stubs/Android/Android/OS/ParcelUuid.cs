// Stand-in for the Android API (Android.OS.ParcelUuid), not Android: a UUID that a scan filter carries.
namespace Android.OS
{
    public sealed class ParcelUuid : Java.Lang.Object, IParcelable
    {
        public ParcelUuid(Java.Util.UUID uuid)
        {
            Uuid = uuid;
        }

        public Java.Util.UUID Uuid { get; }

        public static ParcelUuid FromString(string uuid)
        {
            return new ParcelUuid(Java.Util.UUID.FromString(uuid));
        }

        public override bool Equals(object obj)
        {
            return obj is ParcelUuid other && Uuid.Equals(other.Uuid);
        }

        public override int GetHashCode()
        {
            return Uuid.GetHashCode();
        }

        public override string ToString()
        {
            return Uuid.ToString();
        }
    }
}
