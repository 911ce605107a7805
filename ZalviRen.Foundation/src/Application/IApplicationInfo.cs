namespace ZalviRen.Foundation.Application
{
    /// <summary>
    /// Version and platform of the running application, as each host (Android, mocks) reports
    /// them.
    /// </summary>
    public interface IApplicationInfo
    {
        /// <summary>
        /// Gets the application version shown to the user and sent to the cloud.
        /// </summary>
        string ApplicationVersion { get; }

        /// <summary>
        /// Gets the build number of the application.
        /// </summary>
        string ApplicationBuildNumber { get; }

        /// <summary>
        /// Gets the operating system the application runs on.
        /// </summary>
        IApplicationInfoEnum.OsType OsType { get; }
    }
}
