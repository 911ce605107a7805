/*
 * Behaviors is the only member and is 1, so the default value 0 matches no member.
 */
namespace ZalviRen.Redbox.Application.Enums
{
    public enum TemplateType
    {
        Behaviors = 1
    }
}
