/*
 * Defines the exception type for workflow failures, with the three usual constructors forwarding
 * to Exception.
 */
using System;

namespace ZalviRen.Utils.Workflows
{
    /// <summary>Exception encountered when executing a workflow.</summary>
    public class WorkflowException: Exception
    {
        public WorkflowException() { }

        public WorkflowException(string message)
            : base(message) { }

        /// <summary>
        /// Keeps innerException as the wrapped cause.
        /// </summary>
        public WorkflowException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
