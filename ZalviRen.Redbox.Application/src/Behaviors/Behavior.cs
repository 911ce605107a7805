/*
 * Abstract base that gives each behavior a type and a channel index.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public abstract class Behavior
    {
        public abstract BehaviorType Type { get; set; }

        public abstract int ChannelIndex { get; set; }
    }
}
