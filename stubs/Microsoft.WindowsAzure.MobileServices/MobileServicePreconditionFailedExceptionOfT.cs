// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServicePreconditionFailedException<T> of
// the mobile-apps client library (not served by NuGet for net10.0).
namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// The typed form of the 412 answer: Item is the server's copy of the row.
    /// </summary>
    public class MobileServicePreconditionFailedException<T> : MobileServicePreconditionFailedException
    {
        public MobileServicePreconditionFailedException(MobileServiceInvalidOperationException source, T item)
            : base(source, source.Value)
        {
            Item = item;
        }

        public T Item { get; private set; }
    }
}
