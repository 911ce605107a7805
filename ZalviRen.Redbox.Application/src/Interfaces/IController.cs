namespace ZalviRen.Redbox.Application.Interfaces
{
    /// <summary>
    /// Marks a class that App.GetController creates for a request from the UI; its public methods
    /// are the actions the UI calls.
    /// </summary>
    public interface IController
    {
    }
}
