// Stand-in for the Android API (Android.OS.IParcelable), not Android: marks values an Intent can carry.
namespace Android.OS
{
    public interface IParcelable
    {
    }
}
