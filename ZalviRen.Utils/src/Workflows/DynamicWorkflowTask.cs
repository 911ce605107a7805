/*
 * Adapts WorkflowTask to delegates: the constructor stores optional init and run callbacks, and
 * the OnInit and OnRun overrides invoke them with the task itself so a callback can read or set
 * its members; a missing callback makes that step do nothing.
 */
using System;

namespace ZalviRen.Utils.Workflows
{
    public class DynamicWorkflowTask : WorkflowTask
    {
        private readonly Action<DynamicWorkflowTask> _onInit;
        private readonly Action<DynamicWorkflowTask> _onRun;

        public DynamicWorkflowTask(Action<DynamicWorkflowTask> onInit = null, Action<DynamicWorkflowTask> onRun = null, int localWorkTotal = 1)
        {
            _onInit = onInit;
            _onRun = onRun;
            LocalWorkTotal = localWorkTotal;
        }

        protected override void OnInit()
        {
            if (_onInit != null) _onInit(this);
        }

        protected override void OnRun()
        {
            if (_onRun != null) _onRun(this);
        }
    }
}
