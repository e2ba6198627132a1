/*
 * Carries one unit of activity work between a workflow provider and a worker, together with its
 * outcome: a status of SUCCESS, FAIL or TIMEOUT and an optional error.
 */
namespace PineCone.Model.Activity
{
    public class ActivityInstance
    {

        public string Data { get; set; }

        public string ReferenceToken { get; set; }

        public TaskStatus Status { get; set; }

        public TaskError Error { get; set; }

        public string ActivityID { get; set; }

        public string WorkflowID { get; set; }

        public string ActivityTypeName { get; set; }

        public string ActivityTypeVersion { get; set; }

    }

    public enum TaskStatus
    {
        SUCCESS,
        FAIL,
        TIMEOUT
    }
}
