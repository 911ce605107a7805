/*
 * An empty WRC controller that implements IController without adding members.
 */
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    public class UtilityController : IController
    {
    }
}
