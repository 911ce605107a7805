/*
 * Handles zone create, update and delete calls from the app, but each method returns at once,
 * ignoring its arguments and changing nothing.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class ZonesController : BaseController
    {
        public ZonesController(App app) : base(app) { }

        public void Create(Deprecated_Zone zone)
        {
            return;
        }

        public void Update(string zoneKey, string name)
        {
            return;
        }

        public void Delete(string zoneKey)
        {

            return;
        }

    }
}
