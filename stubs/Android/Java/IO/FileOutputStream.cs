// Stand-in for the Java API (Java.IO.FileOutputStream), not Android: writes a file through a FileStream.
using System.IO;

namespace Java.IO
{
    public class FileOutputStream : Java.Lang.Object
    {
        private readonly FileStream _stream;

        /// <summary>
        /// Creates the file, or empties it when it exists.
        /// </summary>
        public FileOutputStream(File file)
        {
            _stream = new FileStream(file.AbsolutePath, FileMode.Create, FileAccess.Write);
        }

        public void Write(byte[] buffer)
        {
            _stream.Write(buffer, 0, buffer.Length);
        }

        public void Flush()
        {
            _stream.Flush();
        }

        public void Close()
        {
            _stream.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stream.Dispose();
            }
        }
    }
}
