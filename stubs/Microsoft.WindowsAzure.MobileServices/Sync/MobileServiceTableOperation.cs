// Stand-in for the queued table operation of the mobile-apps client library (not served by NuGet
// for net10.0).
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// One queued local change: kept in the store's "__operations" table until a push sends it.
    /// </summary>
    internal class MobileServiceTableOperation : IMobileServiceTableOperation
    {
        private JObject _item;

        public MobileServiceTableOperation(string id, long sequence, MobileServiceTableOperationKind kind, string tableName, string itemId, JObject item, MobileServiceClient client)
        {
            Id = id;
            Sequence = sequence;
            Kind = kind;
            TableName = tableName;
            ItemId = itemId;
            _item = item;
            Table = new MobileServiceTable(tableName, client);
        }

        public string Id { get; private set; }

        public long Sequence { get; private set; }

        public MobileServiceTableOperationKind Kind { get; internal set; }

        public string TableName { get; private set; }

        public string ItemId { get; private set; }

        public IMobileServiceTable Table { get; private set; }

        public JObject Item
        {
            get { return _item; }
            set
            {
                _item = value;
                Edits++;
            }
        }

        /// <summary>
        /// Counts changes of Item, so a push can tell whether the row changed while it was sent.
        /// </summary>
        public int Edits { get; private set; }

        public bool IsAborted { get; private set; }

        /// <summary>
        /// The token of the push that is sending this operation.
        /// </summary>
        public CancellationToken PushToken { get; set; }

        public void AbortPush()
        {
            IsAborted = true;
        }

        public void ResetAbort()
        {
            IsAborted = false;
        }

        public async Task<JObject> ExecuteAsync()
        {
            var table = (MobileServiceTable)Table;
            switch (Kind)
            {
                case MobileServiceTableOperationKind.Insert:
                    return await table.InsertAsync(Item, PushToken).ConfigureAwait(false);
                case MobileServiceTableOperationKind.Update:
                    return await table.UpdateAsync(Item, PushToken).ConfigureAwait(false);
                case MobileServiceTableOperationKind.Delete:
                    return await table.DeleteAsync(Item, PushToken).ConfigureAwait(false);
                default:
                    throw new InvalidOperationException("Unknown operation kind " + Kind);
            }
        }

        public JObject ToStoreRow()
        {
            return new JObject
            {
                [MobileServiceSystemColumns.Id] = Id,
                ["sequence"] = Sequence,
                ["kind"] = Kind.ToString(),
                ["tableName"] = TableName,
                ["itemId"] = ItemId,
                ["item"] = Item
            };
        }

        public static MobileServiceTableOperation FromStoreRow(JObject row, MobileServiceClient client)
        {
            var kind = (MobileServiceTableOperationKind)Enum.Parse(typeof(MobileServiceTableOperationKind), (string)row["kind"]);
            return new MobileServiceTableOperation((string)row[MobileServiceSystemColumns.Id], (long)row["sequence"], kind,
                (string)row["tableName"], (string)row["itemId"], row["item"] as JObject, client);
        }
    }
}
