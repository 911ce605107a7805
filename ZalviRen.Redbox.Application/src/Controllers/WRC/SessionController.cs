/*
 * Starts a WRC session by sending only the session:started response through the inherited Respond,
 * with no payload and no other work.
 */
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    public class SessionController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<SessionController>();

        public SessionController(App app) : base(app)
        {
        }

        public void Start()
        {
            Respond("session:started");
        }
    }
}
