/*
 * Enumerates behavior kinds, what turns occupancy behavior on, and photocell modes; some members
 * are aliases that share another member's value.
 */
namespace ZalviRen.OnRamp.Application.BehaviorProgramming
{
    public enum BehaviorType
    {
        Microphonics,
        DimmingAdjustments,
        DaylightHarvesting,
        OccupancyVacancy,
        WallPodDimmingAdjustments,
        OnBy,
        /// <summary>
        /// Aliases: Occupancy equals OccupancyVacancy (3) and Dimming equals DimmingAdjustments
        /// (1).
        /// </summary>
        Occupancy = OccupancyVacancy,
        Dimming = DimmingAdjustments
    }

    public enum OccupancyVacancyOnBy
    {
        Occupancy,
        OccupancySensor = Occupancy,
        /// <summary>
        /// Numbering continues from the alias, so Switch is 1.
        /// </summary>
        Switch
    }

    public enum PhotocellMode
    {
        NegativeAndPositive,
        NegativeOnly
    }
}
