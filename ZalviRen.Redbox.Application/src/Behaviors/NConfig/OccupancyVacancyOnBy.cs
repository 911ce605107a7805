/*
 * Two choices, Occupancy (0) and Switch (1), matching the Behaviors enum of the same name.
 */
namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    public enum OccupancyVacancyOnBy
    {
        Occupancy,
        Switch
    }
}
