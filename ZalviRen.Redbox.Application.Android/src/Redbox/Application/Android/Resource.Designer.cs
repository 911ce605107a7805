#pragma warning disable 1591

namespace ZalviRen.Redbox.Application.Android
{
	/// <summary>
	///  The application's resource ids, matching Resources/layout/main.axml.
	/// </summary>
	public class Resource
	{
		public class Id
		{
			// aapt resource value: 0x7f050000
			public const int webView1 = 2131034112;

			private Id()
			{
			}
		}

		public class Layout
		{
			// aapt resource value: 0x7f030000
			public const int main = 2130903040;

			private Layout()
			{
			}
		}
	}
}
#pragma warning restore 1591
