/*
 * Supplies fixed application info through IApplicationInfo: empty version and build number
 * strings, and iOS as the operating system type.
 */
using ZalviRen.Foundation.Application;

namespace ZalviRen.Foundation { 

    public class MockApplicationInfo : IApplicationInfo
    {
        public string ApplicationVersion { get { return ""; } }
        public string ApplicationBuildNumber { get { return ""; } }
        public IApplicationInfoEnum.OsType OsType => IApplicationInfoEnum.OsType.Ios;
    }
}
