namespace ZalviRen.OnRamp.Application.Android
{
    /// <summary>
    /// Two values sent together to the page, such as an alert's type ("error") and its message. With the
    /// App's camelCase JSON settings it reaches the page as {"type": …, "message": …}, the form of the
    /// App's other alerts.
    /// </summary>
    public class StringPair<TType, TMessage>
    {
        public StringPair(TType type, TMessage message)
        {
            Type = type;
            Message = message;
        }

        public TType Type { get; }

        public TMessage Message { get; }
    }
}
