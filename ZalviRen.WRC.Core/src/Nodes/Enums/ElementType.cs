/*
 * Three element kinds numbered 0 to 2, with Output as the default.
 */
namespace ZalviRen.WRC.Core.Nodes.Enums
{
    public enum ElementType
    {
        Output,
        Sensor,
        Switch
    }
}
