// Stand-in for Amazon's SWF client (package AWSSDK.SimpleWorkflow): the request, answer and history types
// that AWSWorkflowProvider uses, with only the members it sets or reads.
using System;
using System.Collections.Generic;

namespace Amazon.SimpleWorkflow.Model
{
    public class TaskList { public string Name { get; set; } }

    public class ActivityType { public string Name { get; set; } public string Version { get; set; } }

    public class WorkflowType { public string Name { get; set; } public string Version { get; set; } }

    /// <summary>
    /// Holds only WorkflowId; the SDK's type also has RunId, so the run of an execution is not
    /// kept.
    /// </summary>
    public class WorkflowExecution { public string WorkflowId { get; set; } }

    /// <summary>
    /// The SDK request also has TaskList, ChildPolicy, timeouts, TagList and more; with them absent
    /// here, none of them are ever sent.
    /// </summary>
    public class StartWorkflowExecutionRequest
    {
        public string Domain { get; set; }
        public string WorkflowId { get; set; }
        public WorkflowType WorkflowType { get; set; }
        public string Input { get; set; }
    }

    public class PollForDecisionTaskRequest
    {
        public string Domain { get; set; }
        public string Identity { get; set; }
        public TaskList TaskList { get; set; }
        public string NextPageToken { get; set; }
    }

    public class PollForDecisionTaskResponse { public DecisionTask DecisionTask { get; set; } }

    public class DecisionTask
    {
        public string TaskToken { get; set; }
        public List<HistoryEvent> Events { get; set; }
        public string NextPageToken { get; set; }
    }

    /// <summary>
    /// Has no EventId or EventTimestamp, and attributes of other event types are dropped when the
    /// answer is read, since Newtonsoft ignores unknown JSON members by default.
    /// </summary>
    public class HistoryEvent
    {
        public EventType EventType { get; set; }
        public WorkflowExecutionStartedEventAttributes WorkflowExecutionStartedEventAttributes { get; set; }
        public ActivityTaskScheduledEventAttributes ActivityTaskScheduledEventAttributes { get; set; }
        public ActivityTaskCompletedEventAttributes ActivityTaskCompletedEventAttributes { get; set; }
        public MarkerRecordedEventAttributes MarkerRecordedEventAttributes { get; set; }
        public StartChildWorkflowExecutionInitiatedEventAttributes StartChildWorkflowExecutionInitiatedEventAttributes { get; set; }
        public ChildWorkflowExecutionCompletedEventAttributes ChildWorkflowExecutionCompletedEventAttributes { get; set; }
        public ChildWorkflowExecutionFailedEventAttributes ChildWorkflowExecutionFailedEventAttributes { get; set; }
        public ChildWorkflowExecutionTimedOutEventAttributes ChildWorkflowExecutionTimedOutEventAttributes { get; set; }
        public ChildWorkflowExecutionTerminatedEventAttributes ChildWorkflowExecutionTerminatedEventAttributes { get; set; }
    }

    public class WorkflowExecutionStartedEventAttributes
    {
        public string Input { get; set; }
        public WorkflowType WorkflowType { get; set; }
    }

    public class ActivityTaskScheduledEventAttributes
    {
        public string ActivityId { get; set; }
        public ActivityType ActivityType { get; set; }
        public string Input { get; set; }
        public TaskList TaskList { get; set; }
    }

    public class ActivityTaskCompletedEventAttributes { public string Result { get; set; } }

    public class MarkerRecordedEventAttributes { public string MarkerName { get; set; } public string Details { get; set; } }

    public class StartChildWorkflowExecutionInitiatedEventAttributes
    {
        public string WorkflowId { get; set; }
        public WorkflowType WorkflowType { get; set; }
        public string Input { get; set; }
        public TaskList TaskList { get; set; }
    }

    public class ChildWorkflowExecutionCompletedEventAttributes
    {
        public WorkflowExecution WorkflowExecution { get; set; }
        public string Result { get; set; }
    }

    public class ChildWorkflowExecutionFailedEventAttributes { public WorkflowExecution WorkflowExecution { get; set; } }

    public class ChildWorkflowExecutionTimedOutEventAttributes { public WorkflowExecution WorkflowExecution { get; set; } }

    public class ChildWorkflowExecutionTerminatedEventAttributes { public WorkflowExecution WorkflowExecution { get; set; } }

    public class RespondDecisionTaskCompletedRequest
    {
        public string TaskToken { get; set; }
        public List<Decision> Decisions { get; set; }
    }

    public class Decision
    {
        public DecisionType DecisionType { get; set; }
        public ScheduleActivityTaskDecisionAttributes ScheduleActivityTaskDecisionAttributes { get; set; }
        public RecordMarkerDecisionAttributes RecordMarkerDecisionAttributes { get; set; }
        public CompleteWorkflowExecutionDecisionAttributes CompleteWorkflowExecutionDecisionAttributes { get; set; }
        public FailWorkflowExecutionDecisionAttributes FailWorkflowExecutionDecisionAttributes { get; set; }
        public StartChildWorkflowExecutionDecisionAttributes StartChildWorkflowExecutionDecisionAttributes { get; set; }
    }

    public class ScheduleActivityTaskDecisionAttributes
    {
        public string ActivityId { get; set; }
        public ActivityType ActivityType { get; set; }
        public string Input { get; set; }
        public string Control { get; set; }
        public TaskList TaskList { get; set; }
    }

    public class RecordMarkerDecisionAttributes { public string MarkerName { get; set; } public string Details { get; set; } }

    public class CompleteWorkflowExecutionDecisionAttributes { public string Result { get; set; } }

    public class FailWorkflowExecutionDecisionAttributes { public string Reason { get; set; } public string Details { get; set; } }

    public class StartChildWorkflowExecutionDecisionAttributes
    {
        public string WorkflowId { get; set; }
        public WorkflowType WorkflowType { get; set; }
        public string Input { get; set; }
        public string Control { get; set; }
        public TaskList TaskList { get; set; }
    }

    public class PollForActivityTaskRequest
    {
        public string Domain { get; set; }
        public string Identity { get; set; }
        public TaskList TaskList { get; set; }
    }

    public class PollForActivityTaskResponse { public ActivityTask ActivityTask { get; set; } }

    public class ActivityTask
    {
        public string TaskToken { get; set; }
        public string ActivityId { get; set; }
        public ActivityType ActivityType { get; set; }
        public string Input { get; set; }
        public WorkflowExecution WorkflowExecution { get; set; }
    }

    public class RespondActivityTaskCompletedRequest { public string TaskToken { get; set; } public string Result { get; set; } }

    public class RespondActivityTaskFailedRequest
    {
        public string TaskToken { get; set; }
        public string Reason { get; set; }
        public string Details { get; set; }
    }

    public class ListClosedWorkflowExecutionsRequest
    {
        public string Domain { get; set; }
        public ExecutionTimeFilter StartTimeFilter { get; set; }
        public WorkflowExecutionFilter ExecutionFilter { get; set; }
    }

    public class ExecutionTimeFilter { public DateTime OldestDate { get; set; } public DateTime LatestDate { get; set; } }

    public class WorkflowExecutionFilter { public string WorkflowId { get; set; } }

    public class ListClosedWorkflowExecutionsResponse { public WorkflowExecutionInfos WorkflowExecutionInfos { get; set; } }

    /// <summary>
    /// The SDK's type also carries NextPageToken; without it only the first page of closed
    /// executions is seen.
    /// </summary>
    public class WorkflowExecutionInfos { public List<WorkflowExecutionInfo> ExecutionInfos { get; set; } }

    /// <summary>
    /// Only CloseStatus; the SDK's type also gives the execution, its type and its timestamps.
    /// </summary>
    public class WorkflowExecutionInfo { public CloseStatus CloseStatus { get; set; } }
}
