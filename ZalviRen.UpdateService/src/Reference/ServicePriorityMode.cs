/*
 * Names three service priority modes: online only, offline only, or prioritized.
 */
namespace ZalviRen.UpdateService.Reference {
    public enum ServicePriorityMode {
        OnlineOnly,
        OfflineOnly,
        Prioritized
    }
}
