using ZalviRen.Foundation;
using ZalviRen.Foundation.Application;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Redbox.Application;

namespace ZalviRen.Redbox.Application.Mocks
{
    public class MockApp : App
    {
        /// <summary>
        /// No web view is passed, and the BLE adapter is a mock, so nothing here touches real
        /// hardware.
        /// </summary>
        public MockApp() : base(new MockApplicationInfo(), new Configuration(), webview: null, adapter: new MockBleAdapter())
        {

        }

        class MockApplicationInfo : IApplicationInfo
        {
            public string ApplicationVersion => "0.0.0";

            public string ApplicationBuildNumber => "0";

            /// <summary>
            /// Always reports as an Android build.
            /// </summary>
            public IApplicationInfoEnum.OsType OsType => IApplicationInfoEnum.OsType.Android;
        }
    }
}
