/*
 * Holds a site's address details, PAN id, product type and creation time, and produces two outward
 * forms. ToEntityType gives the stored entity, and SerializeForUi gives a loosely typed object for
 * the UI. The UI form also uses site assignments, matched to this site by CloudId, to report how
 * many device and group ids remain for nLightAir sites.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Utils.Bits;
using Newtonsoft.Json;


namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class Site : ApplicationTypeBase<EntityTypes.Site>, IProductType
    {
        public const int MaxSiteLabelLength = 50;
        private static readonly ILog Log = LogProvider.For<Site>();

        public string Id { get; set; }
        public override long Version { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public PanId PanId { get; set; }
        public int ProductType { get; set; }
        public string Details { get; set; }
        public DateTime CreationDate { get; set; }

        public override string ToString()
        {
            return $"[Site: Name={Name}, Company={Company}, Address={Address}, City={City}, State={State}, " +
                   $"ZipCode={ZipCode}, Country={Country}, PanId={PanId}, CloudId={CloudId}]";
        }

        /// <summary>
        /// Exactly one matching assignment is expected. Any other count is logged and tracked, but
        /// serialization still goes on, using the first non-expired match or none.
        /// </summary>
        public object SerializeForUi(IEnumerable<SiteAssignment> assignments)
        {
            var idAssignments = assignments.Where(a => a.SiteCloudId == CloudId).ToList();
            var assignment = idAssignments.FirstOrDefault(a => a.IsExpired == false);


            if (idAssignments.Count != 1)
            {
                var msg = $"Number of assignments for site {CloudId}: {idAssignments.Count}";

                AppAnalytics.TrackError($"Invalid number of site assignments", msg);
                Log.Error(msg);
            }

            dynamic site = new ExpandoObject();

            site.id = CloudId;
            site.name = Name ?? "";
            site.company = Company ?? "";
            site.address = Address ?? "";
            site.city = City ?? "";
            site.state = State ?? "";
            site.zipCode = ZipCode ?? "";
            site.country = Country ?? "";
            // SpecifyKind relabels the stored value as UTC without shifting it, so it is read as
            // UTC whatever its Kind. For example, one day after the Unix epoch gives 86400.
            site.creationDate = ((DateTimeOffset) DateTime.SpecifyKind(CreationDate, DateTimeKind.Utc))
                .ToUnixTimeSeconds();

            // Only nLightAir sites get the remaining-id counts, which default to 0 when there is
            // no live assignment. Only BleInstaller sites get details, parsed from JSON, or an
            // empty object when Details is null. Other product types get neither key.
            if (ProductType == (int) nLightAir.Site.Type.nLightAir)
            {
                site.deviceIdsRemaining = assignment?.NetworkAddressBank.Count() ?? 0;
                site.groupIdsRemaining = assignment?.GroupIdBank.Count() ?? 0;
            }
            else if (ProductType == (int) nLightAir.Site.Type.BleInstaller)
            {
                site.details = Details != null ? JsonConvert.DeserializeObject(Details) : new ExpandoObject();
            }

            return site;
        }

        /// <summary>
        /// The entity Id is taken from CloudId, and the Site's own Id property is not written.
        /// </summary>
        public override EntityTypes.Site ToEntityType()
        {
            return new EntityTypes.Site
            {
                Name = Name,
                Company = Company,
                Address = Address,
                City = City,
                State = State,
                ZipCode = ZipCode,
                Country = Country,
                PanId = PanId?.ToString(),
                Id = CloudId,
                Version = BitHelper.TimestampToString(Version),
                ProductType = ProductType,
                Details = Details,
                CreationDate = CreationDate
            };
        }
    }
}
