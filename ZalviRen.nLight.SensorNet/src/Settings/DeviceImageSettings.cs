/*
 * Provides two fixed image-size presets, given as height, width and colour depth, and a one-to-one
 * setting transform with an inverse. The transform converts the GFX screen-order setting between
 * its original packed encoding and a small index encoding. Run folds three 4-bit digits of the
 * packed value into a one-byte key and maps that key to an index. RunInverse maps each index back
 * to one fixed packed value, so a round trip yields a canonical packed form rather than the exact
 * input.
 */
using System;
using System.Linq;

using BitHelper = ZalviRen.Utils.Bits.BitHelper;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public static class DeviceImageSettings
    {
        public static readonly ImageSettings GFX = new ImageSettings(240, 320, 16);
        public static readonly ImageSettings UTS = new ImageSettings(480, 320, 16);
    }

    public class ImageSettings
    {
        public ImageSettings(int height, int width, int colorDepth)
        {
            Height = height;
            Width = width;
            ColorDepth = colorDepth;
        }

        public int Height { get; private set; }

        public int Width { get; private set; }
        
        public int ColorDepth { get; private set; }
    }

    public class GfxScreenOrderSettingUpgradeTransform : OneToOneSettingTransformWithInverse
    {
        public GfxScreenOrderSettingUpgradeTransform()
            : base(SettingEncoding.GfxScreenOrder_Original, SettingEncoding.GfxScreenOrder_NoPresets)
        {
        }

        protected override SettingValue Run(SettingValue val)
        {
            // Dropping the low nibble leaves three hex digits: a is the top digit, b the middle
            // and c the low one. For 0x1440 this gives 0x144, so a=1, b=4 and c=4.
            var valHex = val.GetValueInt32() >> 4;

            var a = (valHex >> 8) & 0xF;
            var b = (valHex >> 4) & 0xF;
            var c = (valHex & 0xF);

            int lookup;

            // The key is the smaller of the outer digits, followed by the middle digit. 0x1440
            // gives min(1,4)=1 and key 0x14, which maps to 1. 0x4440 gives key 0x44, which maps to
            // 5. 0x2140 gives key 0x21, which falls to the default of 4.
            switch ((Math.Min(a, c) << 4) | b)
            {
                case 0x14: 
                    lookup = 1;
                    break;
                case 0x41: 
                    lookup = 2;
                    break;
                case 0x44:
                    lookup = 5;
                    break;
                case 0x12:
                case 0x13:
                    lookup = 3;
                    break;
                default: 
                    lookup = 4;
                    break;
            }

            return new SimpleSettingValue(DstEncodings[0], val.PoleNumber, lookup);
        }

        protected override SettingValue RunInverse(SettingValue val)
        {
            var a = val.GetValueInt32();

            int lookup;

            // Each value here is chosen so that Run maps it back to the same index. Index 3 and
            // any unlisted index both produce 0x1240, which Run turns into key 0x12 and so into 3.
            switch (a)
            {
                case 1:
                    lookup = 0x1440; // equiv to 5184
                    break;
                case 2:
                    lookup = 0x4140; // equiv to 16704
                    break;
                case 4:
                    lookup = 0x2140; // equiv to 8512
                    break;
                case 5:
                    lookup = 0x4440; // equiv to 17472
                    break;
                default: 
                    lookup = 0x1240; // equiv to 4672
                    break;
            }

            return new SimpleSettingValue(SrcEncodings[0], val.PoleNumber, lookup);
        }
    }
}
