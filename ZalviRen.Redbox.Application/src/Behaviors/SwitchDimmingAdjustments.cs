/*
 * RememberDimState is 0 and so the default, and the forget options are -1 and 1.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public enum SwitchDimmingAdjustments
    {
        RestrictedForgetDimState = -1,
        RememberDimState = 0,
        ForgetDimState = 1
    }
}
