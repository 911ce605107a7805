/*
 * A report that renders its whole content as a single CSV string.
 */
namespace ZalviRen.Redbox.Application.Interfaces
{
    public interface IReport
    {
        string GetCsvString();
    }
}
