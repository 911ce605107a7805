/*
 * Runs the offline-sync push for Azure Mobile Services table operations. Each queued operation
 * goes through ExecuteTableOperationAsync, which skips tables registered with Exclude, reports
 * failures to the log and AppAnalytics, and then either aborts the push, returns a result, or
 * rethrows. After the push, OnPushCompleteAsync takes each recorded error through a fixed chain:
 * precondition resolution, the SiteAssignment patch, duplicate-insert and missing-update handling,
 * and finally a catastrophic revert or discard of the local item. The only instance state is the
 * set of excluded table names, so Exclude has to be called before a push for it to affect that
 * push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using ZalviRen.Utils.Logging;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;

namespace ZalviRen.Redbox.Application.Models.Sync
{
    public class DefaultSyncHandler : IMobileServiceSyncHandler
    {
        /// <summary>
        /// Table names whose operations ExecuteTableOperationAsync skips by returning null without
        /// calling ExecuteAsync. The set is filled only through Exclude and is never cleared, and
        /// adding a name twice has no effect.
        /// </summary>
        private readonly HashSet<string> _excludedTables = new HashSet<string>();
        private static readonly ILog Log = LogProvider.For<DefaultSyncHandler>();

        public void Exclude<T>(MobileServiceClient client)
        {
            // The name is resolved through the client's own contract resolver, so it matches
            // operation.Table.TableName during the push and not the CLR type name of T.
            _excludedTables.Add(client.SerializerSettings.ContractResolver.ResolveTableName(typeof(T)));
        }

        /// <summary>
        /// Logs a field-by-field comparison of the local item against the server's copy for an
        /// insert or update conflict. If fetching the server copy fails, that failure is tracked
        /// and logged but not rethrown, so the dump still runs with serverItem left null. Only the
        /// server item's keys are iterated, so a field that exists only in the local item is not
        /// printed.
        /// </summary>
        private static async Task LogConflict(IMobileServiceTableOperation operation,
                                      MobileServiceInvalidOperationException error)
        {
            JObject serverItem = null;
            try
            {
                serverItem = await RetrieveServerItem(operation, error).ConfigureAwait(false);
            }
            catch (MobileServiceInvalidOperationException logEx)
            {
                AppAnalytics.TrackException(logEx, "Failed to retrieve server item", new Dictionary<string, string>
                    {
                        {"operationKind", operation.Kind.ToString()},
                        {"operationTable", operation.Table.TableName},
                        {"itemId", (string) operation.Item[MobileServiceSystemColumns.Id]}
                    }
                );
                Log.Error("RetrieveServerItem failed: " + logEx.Message);
            }

            Log.Error($"====== {operation.Kind} Conflict: {operation.Table.TableName} =====");
            if (serverItem != null)
            {
                foreach (var key in serverItem.Properties().Select(p => p.Name))
                {
                    Log.Error($"Key: {key}, Local Item: {operation.Item[key]}, Server Item: {serverItem?[key] ?? "" }");
                }
            }
            else
            {
                Log.Error("No server item available");
            }

            Log.Error("========================================");
        }

        /// <summary>
        /// Parses the JSON range value into a ReservedJsonHexIdSet and turns it back into a string,
        /// with both steps keyed on the current user's mobile device id taken from the App
        /// singleton. TrySiteAssignmentPatchConflictHandling uses it to rewrite the bank fields
        /// before the operation is resubmitted.
        /// </summary>
        private static string ConvertToRangeString(string jsonRange)
        {
            var hexSet = ReservedJsonHexIdSet.FromString(jsonRange,
                             App.GetInstance.Models.CurrentUserMobileDeviceId);

            return hexSet.ToString(App.GetInstance.Models.CurrentUserMobileDeviceId);
        }

        /// <summary>
        /// Uses the server item carried in the exception's Value when there is one. Only when the
        /// server sent none does it look the item up by its Id through the operation's table. A
        /// failed lookup propagates to LogConflict, which catches only
        /// MobileServiceInvalidOperationException.
        /// </summary>
        private static async Task<JObject> RetrieveServerItem(IMobileServiceTableOperation operation,
                                                      MobileServiceInvalidOperationException error)
        {
            var result = error.Value;
            if (result == null) // not returned by server
            {
                var id = (string) operation.Item[MobileServiceSystemColumns.Id];
                result = (JObject) await operation.Table.LookupAsync(id).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Executes one queued operation. It returns the server result on success and the local
        /// item for a failed operation that is neither an insert nor an update. It returns null for
        /// excluded tables, for 500 errors, and after aborting on a plain
        /// InvalidOperationException. Insert and update conflicts, precondition failures and
        /// SiteAssignment update 500s are rethrown.
        /// </summary>
        public async Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation)
        {
            if (_excludedTables.Contains(operation.Table.TableName)) return null;

            // The id is read before executing so that the log lines in every catch can name the
            // item.
            var itemId = (string) operation.Item[MobileServiceSystemColumns.Id];
            try
            {
                return await operation.ExecuteAsync().ConfigureAwait(false);
            }
            catch (MobileServicePreconditionFailedException preconditionException)
            {
                // This catch must stay ahead of the MobileServiceInvalidOperationException catch,
                // because precondition failures derive from that type and would otherwise get the
                // general handling below. A 412 status among the push errors is later routed to
                // ApplyPreconditionResolution.
                Log.Info($"PreconditionFailedException on table '{operation.Table.TableName}' while attempting a(n) {operation.Kind}, Id: {itemId}");
                throw preconditionException;
            }
            catch (MobileServiceInvalidOperationException exception)
            {
                AppAnalytics.TrackException(exception, "MS Invalid operation", new Dictionary<string, string>
                {
                    {"operationKind", operation.Kind.ToString()},
                    {"operationTable", operation.Table.TableName},
                    {"itemId", (string) operation.Item[MobileServiceSystemColumns.Id]},
                    {"statusCode", exception.Response.StatusCode.ToString()}
                });
                // Reading the response body can fail on its own. That failure is tracked and
                // logged without replacing the original exception, which the steps below still
                // need.
                try
                {
                    var errorMessageContent = await exception.Response.Content.ReadAsStringAsync()
                                                             .ConfigureAwait(false);
                    Log.Error("ExecuteTableOperationAsync failed: " + errorMessageContent);
                }
                catch (Exception logEx)
                {
                    AppAnalytics.TrackException(logEx, "Failed to retrieve MobileServiceInvalidOperationException message content", new Dictionary<string, string>
                    {
                        {"operationKind", operation.Kind.ToString()},
                        {"operationTable", operation.Table.TableName},
                        {"itemId", (string) operation.Item[MobileServiceSystemColumns.Id]},
                        {"statusCode", exception.Response.StatusCode.ToString()}
                    });
                    Log.Error("Failed to retrieve MobileServiceInvalidOperationException error message content: " + logEx.ToString());
                }
                // A 500 aborts the whole push and returns no result for this operation. The
                // exception is a SiteAssignment update, which is rethrown instead; this is the
                // case that TrySiteAssignmentPatchConflictHandling patches in OnPushCompleteAsync.
                if (exception.Response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    if (IsSiteAssignmentConflict(operation.Kind, operation.Table.TableName))
                    {
                        throw exception;
                    }

                    Log.Info($"Internal server error on table '{operation.Table.TableName}' while attempting a(n) {operation.Kind}, Id: {itemId}");
                    operation.AbortPush();
                    return null;
                }

                Log.Info(
                    $"Encountered sync conflict on table '{operation.Table.TableName}' while attempting a(n) {operation.Kind}, Id: {itemId}");

                Log.Info($"Sync conflict item: {operation.Item}");
                Log.Info(
                    $"MobileServiceInvalidOperationException RequestUri: {exception.Request.RequestUri}, Response.StatusCode: {exception.Response.StatusCode}, Response.ReasonPhrase: {exception.Response.ReasonPhrase}");

                // Inserts and updates have the server copy logged and are rethrown for resolution
                // after the push. Any other kind, such as a delete, is treated as done by
                // returning the local item as its result.
                switch (operation.Kind)
                {
                    case MobileServiceTableOperationKind.Insert:
                    case MobileServiceTableOperationKind.Update:
                        {
                            await LogConflict(operation, exception).ConfigureAwait(false);
                            throw exception;
                        }

                    default:
                        return operation.Item;
                }
            }
            catch (InvalidOperationException exception)
            {
                // This catch only receives InvalidOperationExceptions that the catches above did
                // not take. It aborts the push and then falls through to return null.
                AppAnalytics.TrackException(exception, "Invalid operation", new Dictionary<string, string>
                {
                    {"operationKind", operation.Kind.ToString()},
                    {"operationTable", operation.Table.TableName},
                    {"itemId", (string) operation.Item[MobileServiceSystemColumns.Id]}
                });
                Log.Error($"Unhandled invalid operation on table '{operation.Table.TableName}' while attempting a(n) {operation.Kind}, Id: {itemId}");
                Log.Error(exception.ToString());
                operation.AbortPush();
            }

            return null;
        }

        /// <summary>
        /// Handles a 412 by copying the server's version onto the local item and replacing the
        /// pending operation's item with it. The next push then sends the local field values with
        /// the server's current version. If there is no server result there is nothing to copy, so
        /// only an error is recorded and the operation is left unchanged.
        /// </summary>
        private async Task ApplyPreconditionResolution(MobileServiceTableOperationError error)
        {
            var operationKind = error.OperationKind;
            var tableName = error.TableName;

            Log.Error($"====== Precondition resolution: {operationKind}/{tableName} =====");
            // Only InvalidOperationException from the update is caught here; the log line after
            // UpdateOperationAsync runs only when the update succeeded.
            if (error.Result != null)
            {
                try
                {
                    var serverVersion = error.Result[MobileServiceSystemColumns.Version];
                    error.Item[MobileServiceSystemColumns.Version] = serverVersion;
                    await error.UpdateOperationAsync(error.Item).ConfigureAwait(false);
                    Log.Error(
                        $"Updating local item {error.Item[MobileServiceSystemColumns.Id]} version to {serverVersion} ");

                }
                catch (InvalidOperationException logEx)
                {
                    AppAnalytics.TrackException(logEx, "Failed to resolve precondition", new Dictionary<string, string>
                    {
                        {"operationKind", operationKind.ToString()},
                        {"operationTable", tableName},
                        {"itemId", (string) error.Item[MobileServiceSystemColumns.Id]}
                    });
                    Log.Error(logEx.ToString());
                }
            }
            else
            {
                AppAnalytics.TrackError("Precondition resolution", "Missing server data", new Dictionary<string, string>
                    {
                        {"operationKind", operationKind.ToString()},
                        {"operationTable", tableName},
                        {"itemId", (string) error.Item[MobileServiceSystemColumns.Id]}
                    }
                );
                Log.Error("Missing server item data!");
            }

            Log.Error("========================================");
        }

        /// <summary>
        /// True only for an Update on the table named exactly "SiteAssignment", compared
        /// case-sensitively. It is shared by ExecuteTableOperationAsync, which rethrows such 500s
        /// instead of aborting, and by the post-push patch handling.
        /// </summary>
        private bool IsSiteAssignmentConflict(MobileServiceTableOperationKind operationKind, string tableName)
        {
            return
                operationKind == MobileServiceTableOperationKind.Update &&
                tableName == "SiteAssignment";
        }

        /// <summary>
        /// For a SiteAssignment update, rewrites the two bank fields through ConvertToRangeString
        /// and replaces the pending operation's item. It reports handled whenever the kind and
        /// table match, even if the rewrite or update threw, so such errors never reach the
        /// specific or catastrophic handlers. Any other error returns false.
        /// </summary>
        private async Task<bool> TrySiteAssignmentPatchConflictHandling(MobileServiceTableOperationError error)
        {
            bool handled = false;

            var operationKind = error.OperationKind;
            var tableName = error.TableName;

            if (IsSiteAssignmentConflict(operationKind, tableName))
            {
                Log.Error("Attempting SiteAssignement patch conflict resolution");
                try
                {
                    var localItem = error.Item;

                    List<string> fieldList = new List<string>();
                    fieldList.Add("networkAddressBankByUserMobileId");
                    fieldList.Add("groupIdBankByUserMobileId");
                    foreach (var fieldName in fieldList)
                    {
                        var fieldValue = localItem[fieldName];
                        // A field missing from the local item reads as null and is skipped, so it
                        // stays missing instead of being added.
                        if (fieldValue != null)
                        {
                            localItem[fieldName] = ConvertToRangeString(fieldValue.ToString());
                        }
                    }

                    await error.UpdateOperationAsync(localItem).ConfigureAwait(false);
                }
                catch (InvalidOperationException logEx)
                {
                    AppAnalytics.TrackException(logEx, "Failed to patch SiteAssignement", new Dictionary<string, string>
                    {
                        {"operationKind", operationKind.ToString()},
                        {"operationTable", tableName},
                        {"itemId", (string) error.Item[MobileServiceSystemColumns.Id]}
                    });
                    Log.Error("SiteAssignement patch conflict resolution unsuccessful: " + logEx.ToString());
                }

                handled = true;
            }

            return handled;
        }

        /// <summary>
        /// Handles two known server errors, and only when the server returned a result. An insert
        /// rejected with 400 whose result text contains "duplicate" has its insert cancelled and
        /// keeps the local item. An update answered with 404 has its operation cancelled and the
        /// local item discarded. It returns true only when the chosen cancel call succeeded;
        /// otherwise the error falls through to ApplyCatastrophicResolution.
        /// </summary>
        private async Task<bool> AttemptSpecificErrorConflictHandling(MobileServiceTableOperationError error)
        {
            bool handled = false;

            if (error.Result != null)
            {
                var operationKind = error.OperationKind;

                String errorResult = error.Result.ToString();
                Log.Error("Specific error: " + errorResult);

                Exception conflictException = null;
                if (operationKind == MobileServiceTableOperationKind.Insert)
                {
                    // The substring test is ordinal and case-sensitive, so a body containing
                    // "duplicate key" matches but one containing only "Duplicate" does not.
                    if (error.Status == System.Net.HttpStatusCode.BadRequest && errorResult.Contains("duplicate"))
                    {
                        try
                        {
                            Log.Error("Insert conflict resolution: Cancel and Update item");
                            await error.CancelAndUpdateItemAsync(error.Item).ConfigureAwait(false);
                            handled = true;
                        }
                        catch (InvalidOperationException logEx)
                        {
                            AppAnalytics.TrackException(logEx, "Failed to cancel and update item", new Dictionary<string, string>
                            {
                                {"operationKind", operationKind.ToString()},
                                {"operationTable", error.TableName},
                                {"itemId", (string) error.Item[MobileServiceSystemColumns.Id]}
                            });
                            conflictException = logEx;
                        }
                    }
                }
                else if (operationKind == MobileServiceTableOperationKind.Update)
                {
                    if (error.Status == System.Net.HttpStatusCode.NotFound)
                    {
                        try
                        {
                            Log.Error($"Update conflict resolution: Cancel and Discard item");
                            await error.CancelAndDiscardItemAsync().ConfigureAwait(false);
                            handled = true;
                        }
                        catch (InvalidOperationException logEx)
                        {
                            AppAnalytics.TrackException(logEx, "Failed to cancel and discard item", new Dictionary<string, string>
                            {
                                {"operationKind", operationKind.ToString()},
                                {"operationTable", error.TableName},
                                {"itemId", (string) error.Item[MobileServiceSystemColumns.Id]}
                            });
                            conflictException = logEx;
                        }
                    }
                }

                if (conflictException != null)
                {
                    Log.Error("Specific error conflict handling unsuccessful: " + conflictException.ToString());
                }

            }

            return handled;
        }

        /// <summary>
        /// This is the last resort after the other handlers decline. It logs every local field,
        /// then either replaces the local item with the server copy or deletes it, and drops the
        /// pending operation in both cases. A failure of either cancel call is tracked and logged,
        /// not rethrown.
        /// </summary>
        private async Task ApplyCatastrophicResolution(MobileServiceTableOperationError error)
        {
            Log.Error("====== Catastrophic Failure item: " + error.TableName + " =====");
            foreach (var key in error.Item.Properties().Select(p => p.Name))
            {
                Log.Error($"Key: {key}, Local Item: {error.Item[key]}");
            }

            Log.Error("========================================");

            // Reverting needs the server copy in error.Result. An update without it is discarded
            // like an insert or delete, so the local changes are lost.
            if ((error.OperationKind == MobileServiceTableOperationKind.Update) && (error.Result != null))
            {
                Log.Error("@@Sync: Operation catastrophically failed! Data reverted locally.");

                try
                {
                    await error.CancelAndUpdateItemAsync(error.Result);
                }
                catch (InvalidOperationException logEx)
                {
                    AppAnalytics.TrackException(logEx, "CancelAndUpdateItemAsync error", new Dictionary<string, string>
                    {
                        {"operationKind", error.OperationKind.ToString()},
                        {"operationTable", error.TableName},
                        {"itemId", (string) error.Item[MobileServiceSystemColumns.Id]}
                    });
                    Log.Error("Megacatastrophic error regarding 'CancelAndUpdateItemAsync': " + logEx.ToString());
                }
            }
            else
            {
                Log.Error("@@Sync: Operation catastrophically failed! Data locally discarded.");

                try { 
                await error.CancelAndDiscardItemAsync().ConfigureAwait(false);
                }
                catch (InvalidOperationException logEx)
                {
                    AppAnalytics.TrackException(logEx, "CancelAndDiscardItemAsync error", new Dictionary<string, string>
                    {
                        {"operationKind", error.OperationKind.ToString()},
                        {"operationTable", error.TableName},
                        {"itemId", (string) error.Item[MobileServiceSystemColumns.Id]}
                    });
                    Log.Error("Megacatastrophic error regarding 'CancelAndDiscardItemAsync': " + logEx.ToString());
                }
            }
        }

        /// <summary>
        /// Runs after a push and routes each error through a fixed chain where the first handler
        /// that applies wins. A 412 goes to ApplyPreconditionResolution. Otherwise the
        /// SiteAssignment patch is tried, then the specific-error handling, and if neither reports
        /// handled, the catastrophic resolution. Errors are processed one at a time in collection
        /// order, each awaited before the next.
        /// </summary>
        public async Task OnPushCompleteAsync(MobileServicePushCompletionResult result)
        {
            if (result.Errors.Count > 0)
            {
                foreach (var error in result.Errors)
                {
                    if (error.Status == HttpStatusCode.PreconditionFailed)
                    {
                        await ApplyPreconditionResolution(error).ConfigureAwait(false);
                    }
                    else if (!await TrySiteAssignmentPatchConflictHandling(error).ConfigureAwait(false))
                    {
                        if (!await AttemptSpecificErrorConflictHandling(error).ConfigureAwait(false))
                        {
                            await ApplyCatastrophicResolution(error).ConfigureAwait(false);
                        }
                    }
                }
            }
            else
            {
                Log.Info("@@Sync: Operation completed successfully");
            }
        }
    }
}
