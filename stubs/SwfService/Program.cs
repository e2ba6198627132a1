// Stand-in for the Amazon SWF service: in memory, on the address in appsettings.json, with one domain
// (Domain) and the decision task list (TaskList) of a workflow started without one. It serves only the
// operations that AWSWorkflowProvider calls and records only the history it reads. No timeouts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.SimpleWorkflow;
using Amazon.SimpleWorkflow.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace SwfService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var service = new Service(app.Configuration["Domain"], app.Configuration["TaskList"]);
            app.MapPost("/", async (HttpRequest request) =>
            {
                string target = request.Headers["X-Amz-Target"];
                string body = await new StreamReader(request.Body).ReadToEndAsync();
                try
                {
                    string answer;
                    lock (service)
                        answer = JsonConvert.SerializeObject(service.Handle(target.Substring(target.IndexOf('.') + 1), body), Wire.Settings);
                    return Results.Content(answer, "application/x-amz-json-1.0");
                }
                catch (UnknownResourceFault fault)
                {
                    var error = new Dictionary<string, string> { ["__type"] = "com.amazonaws.swf.base.model#UnknownResourceFault", ["message"] = fault.Message };
                    return Results.Content(JsonConvert.SerializeObject(error), "application/x-amz-json-1.0", null, 400);
                }
            });
            app.Run();
        }
    }

    public class UnknownResourceFault : Exception
    {
        public UnknownResourceFault(string message) : base(message) { }
    }

    /// <summary>
    /// One workflow run: its history, the decision task it waits for or has out, and how it closed.
    /// </summary>
    public class Execution
    {
        public WorkflowExecution Id;
        public string TaskList;
        public Execution Parent;
        public DateTime Started = DateTime.UtcNow;
        public List<HistoryEvent> History = new List<HistoryEvent>();
        public bool DecisionPending = true;
        public string DecisionToken;
        public string CloseStatus;
    }

    public class OpenActivity
    {
        public Execution Execution;
        public ActivityTask Task;
        public string TaskList;
        public bool HandedOut;
    }

    public class Service
    {
        private readonly string _domain;
        private readonly string _taskList;
        private readonly List<Execution> _executions = new List<Execution>();
        private readonly List<OpenActivity> _activities = new List<OpenActivity>();

        public Service(string domain, string taskList)
        {
            _domain = domain;
            _taskList = taskList;
        }

        public object Handle(string operation, string body)
        {
            switch (operation)
            {
                case "StartWorkflowExecution":
                    var start = Read<StartWorkflowExecutionRequest>(body, r => r.Domain);
                    Start(start.WorkflowId, start.WorkflowType, start.Input, _taskList, null);
                    // Each start gets a new random runId that is never stored, and an ID already
                    // in use starts another run; Amazon SWF rejects a start whose workflowId is
                    // still open.
                    return new { runId = Guid.NewGuid().ToString() };
                case "PollForDecisionTask":
                    var decisionPoll = Read<PollForDecisionTaskRequest>(body, r => r.Domain);
                    var waiting = _executions.FirstOrDefault(e => e.CloseStatus == null && e.DecisionPending
                        && e.DecisionToken == null && e.TaskList == decisionPoll.TaskList.Name);
                    if (waiting == null)
                        return new DecisionTask();
                    waiting.DecisionPending = false;
                    waiting.DecisionToken = Guid.NewGuid().ToString();
                    // Only the token and events are filled; Amazon SWF also returns the workflow
                    // execution, its type and event IDs. Events here carry no eventId or
                    // timestamp.
                    return new DecisionTask { TaskToken = waiting.DecisionToken, Events = waiting.History };
                case "RespondDecisionTaskCompleted":
                    var answer = JsonConvert.DeserializeObject<RespondDecisionTaskCompletedRequest>(body, Wire.Settings);
                    var decided = _executions.FirstOrDefault(e => e.DecisionToken != null && e.DecisionToken == answer.TaskToken)
                        ?? throw new UnknownResourceFault("Unknown task token: " + answer.TaskToken);
                    decided.DecisionToken = null;
                    foreach (var decision in answer.Decisions ?? new List<Decision>())
                        Apply(decided, decision);
                    return new { };
                case "PollForActivityTask":
                    var activityPoll = Read<PollForActivityTaskRequest>(body, r => r.Domain);
                    var open = _activities.FirstOrDefault(a => !a.HandedOut && a.Execution.CloseStatus == null && a.TaskList == activityPoll.TaskList.Name);
                    if (open == null)
                        return new ActivityTask();
                    open.HandedOut = true;
                    return open.Task;
                case "RespondActivityTaskCompleted":
                    var completed = JsonConvert.DeserializeObject<RespondActivityTaskCompletedRequest>(body, Wire.Settings);
                    Close(completed.TaskToken, new HistoryEvent
                    {
                        EventType = EventType.ActivityTaskCompleted,
                        ActivityTaskCompletedEventAttributes = new ActivityTaskCompletedEventAttributes { Result = completed.Result }
                    });
                    return new { };
                case "RespondActivityTaskFailed":
                    var failed = JsonConvert.DeserializeObject<RespondActivityTaskFailedRequest>(body, Wire.Settings);
                    // The failure's reason and details are dropped, while Amazon SWF records them
                    // in the ActivityTaskFailed event.
                    Close(failed.TaskToken, new HistoryEvent { EventType = EventType.ActivityTaskFailed });
                    return new { };
                case "ListClosedWorkflowExecutions":
                    var list = Read<ListClosedWorkflowExecutionsRequest>(body, r => r.Domain);
                    // Any close-status, type or tag filter is ignored, and the start-time filter
                    // is optional here; Amazon SWF requires exactly one start-time or close-time
                    // filter.
                    return new
                    {
                        executionInfos = _executions
                            .Where(e => e.CloseStatus != null
                                && (list.ExecutionFilter?.WorkflowId == null || list.ExecutionFilter.WorkflowId == e.Id.WorkflowId)
                                && (list.StartTimeFilter == null || (e.Started >= list.StartTimeFilter.OldestDate && e.Started <= list.StartTimeFilter.LatestDate)))
                            .Select(e => new { executionStatus = "CLOSED", closeStatus = e.CloseStatus })
                    };
                default:
                    throw new UnknownResourceFault("Unknown operation: " + operation);
            }
        }

        private T Read<T>(string body, Func<T, string> domain)
        {
            var request = JsonConvert.DeserializeObject<T>(body, Wire.Settings);
            if (domain(request) != _domain)
                throw new UnknownResourceFault("Unknown domain: " + domain(request));
            return request;
        }

        private void Start(string workflowId, WorkflowType type, string input, string taskList, Execution parent)
        {
            var execution = new Execution { Id = new WorkflowExecution { WorkflowId = workflowId }, TaskList = taskList, Parent = parent };
            execution.History.Add(new HistoryEvent
            {
                EventType = EventType.WorkflowExecutionStarted,
                WorkflowExecutionStartedEventAttributes = new WorkflowExecutionStartedEventAttributes { Input = input, WorkflowType = type }
            });
            _executions.Add(execution);
        }

        private void Close(string token, HistoryEvent closing)
        {
            var activity = _activities.FirstOrDefault(a => a.Task.TaskToken == token)
                ?? throw new UnknownResourceFault("Unknown task token: " + token);
            _activities.Remove(activity);
            activity.Execution.History.Add(closing);
            activity.Execution.DecisionPending = true;
        }

        private void Apply(Execution execution, Decision decision)
        {
            // Decision types other than the five below are silently ignored, where Amazon SWF acts
            // on them.
            if (decision.DecisionType == DecisionType.ScheduleActivityTask)
            {
                var schedule = decision.ScheduleActivityTaskDecisionAttributes;
                execution.History.Add(new HistoryEvent
                {
                    EventType = EventType.ActivityTaskScheduled,
                    ActivityTaskScheduledEventAttributes = new ActivityTaskScheduledEventAttributes
                    {
                        ActivityId = schedule.ActivityId, ActivityType = schedule.ActivityType, Input = schedule.Input, TaskList = schedule.TaskList
                    }
                });
                _activities.Add(new OpenActivity
                {
                    Execution = execution,
                    TaskList = schedule.TaskList.Name,
                    Task = new ActivityTask
                    {
                        TaskToken = Guid.NewGuid().ToString(), ActivityId = schedule.ActivityId, ActivityType = schedule.ActivityType,
                        Input = schedule.Input, WorkflowExecution = execution.Id
                    }
                });
            }
            else if (decision.DecisionType == DecisionType.RecordMarker)
            {
                execution.History.Add(new HistoryEvent
                {
                    EventType = EventType.MarkerRecorded,
                    MarkerRecordedEventAttributes = new MarkerRecordedEventAttributes
                    {
                        MarkerName = decision.RecordMarkerDecisionAttributes.MarkerName, Details = decision.RecordMarkerDecisionAttributes.Details
                    }
                });
            }
            else if (decision.DecisionType == DecisionType.StartChildWorkflowExecution)
            {
                var child = decision.StartChildWorkflowExecutionDecisionAttributes;
                execution.History.Add(new HistoryEvent
                {
                    EventType = EventType.StartChildWorkflowExecutionInitiated,
                    StartChildWorkflowExecutionInitiatedEventAttributes = new StartChildWorkflowExecutionInitiatedEventAttributes
                    {
                        WorkflowId = child.WorkflowId, WorkflowType = child.WorkflowType, Input = child.Input, TaskList = child.TaskList
                    }
                });
                Start(child.WorkflowId, child.WorkflowType, child.Input, child.TaskList.Name, execution);
            }
            else if (decision.DecisionType == DecisionType.CompleteWorkflowExecution)
            {
                string result = decision.CompleteWorkflowExecutionDecisionAttributes.Result;
                // The child's own history gets no WorkflowExecutionCompleted or
                // WorkflowExecutionFailed event, unlike in Amazon SWF.
                CloseWorkflow(execution, "COMPLETED", result, new HistoryEvent
                {
                    EventType = EventType.ChildWorkflowExecutionCompleted,
                    ChildWorkflowExecutionCompletedEventAttributes = new ChildWorkflowExecutionCompletedEventAttributes { WorkflowExecution = execution.Id, Result = result }
                });
            }
            else if (decision.DecisionType == DecisionType.FailWorkflowExecution)
            {
                CloseWorkflow(execution, "FAILED", decision.FailWorkflowExecutionDecisionAttributes.Reason, new HistoryEvent
                {
                    EventType = EventType.ChildWorkflowExecutionFailed,
                    ChildWorkflowExecutionFailedEventAttributes = new ChildWorkflowExecutionFailedEventAttributes { WorkflowExecution = execution.Id }
                });
            }
        }

        /// <summary>
        /// Closes the run once and logs it; its parent, if any, records the child's close and gets a
        /// decision task.
        /// </summary>
        private void CloseWorkflow(Execution execution, string status, string result, HistoryEvent parentEvent)
        {
            if (execution.CloseStatus != null)
                return;
            execution.CloseStatus = status;
            Console.WriteLine($"Workflow {execution.Id.WorkflowId} closed {status}: {result}");
            if (execution.Parent != null)
            {
                execution.Parent.History.Add(parentEvent);
                execution.Parent.DecisionPending = true;
            }
        }
    }
}
