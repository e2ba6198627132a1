/*
 * Reads and edits workflow definitions, each scoped by workflow type name and host name. Callers
 * can get the three outcome policies, the entry steps that start a workflow, and the steps that
 * follow a given step ID. Add, modify, delete and get work on whole WorkflowConfiguration objects.
 */
using PineCone.Model.Orchestration;
using System.Collections.Generic;

namespace PineCone.Model
{
    public interface IBusinessLogicProvider
    {
        TaskPolicy GetTaskSuccessPolicy(string workflowTypeName, string hostName);

        TaskPolicy GetTaskFailurePolicy(string workflowTypeName, string hostName);

        TaskPolicy GetTaskTimeOutPolicy(string workflowTypeName, string hostName);

        List<Step> GetEntryActivities(string workflowTypeName, string hostName);

        List<Step> GetNextActivities(string workflowTypeName, string stepID, string hostName);

        void AddWorkflow(WorkflowConfiguration workflowConfiguration, string hostName);

        void ModifyWorkflow(WorkflowConfiguration workflowConfiguration, string hostName);

        void DeleteWorkflow(string workflowTypeName, string hostName);

        WorkflowConfiguration GetWorkflow(string workflowTypeName, string hostName);
    }
}
