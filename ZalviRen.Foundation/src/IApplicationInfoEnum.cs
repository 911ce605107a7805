namespace ZalviRen.Foundation
{
    /// <summary>
    /// Holds the enums that go with <see cref="ZalviRen.Foundation.Application.IApplicationInfo"/>.
    /// </summary>
    public interface IApplicationInfoEnum
    {
        /// <summary>
        /// Operating system of the host. ANDROID and IOS are the upper-case names some callers
        /// use for Android and Ios.
        /// </summary>
        enum OsType
        {
            Unknown = 0,
            Android = 1,
            ANDROID = Android,
            Ios = 2,
            IOS = Ios
        }
    }
}
