#pragma warning disable 1591

namespace ZalviRen.Foundation.Android
{
	/// <summary>
	///  Auto-generated class: the library's resource ids, which the application's Resource.UpdateIdValues
	///  replaces with its own.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}

		public partial class String
		{
			// aapt resource value: 0x7f040002
			public static int library_name = 2130968578;

			static String()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private String()
			{
			}
		}
	}
}
#pragma warning restore 1591
