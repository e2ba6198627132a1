/*
 * Read models returned by IManagement: workflow and activity executions, their events, registered
 * types and domains. Every time, timeout and status field is a string, so callers must parse these
 * values themselves.
 */
namespace PineCone.Model.Management
{
    public class WorkflowExecution
    {

        public string WorkflowExecutionID { get; set; }

        public string ExecutionStatusID { get; set; }

        public string StartTime { get; set; }

        public string EndTime { get; set; }

        /// <summary>
        /// Identifies the parent execution when one workflow is started by another.
        /// </summary>
        public string ParentWorkflowExecutionID { get; set; }

        public WorkflowType WorkflowType { get; set; }


    }

    public class WorkflowType
    {

        public string WorkflowTypeName { get; set; }

        public string Version { get; set; }

        public string HostName { get; set; }

        public string RegistrationStatus { get; set; }

        /// <summary>
        /// Stored as a string, even though RegisterWorkflowType takes the timeout as an int.
        /// </summary>
        public string Timeout { get; set; }

        /// <summary>
        /// Passed as an int, separately from Timeout, when the workflow type is registered.
        /// </summary>
        public string DecisionTimeout { get; set; }

        public string Created { get; set; }

    }

    public class ActivityExecution
    {

        /// <summary>
        /// Ties this activity execution to the workflow execution it ran in.
        /// </summary>
        public string WorkflowExecutionID { get; set; }

        public string ExecutionStatusID { get; set; }

        public string StartTime { get; set; }

        public string EndTime { get; set; }

        public string ScheduleTime { get; set; }

        public string Input { get; set; }

        public string Result { get; set; }

        public string ActivityExecutionID { get; set; }

        public ActivityType ActivityType { get; set; }

    }

    public class Event
    {
        public string EventExecutionID { get; set; }

        public string WorkflowExecutionID { get; set; }

        public string EventTimestamp { get; set; }

        public string Data { get; set; }

        public string EventID { get; set; }

        public string MetaData { get; set; }

        public string EventName { get; set; }

    }


    public class ActivityType
    {
        public string ActivityTypeName { get; set; }
        public string Version { get; set; }
        public string HostName { get; set; }
        public string RegistrationStatus { get; set; }
        /// <summary>
        /// String form of the int timeout given to RegisterActivityType.
        /// </summary>
        public string Timeout { get; set; }
        public string Created { get; set; }


    }

    public class Domain
    {
        public string Name { get; set; }

        public string RegistrationStatus { get; set; }

    }
 
}
