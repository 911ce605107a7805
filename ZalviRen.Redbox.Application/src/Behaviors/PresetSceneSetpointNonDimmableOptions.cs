/*
 * Non-dimmable setpoint choices are both negative: Off is -2 and On is -1.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public enum PresetSceneSetpointNonDimmableOptions
    {
        Off = -2,
        On = -1
    }
}
