/*
 * Tracks one activity inside a workflow execution: its identity, host, payload, retry count,
 * version and orchestration status.
 */
using PineCone.Model.Orchestration;


namespace PineCone.Model
{
    public class ActivityContext
    {
        public string ActivityID { get; set; }
        public string ActivityName { get; set; }
        public string HostName { get; set; }
        public string Data { get; set; }
        public int Retries { get; set; }
        public string Version { get; set; }
        public Status Status { get; set; }
    }
}
