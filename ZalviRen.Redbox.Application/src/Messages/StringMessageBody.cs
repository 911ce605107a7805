namespace ZalviRen.Redbox.Application.Messages
{
    /// <summary>
    /// A message to the front end whose body is one string, such as a report already serialized
    /// to JSON.
    /// </summary>
    public class StringMessageBody
    {
        public StringMessageBody(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
