/*
 * Four application areas, numbered 0 to 3 in declared order.
 */
namespace ZalviRen.Redbox.Application.Enums
{
    public enum ApplicationAspect
    {
        nLightAir,
        WRC,
        CLS,
        NConfig
    }
}
