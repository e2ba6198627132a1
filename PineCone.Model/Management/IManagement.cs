/*
 * Administrative contract for a workflow service. It registers and deprecates domains, workflow
 * types and activity types, lists them per domain, and inspects or terminates workflow executions
 * along with their activity executions and events. Registrations take a host name and integer
 * timeouts, and workflow types also take a separate decision timeout.
 */
using System.Collections.Generic;

namespace PineCone.Model.Management
{
    public interface IManagement
    {
        void DepricateActivityType(string activityTypeName, string version);
        void DepricateDomain(string domainName);
        void DepricateWorkflowType(string workflowTypeName, string version);

        void RegisterActivityType(string activityTypeName, string version, string hostName, int timeout, string domainName);

        void RegisterWorkflowType(string workflowTypeName, string version, string hostName, int timeout, int decisionTimeout, string domainName);
        void RegisterDomain(string domainName);

        List<Domain> GetDomains();
        List<ActivityType> GetActivityTypes(string domainName);
        List<WorkflowType> GetWorkflowTypes(string domainName);

        void TerminateWorkflow(string workflowExecution);
        List<WorkflowExecution> GetWorkflowExecutions(string domainName);
        List<ActivityExecution> GetActivityExecution(string workflowExeecution);
        List<Event> GetWorkflowEvents(string workflowExeecution);

    }
}
