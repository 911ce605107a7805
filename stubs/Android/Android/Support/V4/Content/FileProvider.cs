// Stand-in for the Android API (Android.Support.V4.Content.FileProvider), not Android: a content: URI under the
// provider's authority that names the file's path.
using Android.Content;

namespace Android.Support.V4.Content
{
    public class FileProvider : Java.Lang.Object
    {
        public static global::Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            return global::Android.Net.Uri.Parse("content://" + authority + "/root" + file.AbsolutePath);
        }
    }
}
