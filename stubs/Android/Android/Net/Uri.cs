// Stand-in for the Android API (Android.Net.Uri), not Android: a URI kept as its text.
namespace Android.Net
{
    public class Uri : Java.Lang.Object, global::Android.OS.IParcelable
    {
        private readonly string _text;

        private Uri(string text)
        {
            _text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        /// <summary>
        /// A file: URI for the file's absolute path.
        /// </summary>
        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file.AbsolutePath);
        }

        public override bool Equals(object obj)
        {
            return obj is Uri other && other._text == _text;
        }

        public override int GetHashCode()
        {
            return _text.GetHashCode();
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
