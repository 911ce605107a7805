// Stand-in for the table query of the mobile-apps client library (not served by NuGet for
// net10.0).
using System;
using System.Linq.Expressions;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// A table name with the predicate rows must match.
    /// </summary>
    internal class MobileServiceTableQuery<T> : IMobileServiceTableQuery<T>
    {
        private Func<T, bool> _compiled;

        public MobileServiceTableQuery(string tableName, Expression<Func<T, bool>> predicate)
        {
            TableName = tableName;
            Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }

        public string TableName { get; private set; }

        public Expression<Func<T, bool>> Predicate { get; private set; }

        public bool Matches(T item)
        {
            if (_compiled == null)
            {
                _compiled = Predicate.Compile();
            }
            return _compiled(item);
        }
    }
}
