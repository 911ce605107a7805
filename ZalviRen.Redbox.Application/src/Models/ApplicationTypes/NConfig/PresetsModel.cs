/*
 * Holds presets and scenes as two nullable strings, both null until assigned.
 */
namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class PresetsModel
    {
        public string? Presets { get; set; }
        public string? Scenes { get; set; }
    }
}
