/*
 * Runtime contract between orchestration and workers. Workers fetch scheduled activities per host
 * and report them back through CompleteActivity or FailActivity, as ActivityWorkerBase does.
 * Orchestration code reads the current workflow context, schedules steps, and completes, fails or
 * marks retries on a workflow. A workflow starts through either InitiateWorkflow or
 * RunSynchronousWorkflow, and both return a string.
 */
using PineCone.Model.Activity;
using System.Collections.Generic;


namespace PineCone.Model
{
    public interface IWorkflowProvider
    {
        WorkflowExecutionContext GetCurrentWorkflowContext(string hostName);

        void Schedule(string referenceToken, Step activity, List<Step> workflows, string inputData, string hostName);

        void CompleteWorkflow(WorkflowExecutionContext context);
        void FailWorkflow(WorkflowExecutionContext context);

        void MarkActivityWithRetryCount(WorkflowExecutionContext context);

        ActivityInstance GetScheduledActivity(string hostName);

        void CompleteActivity(ActivityInstance instance);

        void FailActivity(ActivityInstance instance);

        string InitiateWorkflow(string workflowTypeName, string version, string domain, string inputData);

        string RunSynchronousWorkflow(string workflowTypeName, string version, string domain, string inputData);


    }

    public enum WorkflowExecutionAction
    {
        WorkflowStarted,
        ActivityCompleted,
        ActivityFailed,
        ActivityTimedOut,
        ActivityMarkedWithRetryCount,
        ChildWorkflowCompleted,
        ChildWorkflowFailed,
        ChildWorkflowTimedOut,
        ChildWorkflowMarkedWithRetryCount
    }
}
