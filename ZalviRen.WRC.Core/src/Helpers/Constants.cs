/*
 * Fixed sizes, limits and the one accepted composition data page index, held as compile-time
 * constants.
 */
namespace ZalviRen.WRC.Core.Helpers
{
	public static class Constants
	{
		public const int CompositionDataOnlyPageIndexAllowed = 0;

		public const int ModelIdSize = 2;
		public const int CompanyIdentifierSize = 2;
		public const int VendorModelIdSize = 4;

		public const int DefaultUnicastAddressBlockSize = 100;
		public const int MaxElements = 99;
		public const int MaxEmbeddedDevices = 64;
		public const int MaxSiteLabelLength = 10;
		public const int MaxTotalDevices = 128;
		public const int DeviceKeyLength = 16;
		public const int NetwokIDLength = 8;
		public const int SiteIdentifierLength = 2;
		public const int PasscodeLength = 4;

		/// <summary>
		/// Passcodes range over six decimal digits, 0 to 999999. The leading zeros in 000000 make
		/// no difference to the value.
		/// </summary>
		public const int PasscodeMaxValue = 999999;
		public const int PasscodeMinValue = 000000;
	}
}
