/*
 * Callback signature for handlers that receive a single WorkflowTask.
 */
namespace ZalviRen.Utils.Workflows
{
    public delegate void WorkflowEventHandler(WorkflowTask task);
}
