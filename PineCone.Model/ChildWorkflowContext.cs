/*
 * Tracks one child workflow started by a parent: its ID, type, host, payload, retry count, version
 * and status.
 */
using PineCone.Model.Orchestration;


namespace PineCone.Model
{
    public class ChildWorkflowContext
    {
        public string WorkflowID { get; set; }
        public string WorkflowTypeName { get; set; }
        public string HostName { get; set; }
        public string Data { get; set; }
        public int Retries { get; set; }
        public string Version { get; set; }
        public Status Status { get; set; }

     

    }
}
