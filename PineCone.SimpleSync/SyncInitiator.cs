/*
 * Starts a workflow through the given provider, with a JSON input that holds a fixed Name and a
 * new GUID as Id.
 */
using System;

using PineCone.Model;
using PineCone.Model.Orchestration;

using Newtonsoft.Json;

namespace PineCone.SimpleSync
{
    public class SyncInitiator : IOrchestrationInitiator
    {
        public void InitiateWorkflow(string workflowTypeName, string version, string domain, IWorkflowProvider provider)
        {
            // The input is built the way SyncRunner builds its output.
            string input = JsonConvert.SerializeObject(new {
                Name = "DemoSample",
                Id = Guid.NewGuid().ToString()
            });

            // Each call makes a fresh Id, so repeated starts send different inputs.
            provider.InitiateWorkflow(workflowTypeName, version, domain, input);
        }
    }
}
