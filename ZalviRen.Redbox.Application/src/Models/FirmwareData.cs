using System;
using System.Collections.Generic;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace ZalviRen.Redbox.Application.Models
{
	public class FirmwareData
	{
		public RedboxFirmwareType FirmwareType;
		public string Channel;
		public NumericVersion Version;
		public string FileName;
		public string Product;		
	}

	public class WrcFirmwareData
	{
		public WrcFirmwareType FirmwareType;
		public string Channel;
		public NumericVersion Version;
		public string FileName;
		public string Product;
		//this optional field is specified in newer fotafiles.csv files 
		public int FileSize;
	}

	public class FirmwareRepositoryFilter
	{

		//if site's firmware channel does not exist on this list, it will be ignored
		public static readonly Dictionary<string, List<string>> ValidFirmwareChannelsByFotaUrl = new Dictionary<string, List<string>>
		{
			["https://fota.example"] = new List<string>
			{
				"stable",
				"alpha",
				"beta",
				"preprod"
			}
		};

		//keyed off site id
		public Dictionary<string, string> SitesChannel { get; private set; } = new Dictionary<string, string>();
		//This channel is used for sites that don't exist in the sitechannel dictionary or if any other sites do not exist in the dictionary
		public string Channel { get; set; } = Configuration.FirmwareChannel;

		public enum FirmwareFilterType
		{
			Mg,
			Mg13,
			Fg13,
			Bg,
			Bg21,
			Stm32l07,
			Maxzonm5
		}

		public List<string> AllUsedChannels =>
			SitesChannel.Values.ToList()
				.Append(Channel) //session default or firmware channel set by driver level
				.Distinct()
				.ToList();
		

		//keyed off firmware type
		public List<NumericVersion> CommonFilters { get; private set; } = Enumerable
			.Repeat<NumericVersion>(null, Enum.GetNames(typeof(FirmwareFilterType)).Length)
			.ToList();



		//keyed off firmware type
		public List<Dictionary<string, NumericVersion>> SpecificFilters { get; private set; } = Enumerable
			.Repeat(new Dictionary<string, NumericVersion>(), Enum.GetNames(typeof(FirmwareFilterType)).Length)
			.ToList();

		public static FirmwareRepositoryFilter Parse(string channel, string sitesChannelJson, List<string> firmwareFilters, string fotaUrl = "https://fota.example")
		{
			FirmwareRepositoryFilter filter = new FirmwareRepositoryFilter();

			// When the fota url has no entry in the valid channel list, any non-blank channel is
			// accepted rather than rejected.
			var allChannels = ValidFirmwareChannelsByFotaUrl.ContainsKey(fotaUrl);

			//make sure the session's channel is valid
			if (!string.IsNullOrWhiteSpace(channel))
			{					
				// A blank or rejected session channel leaves Channel at
				// Configuration.FirmwareChannel.
				if (!allChannels || ValidFirmwareChannelsByFotaUrl[fotaUrl].Contains(channel))
				{
					filter.Channel = channel;
				}
			}

			//make sure all sites's channel is valid
			try
			{
				// Any malformed sites json skips all site channels at once, since one catch wraps
				// the whole loop; entries already added stay.
				var allSitesChannel = JsonConvert.DeserializeObject<Dictionary<string, string>>(sitesChannelJson);

				foreach (var siteChannel in allSitesChannel)
				{
					var siteId = siteChannel.Key;
					var siteCh = siteChannel.Value;
					// Blank site channels are skipped so those sites fall back to Channel.
					if (string.IsNullOrWhiteSpace(siteCh))
					{
						continue;
					}
					if (!allChannels || ValidFirmwareChannelsByFotaUrl[fotaUrl].Contains(siteCh))
					{
						filter.SitesChannel[siteId] = siteCh;
					}
				}

			}
			catch
			{
				//ignore wrong format for site's channel
			}

			// firmwareFilters is indexed by enum position, so its order must match
			// FirmwareFilterType; a short list throws for the missing types and they keep their
			// defaults.
			foreach (FirmwareFilterType filterType in Enum.GetValues(typeof(FirmwareFilterType)))
			{
				try
				{
					dynamic filterObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(firmwareFilters[(int)filterType]);

					// Both "common" and "specific" must be present; a missing key throws and the
					// rest of that type's filter is skipped.
					if (!string.IsNullOrWhiteSpace(filterObj["common"]))
					{
						filter.CommonFilters[(int)filterType] = NumericVersion.Parse(filterObj["common"]);
					}

					if (!string.IsNullOrWhiteSpace(filterObj["specific"].ToString()))
					{
						// A fresh dictionary is needed because the initial list repeats one shared
						// dictionary instance for every type, so writing into it would change them
						// all.
						filter.SpecificFilters[(int)filterType] = new Dictionary<string, NumericVersion>();
						ParseSpecific(filterObj["specific"].ToString(), filter.SpecificFilters[(int)filterType]);
					}


				}
				catch
				{
					//ignore wrong format for filters
				}
			}
			return filter;
		}

		private static void ParseSpecific(string specific, Dictionary<string, NumericVersion> targetDictionary)
		{
			try
			{
				JArray jArray = JArray.Parse(specific);

				foreach (JObject obj in jArray.Children<JObject>())
				{
					// One bad object only drops its own remaining properties; later objects in the
					// array are still parsed.
					try
					{
						foreach (JProperty prop in obj.Properties())
						{
							// A key such as "rnpp[2SM, 2LM]" expands to "rnpp2SM" and "rnpp2LM",
							// each getting the same version.
							var rdxTypes = GetProducts(prop.Name);
							var ver = NumericVersion.Parse((string)prop.Value);
							foreach (var rdxType in rdxTypes)
							{
								if (!string.IsNullOrWhiteSpace(rdxType))
								{
									// Later entries for the same product overwrite earlier ones.
									targetDictionary[rdxType] = ver;
								}
							}
						}
					}
					catch (Exception)
					{
						//ignore if there is an invalid entry in the list
					}
				}
			}
			catch (JsonException)
			{
				//ignore incorrect format and continue processing rest of the filters
			}
			catch (Exception)
			{
				//ignore incorrect format - this shouldn't happen
			}
		}

		//example key: rnpp[2SM, 2LM, 4S]
		//return ["rnpp2SM", "rnpp2LM", "rnpp4S"]
		private static List<string> GetProducts(string key)
		{
			List<string> keys = new List<string>();
			//don't support wildcard product type. e.g., "rnst*"
			if (string.IsNullOrWhiteSpace(key))
			{
				return keys;
			}
			if (key.Contains("[") && key.Contains("]"))
			{
				// Only the text before the first "[" and the text up to the second "[" are used;
				// "]" is stripped anywhere in the suffix part.
				string[] split = key.Split(new string[] { "[" }, StringSplitOptions.RemoveEmptyEntries);
				// A key starting with "[" leaves a single element after empty entries are removed,
				// so it yields no products.
				if (split.Length > 1)
				{
					string prefix = split[0];
					string[] suffixes = split[1].Replace("]", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
					if (suffixes.Length > 0)
					{
						foreach (string suffix in suffixes)
						{
							// Spaces after commas are trimmed, so "2SM, 2LM" and "2SM,2LM" give
							// the same products.
							string suffixCopy = suffix.Trim();
							if (!string.IsNullOrEmpty(suffixCopy))
							{
								keys.Add(prefix + suffixCopy);
							}
						}
					}

				}
			}
			else
			{
				keys.Add(key);
			}
			return keys;
		}
	}
}
