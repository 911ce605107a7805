using System.Collections.Generic;
using System.Linq;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using Microsoft.WindowsAzure.MobileServices;

namespace ZalviRen.Redbox.Application.Models
{
    /// <summary>
    /// Acts as both an entity and DTO
    /// </summary>
    /// <remarks>
    /// We return this to the app users to provide them with specific site sync permissions.
    /// </remarks>
    public class SiteAssignmentsTable : EntityTable<SiteAssignment, ApplicationTypes.SiteAssignment>
    {
        public SiteAssignmentsTable(MobileServiceClient client)
        : base(client)
        {

        }

        /// <summary>
        /// FIltering on strings instead of a predicate since we are getting data from the server.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public IEnumerable<string> SiteKeysForUser(int userId)
        {
            // An assignment row holds one user and one site, so the result has one key per
            // matching row, and duplicates are possible if the rows repeat.
            return this.Where(assignment => assignment.UserId == userId).Select(assignment => assignment.SiteCloudId);
        }
    }
}
