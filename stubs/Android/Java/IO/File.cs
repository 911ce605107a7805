// Stand-in for the Java API (Java.IO.File), not Android: a path on the Linux file system.
using System;
using System.IO;

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        private readonly string _path;

        public File(string pathname)
        {
            _path = pathname;
        }

        public string AbsolutePath
        {
            get { return System.IO.Path.GetFullPath(_path); }
        }

        public string Path
        {
            get { return _path; }
        }

        /// <summary>
        /// Sets the read bits: the owner's only when <paramref name="ownerOnly"/>, else everyone's. False when the
        /// file is missing or its mode cannot be changed.
        /// </summary>
        public bool SetReadable(bool readable, bool ownerOnly)
        {
            try
            {
                if (!System.IO.File.Exists(_path) && !Directory.Exists(_path))
                {
                    return false;
                }

                var bits = ownerOnly ? UnixFileMode.UserRead : UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
                var mode = System.IO.File.GetUnixFileMode(_path);
                System.IO.File.SetUnixFileMode(_path, readable ? mode | bits : mode & ~bits);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
