namespace ZalviRen.OnRamp.Application.Interfaces
{
    /// <summary>
    /// Marks a class whose public methods the web view may call as actions; App.GetController
    /// creates one per request with the App as its only constructor argument.
    /// </summary>
    public interface IController
    {
    }
}
