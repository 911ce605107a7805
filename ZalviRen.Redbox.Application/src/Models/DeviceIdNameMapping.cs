/*
 * Holds one shared table from integer device type codes to display model names.
 * RedboxDevice.GetName looks codes up here when the scan response format is Version6 or later,
 * after parsing the advertised device type as a hexadecimal UInt16. A code not in the table leaves
 * the name as "----" and logs an error. Access goes through Instance, since the constructor is
 * private.
 */
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models
{
	/// <summary>
	/// The class has no behaviour beyond exposing Mappings through the shared Instance.
	/// </summary>
	public class DeviceIdNameMapping
	{
		/// <summary>
		/// Keys must be unique, because the collection initializer calls Add for each entry. A
		/// repeated key would throw ArgumentException while Instance is built, which surfaces as
		/// TypeInitializationException on first use of the type. Names may repeat, and many do, so
		/// a name does not identify a single code and a lookup from name back to code is not
		/// one-to-one. Keys are written in hex to match the base-16 parse in GetName, and because
		/// that parse yields a UInt16, only keys from 0 to 0xFFFF can ever match.
		/// </summary>
		public Dictionary<int, string> Mappings = new Dictionary<int, string>()
			{
				#region PODB

				{ 0x01, "rPODB" },
				{ 0x02, "rPODB DX" },
				{ 0x03, "rPODB 2P" },
				{ 0x04, "rPODB 2P DX" },
				{ 0x05, "rPODB 4P DX" },
				{ 0x06, "rPODB 2S" },
				{ 0x07, "rPODB 4S" },
				{ 0x08, "rPODB 4S DX" },
				{ 0x09, "rPODB DX" },
				{ 0x0A, "rPODB 2S DX" },

				{ 0x101, "rPODB" },
				{ 0x102, "rPODB DX" },
				{ 0x103, "rPODB 2P" },
				{ 0x104, "rPODB 2P DX" },
				{ 0x106, "rPODB 2S" },
				{ 0x107, "rPODB 4S" },
				{ 0x108, "rPODB 4S DX" },
				{ 0x10A, "rPODB 2S DX" },
				
				#endregion PODB

				#region PODL

				{ 0x201, "rPODL" },
				{ 0x202, "rPODL DX" },
				{ 0x203, "rPODL 2P" },
				{ 0x204, "rPODL 2P DX" },
				{ 0x205, "rPODL 4P DX" },
				{ 0x206, "rPODL 2S" },
				{ 0x207, "rPODL 4S" },
				{ 0x208, "rPODL 4S DX" },
				{ 0x209, "rPODL DX" },
				{ 0x20A, "rPODL 2S DX" },

				{ 0x301, "rPODL" },
				{ 0x302, "rPODL DX" },
				{ 0x303, "rPODL 2P" },
				{ 0x304, "rPODL 2P DX" },
				{ 0x306, "rPODL 2S" },
				{ 0x307, "rPODL 4S" },
				{ 0x308, "rPODL 4S DX" },
				{ 0x30A, "rPODL 2S DX" },
				
				#endregion PODL

				#region RES7

				{ 0x4001, "rES7" },
				{ 0x4003, "rES7 PDT" },
				{ 0x4004, "rES7" },
				{ 0x4005, "rLSXR" },
				{ 0x4006, "rLSXR EM" },
				{ 0x4007, "rES7 EM" },
				{ 0x4008, "rES7 PDT EM" },
				{ 0x4009, "rES7 ZT" },
				{ 0x400A, "rES7 PDT ZT" },

				#endregion

				#region SBG

				{ 0x4010, "rSBG" },
				{ 0x4011, "rSBG" },
				{ 0x4012, "rSBG" },
				{ 0x4013, "rSBG" },
				{ 0x4014, "rSBG EM" },
				{ 0x4015, "rSBG EM" },
				{ 0x4016, "rSBG EM" },
				{ 0x4017, "rSBG EM" },
				{ 0x4018, "rSBG ZT" },
				{ 0x4019, "rSBG ZT" },
				{ 0x401A, "rSBG ZT" },
				{ 0x401B, "rSBG ZT" },

				#endregion

				#region update v2.17.14 supported devices
				{ 0x4102, "Reserved" },
				{ 0x4103, "rES7 PDT" },
				{ 0x4104, "rES7" },
				{ 0x4105, "rLSXR" },
				{ 0x4106, "rLSXR EM" },
				{ 0x4107, "rES7 EM" },
				{ 0x4108, "rES7 PDT EM" },
				{ 0x4109, "rES7 ZT" },
				{ 0x410A, "rES7 PDT ZT" },

				{ 0x4110, "rSBG" },
				{ 0x4111, "rSBG" },
				{ 0x4112, "rSBG" },
				{ 0x4113, "rSBG" },
				{ 0x4114, "rSBG EM" },
				{ 0x4115, "rSBG EM" },
				{ 0x4116, "rSBG EM" },
				{ 0x4117, "rSBG EM" },
				{ 0x4118, "rSBG ZT" },
				{ 0x4119, "rSBG ZT" },
				{ 0x411A, "rSBG ZT" },
				{ 0x411B, "rSBG ZT" },
				 
				{ 0x411C, "rSI" },
				{ 0x411D, "rLSXR IM" },
				{ 0x411E, "rLSXR EM IM" },
				{ 0x411F, "rES7" },
				{ 0x4120, "rES7 PDT" },

				#endregion

				#region CMSB

				{ 0x5001, "rCMSB ADCX" },
				{ 0x5002, "rCMSB 7" },
				{ 0x5003, "rCMSB 45" },
				{ 0x5004, "rCMSB PIR 7" },
				{ 0x5005, "rCMSB PIR 45" },
				{ 0x5006, "rCMSB PDT 7" },
				{ 0x5007, "rCMSB PDT 45" },
				{ 0x5008, "rCMSB 7" },
				{ 0x5009, "rCMSB 45" },
				{ 0x500A, "rCMSB PIR 7" },
				{ 0x500B, "rCMSB PIR 45" },

				{ 0x5101, "rCMSB ADCX" },
				{ 0x5102, "rCMSB 7" },
				{ 0x5103, "rCMSB 45" },
				{ 0x5104, "rCMSB PIR 7" },
				{ 0x5105, "rCMSB PIR 45" },
				{ 0x5106, "rCMSB PDT 7" },
				{ 0x5107, "rCMSB PDT 45" },
				{ 0x5108, "rCMSB 7" },
				{ 0x5109, "rCMSB 45" },
				{ 0x510A, "rCMSB PIR 7" },
				{ 0x510B, "rCMSB PIR 45" },

				#endregion CMSB

				#region PP20

				{ 0x6002, "rPP20 D" },
				{ 0x6003, "rPP20 DS" },
				{ 0x6004, "rPP20" },
				{ 0x6005, "rPP20 D ER" },
				{ 0x6006, "rPP20 DS ER" },
				{ 0x6007, "rPP20 D IM" },
				{ 0x6008, "rPP20 DS IM" },
				{ 0x6009, "rPP20 IM" },
				{ 0x600A, "rPP20 D ER IM" },
				{ 0x600B, "rPP20 DS ER IM" },
				{ 0x600C, "rPP20 D EM" },
				{ 0x600D, "rPP20 DS EM" },
				{ 0x600E, "rPP20 D EM IM" },
				{ 0x600F, "rPP20 DS EM IM" },
				{ 0x6010, "rPP8 DS" },
				{ 0x6011, "rPP8 DS ER" },
				{ 0x6012, "rPP20 DS" },
				{ 0x6013, "rPP20 ER" },
				{ 0x6014, "rPP20 EM" },
				{ 0x6015, "rPP20" },
				{ 0x6016, "rPP20 D" },
				{ 0x6017, "rPP20 DS" },
				{ 0x6018, "rPP20 ER" },
				{ 0x6019, "rPP20 D ER" },
				{ 0x601A, "rPP20 DS ER" },
				{ 0x601B, "rPP20 EM" },
				{ 0x601C, "rPP20 D EM" },
				{ 0x601D, "rPP20 DS EM" },
				{ 0x601E, "rPP8 D" },
				{ 0x601F, "rPP8 D EM" },


				{ 0x6102, "rPP20 D" },
				{ 0x6103, "rPP20 DS" },
				{ 0x6104, "rPP20" },
				{ 0x6105, "rPP20 D ER" },
				{ 0x6106, "rPP20 DS ER" },
				{ 0x6107, "rPP20 D IM" },
				{ 0x6108, "rPP20 DS IM" },
				{ 0x6109, "rPP20 IM" },
				{ 0x610A, "rPP20 D ER IM" },
				{ 0x610B, "rPP20 DS ER IM" },
				{ 0x610C, "rPP20 D EM" },
				{ 0x610D, "rPP20 DS EM" },
				{ 0x610E, "rPP20 D EM IM" },
				{ 0x610F, "rPP20 DS EM IM" },
				{ 0x6113, "rPP20 ER" },
				{ 0x6114, "rPP20 EM" },
				{ 0x6115, "rPP20" },
				{ 0x6116, "rPP20 D" },
				{ 0x6117, "rPP20 DS" },
				{ 0x6118, "rPP20 ER" },
				{ 0x6119, "rPP20 D ER" },
				{ 0x611A, "rPP20 DS ER" },
				{ 0x611B, "rPP20 EM" },
				{ 0x611C, "rPP20 D EM" },
				{ 0x611D, "rPP20 DS EM" },
				{ 0x611E, "rPP8 D" },
				{ 0x611F, "rPP8 D EM" },

				// v2.17.14
				{ 0x6120, "rPP20 IM" },
				{ 0x6121, "rPP20 D IM" },
				{ 0x6122, "rPP20 ER IM" },
				{ 0x6123, "rPP20 D ER IM" },
				{ 0x6124, "rPP20 EM IM" },
				{ 0x6125, "rPP20 D EM IM" },
				{ 0x6126, "rPP20 ER IM" },
				{ 0x6127, "rPP20 EM IM" },

				{ 0x6128, "rPP PCD G2" },
				{ 0x6129, "rPP PCD EM G2" },
				{ 0x612A, "rPP PCD ER G2" },

				#endregion PP20

				#region MSOD

				{ 0x7002, "rSDGR" },
				{ 0x7003, "rSBOR 6" },
				{ 0x7004, "rSBOR 10" },
				{ 0x7005, "rSBOR 40" },
				{ 0x7006, "rSBOR 6 EM" },
				{ 0x7007, "rSBOR 10 EM" },
				{ 0x7008, "rSBOR 40 EM" },
				{ 0x7009, "rMSOD 7" },
				{ 0x700A, "rMSOD 30" },
				{ 0x700B, "rSDGR EM" },
				{ 0x700C, "rMSOD 7 EM" },
				{ 0x700D, "rMSOD 30 EM" },
				{ 0x700E, "rMSOD ZT 7" },
				{ 0x700F, "rMSOD ZT 30" },

				{ 0x7102, "rSDGR" },
				{ 0x7103, "rSBOR 6" },
				{ 0x7104, "rSBOR 10" },
				{ 0x7105, "rSBOR 40" },
				{ 0x7106, "rSBOR 6 EM" },
				{ 0x7107, "rSBOR 10 EM" },
				{ 0x7108, "rSBOR 40 EM" },
				{ 0x7109, "rMSOD 7" },
				{ 0x710A, "rMSOD 30" },
				{ 0x710B, "rSDGR EM" },
				{ 0x710C, "rMSOD 7 EM" },
				{ 0x710D, "rMSOD 30 EM" },
				{ 0x710E, "rMSOD ZT 7" },
				{ 0x710F, "rMSOD ZT 30" },
				// v2.17.14
				{ 0x7110, "rSDGR IM" },
				{ 0x7111, "rSDGR EM IM" },
				{ 0x7112, "rSBOR 6 IM" },
				{ 0x7113, "rSBOR 10 IM" },
				{ 0x7114, "rSBOR 40 IM" },
				{ 0x7115, "rSBOR 6 EM IM" },
				{ 0x7116, "rSBOR 10 EM IM" },
				{ 0x7117, "rSBOR 40 EM IM" },

				{ 0x7118, "rTLN" },
				{ 0x7119, "rTLN DALI" },
				{ 0x711A, "rTLN EM" },
				{ 0x711B, "rTLN DALI EM" },

				{ 0x711C, "rTLN" },
				{ 0x711D, "rTLN DALI" },
				{ 0x711E, "rTLN EM" },
				{ 0x711F, "rTLN DALI EM" },

				#endregion MSOD

				#region CM

				{ 0x8001, "rCM 6" },
				{ 0x8002, "rCM 9" },
				{ 0x8003, "rCM 10" },
				{ 0x8009, "rCM PDT 6" },
				{ 0x800A, "rCM PDT 9" },
				{ 0x800B, "rCM PDT 10" },
				{ 0x8011, "rCM 6 R" },
				{ 0x8012, "rCM 9 R" },
				{ 0x8013, "rCM 10 R" },
				{ 0x8019, "rCM PDT 6 R" },
				{ 0x801A, "rCM PDT 9 R" },
				{ 0x801B, "rCM PDT 10R" },
				{ 0x801C, "rCM 10" },
				{ 0x801D, "rCM 9" },

				{ 0x8101, "rCM 6" },
				{ 0x8102, "rCM 9" },
				{ 0x8103, "rCM 10" },
				{ 0x810A, "rCM PDT 9" },
				{ 0x810B, "rCM PDT 10" },
				{ 0x8111, "rCM 6 R" },
				{ 0x8112, "rCM 9 R" },
				{ 0x8113, "rCM 10 R" },
				{ 0x811A, "rCM PDT 9 R" },
				{ 0x811B, "rCM PDT 10R" },

				#endregion CM

				#region IO

				{ 0xa001, "rIO" },
				{ 0xa002, "rIO" },
				{ 0xa003, "rIO EM" },
				{ 0xa004, "rIO EM" },
				{ 0xa005, "rIO ZT" },

				{ 0xa101, "rIO" },
				{ 0xa102, "rIO" },
				{ 0xa103, "rIO EM" },
				{ 0xa104, "rIO EM" },
				{ 0xa105, "rIO ZT" },
				{ 0xa106, "rIO" },
				{ 0xa107, "rIO" },

				#endregion IO


				#region nECYD
				{ 0xc001, "nECYD" },
				{ 0xc002, "nECYD" },
				#endregion nECYD
			};

		/// <summary>
		/// Private, so Instance is the only object of this type and every caller shares its table.
		/// </summary>
		private DeviceIdNameMapping()
		{

		}

		/// <summary>
		/// Built once during type initialization. Mappings is a public, writable field on this
		/// shared object, so any entry added, removed or replaced changes every later lookup in the
		/// process. An entry whose value is "Reserved" is returned as that text like any other
		/// name.
		/// </summary>
		public static DeviceIdNameMapping Instance { get; } = new DeviceIdNameMapping();
	}
}
