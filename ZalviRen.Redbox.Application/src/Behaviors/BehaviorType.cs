/*
 * Lists seven behavior kinds, from daylighting and occupancy to scenes and switches.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public enum BehaviorType
    {
        BroadcastDaylighting,
        BroadcastOccupancy,
        IndividualDaylighting,
        IndividualOccupancy,
        PresetScene,
        ProfileScene,
        SwitchControl
    }
}
