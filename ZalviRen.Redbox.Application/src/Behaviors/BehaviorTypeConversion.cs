/*
 * Extension methods turn a BehaviorType into its enum name passed through
 * TextHelper.LowercaseFirst, and parse a name back into the enum. Because parsing ignores case,
 * either casing of the first letter parses.
 */
using System;
using ZalviRen.Utils.Text;

namespace ZalviRen.Redbox.Application.Behaviors
{
    public static class BehaviorTypeConversion
    {
        public static string TypeToString(this BehaviorType type)
        {
            return TextHelper.LowercaseFirst(Enum.GetName(typeof(BehaviorType), type));
        }

        public static BehaviorType StringToType(this string stringType)
        {
            return (BehaviorType) Enum.Parse(typeof(BehaviorType), stringType, true);
        }
    }
}
