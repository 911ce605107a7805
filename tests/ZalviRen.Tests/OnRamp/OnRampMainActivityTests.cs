using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Xunit;

namespace ZalviRen.Tests.OnRamp
{
    /// <summary>
    /// The OnRamp program as it starts on a phone: the real MainActivity on the Android stand-in, with this test
    /// playing the page. Each App installs itself in JsonConvert.DefaultSettings, so OnRamp tests share one collection
    /// and do not run side by side.
    /// </summary>
    [Collection("OnRamp App")]
    public class OnRampMainActivityTests
    {
        private readonly OnRampPage _page = new OnRampPage();

        private async Task<string> ReceivedAsync(string route, Action whileWaiting = null)
        {
            for (var i = 0; i < 100; i++)
            {
                whileWaiting?.Invoke();
                var found = _page.Received.FirstOrDefault(s => s.StartsWith("comm.receive(\"" + route + "\""));
                if (found != null)
                {
                    return found;
                }
                await Task.Delay(50);
            }
            return null;
        }

        [Fact]
        public async Task OnCreate_LoadsThePage_AndStartScanningSendsTheAccessPointsTheAndroidAdapterHears()
        {
            Assert.Equal("file:///android_asset/index.html", _page.WebView.Url);
            _page.Sends("[[\"AccessPoints\",\"StartScanning\",{}]]");

            // An nIO-BT advertisement (format 1): serial 12345678, 5 devices, service 0x195C.
            var record = new byte[] { 0x0C, 0xFF, 0x01, 0x12, 0x34, 0x56, 0x78, 0x05, 0x00, 0x00, 0x00, 0x19, 0x5C };
            var result = new ScanResult(new BluetoothDevice("00:11:22:33:44:55", "AP"), new ScanRecord(record), -60, 0);
            var accessPoints = await ReceivedAsync("accessPoints", () => BluetoothAdapter.DefaultAdapter.BluetoothLeScanner.DeliverScanResult(result));

            _page.Sends("[[\"AccessPoints\",\"StopScanning\",{}]]");
            Assert.NotNull(accessPoints);
            Assert.Contains("\"serialId\":\"12345678\"", accessPoints);
            Assert.Contains("\"deviceCount\":5", accessPoints);
        }

        [Fact]
        public void AnOpenInBrowserLink_IsTakenOver_AndThePageStaysLoaded()
        {
            Assert.True(_page.WebView.Navigate("https://example.com/help?openinbrowser"));
            Assert.Equal("file:///android_asset/index.html", _page.WebView.Url);
        }
    }
}
