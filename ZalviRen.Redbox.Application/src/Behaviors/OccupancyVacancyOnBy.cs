/*
 * Two choices, Occupancy (0) and Switch (1), both numbered implicitly in declared order.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public enum OccupancyVacancyOnBy
    {
        Occupancy,
        Switch
    }
}
