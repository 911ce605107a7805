/*
 * Holds the ApplicationAspect selected through SelectApplicationAspect, which stays at the enum
 * default until that method is called.
 */
using ZalviRen.Redbox.Application.Enums;

namespace ZalviRen.Redbox.Application.Controllers.Common
{
    public class ProductsController : CommonBaseController
    {
        public ApplicationAspect Aspect { get; private set; }

        public ProductsController(App app) : base(app) { }

        public void SelectApplicationAspect(ApplicationAspect aspect)
        {
            Aspect = aspect;
        }
    }
}
