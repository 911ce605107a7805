/*
 * Enabled is 0, so a default-initialized value of this enum reads as Enabled.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public enum PresetSceneTokenOptionState
    {
        Enabled = 0,
        Disabled = 1
    }
}
