/*
 * Starts a workflow type and version in a domain through a provider.
 */
namespace PineCone.Model.Orchestration
{
    public interface IOrchestrationInitiator
    {
        void InitiateWorkflow(string workflowTypeName, string version, string domain, IWorkflowProvider provider);

    }
}
