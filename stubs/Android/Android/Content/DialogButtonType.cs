// Stand-in for the Android API (Android.Content.DialogButtonType), not Android: the dialog buttons.
namespace Android.Content
{
    public enum DialogButtonType
    {
        Neutral = -3,
        Negative = -2,
        Positive = -1
    }
}
