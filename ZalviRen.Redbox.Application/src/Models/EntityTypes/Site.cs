/*
 * Carries a site record from cloud JSON (name, postal address fields, PAN ID, product type,
 * details and creation date) and converts it to the application Site. The PAN ID string is wrapped
 * in a PanId and the version string becomes a timestamp; the other fields are copied as they are.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using System;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public class Site : CloudEntityBase<ApplicationTypes.Site>
    {
        [JsonProperty("siteName")]
        public string Name { get; set; }
        [JsonProperty("siteCompany")]
        public string Company { get; set; }
        [JsonProperty("siteAddress")]
        public string Address { get; set; }
        [JsonProperty("siteCity")]
        public string City { get; set; }
        [JsonProperty("siteStateProv")]
        public string State { get; set; }
        [JsonProperty("siteZip")]
        public string ZipCode { get; set; }
        [JsonProperty("sitecountry")]
        public string Country { get; set; }
        [JsonProperty("panId")]
        public string PanId { get; set; }
        [JsonProperty("version")]
        public override string Version { get; set; }
        [JsonProperty("PRODUCT_TYPE")]
        public int ProductType { get; set; }
        [JsonProperty("DETAILS")]
        public string Details { get; set; }
        [JsonProperty("CREATION_DATE")]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Shows the descriptive fields and Id; Version is left out.
        /// </summary>
        public override string ToString()
        {
            return $"[Site: Name={Name}, Company={Company}, Address={Address}, City={City}, State={State}, " +
                   $"ZipCode={ZipCode}, Country={Country}, PanId={PanId}, Id={Id}, ProductType={ProductType}, Details={Details}, CreationDate={CreationDate}]";
        }

        public override ApplicationTypes.Site ToAppType()
        {
            return new ApplicationTypes.Site
            {
                CloudId = Id,
                Name = Name,
                Company = Company,
                Address = Address,
                City = City,
                State = State,
                ZipCode = ZipCode,
                Country = Country,
                PanId = new PanId(PanId),
                Version = Version.StringToTimeStamp(),
                ProductType = ProductType,
                Details = Details,
                CreationDate = CreationDate
            };
        }

        /// <summary>
        /// Mixes the fields with the multiplier 31, null strings counting as 0, and leaves Id out.
        /// </summary>
        public override int GetHashCode()
        {
            const int key = 31;
            var hashCode = 1;
            hashCode = hashCode * key + (Name?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Company?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Address?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (City?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (State?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (ZipCode?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Country?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (PanId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Version?.GetHashCode() ?? 0);
            hashCode = hashCode * key + ProductType.GetHashCode();
            hashCode = hashCode * key + (Details?.GetHashCode() ?? 0);
            // CreationDate enters through its long date string, so only the calendar day counts:
            // two sites created at different times on the same day contribute the same term. That
            // string follows the current culture, so the same date can hash differently under
            // another culture.
            hashCode = hashCode * key + CreationDate.ToLongDateString().GetHashCode();
            return hashCode;
        }
    }
}
