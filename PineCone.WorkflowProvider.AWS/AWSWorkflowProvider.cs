/*
 * Implements IWorkflowProvider on Amazon Simple Workflow Service (SWF), covering three roles. As
 * decider, it polls a decision task, rebuilds a WorkflowExecutionContext from the event history,
 * and answers with decisions: schedule activities or child workflows, record retry markers, or
 * complete or fail the workflow. As worker, it polls activity tasks and reports their success or
 * failure. As starter, it begins executions and can wait for one to close. Each public method
 * creates the shared client on first use and blocks on every SDK call with Wait. Retry counts
 * reach later decision tasks as "Activity" markers written by Schedule and
 * MarkActivityWithRetryCount and parsed back by GetCurrentWorkflowContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.SimpleWorkflow;
using Amazon.SimpleWorkflow.Model;
using Newtonsoft.Json;
using PineCone.Model;
using PineCone.Model.Activity;
using Orchestration = PineCone.Model.Orchestration;




namespace PineCone.WorkflowProvider.AWS
{
    public class AWSWorkflowProvider : IWorkflowProvider
    {

        /// <summary>
        /// Stays null until Initialize runs; every public method checks it so that any of them can
        /// be called first.
        /// </summary>
        private AmazonSimpleWorkflowClient _swfClient;
        /// <summary>
        /// Domain used when polling for decision and activity tasks; InitiateWorkflow and
        /// RunSynchronousWorkflow use the domain passed to them instead.
        /// </summary>
        private string _domain;

        /// <summary>
        /// Builds the client and domain from AWSWorkflowProvider.json, resolved against the
        /// process's current working directory, so the file must be present there before the first
        /// call.
        /// </summary>
        private void Initialize()
        {
            string jsonString = File.ReadAllText("AWSWorkflowProvider.json");
            AWSConfiguration config = JsonConvert.DeserializeObject<AWSConfiguration>(jsonString);
            // JsonConvert yields null for empty or "null" content; a missing file makes
            // ReadAllText throw before this check.
            if (config == null)
                throw new PineConeException("Invalid AWS Configuration");
            // Region is a system name such as "us-east-1".
            var region = Amazon.RegionEndpoint.GetBySystemName(config.Region);

            var credentials = new BasicAWSCredentials(config.AccessKeyID, config.SecretAccessKey);

            _swfClient = new AmazonSimpleWorkflowClient(credentials, region);

            _domain = config.SWFDomain;
        }

        /// <summary>
        /// Sends a completed decision task for the decider methods; the request's TaskToken must be
        /// the ReferenceToken from the poll that produced the context.
        /// </summary>
        private void RespondWithDecision(RespondDecisionTaskCompletedRequest request)
        {
            if (_swfClient == null)
                Initialize();

            // Wait blocks until SWF answers, and SDK errors surface wrapped in an
            // AggregateException.
            _swfClient.RespondDecisionTaskCompletedAsync(request).Wait();
        }


        /// <summary>
        /// Completes the workflow with the current activity data as the result; a run that scheduled
        /// no activity completes with no result.
        /// </summary>
        public void CompleteWorkflow(WorkflowExecutionContext context)
        {
            if (_swfClient == null)
                Initialize();

            var decisionResponse = new RespondDecisionTaskCompletedRequest()
            {
                Decisions = new List<Decision>()
                        {
                            new Decision()
                            {
                                DecisionType = Amazon.SimpleWorkflow.DecisionType.CompleteWorkflowExecution,
                                CompleteWorkflowExecutionDecisionAttributes = new CompleteWorkflowExecutionDecisionAttributes()
                                {
                                    Result = context.Activity?.Data
                                }
                            }
                        },
                TaskToken = context.ReferenceToken
            };

            RespondWithDecision(decisionResponse);
        }



        /// <summary>
        /// Long-polls the decision task list named hostName and folds the whole event history into
        /// one context, returning null when the poll ends with no task. Events are replayed oldest
        /// to newest, so each handled event overwrites ExecutionAction and the result reflects the
        /// latest relevant event. For example, a history of Started, ActivityTaskScheduled,
        /// ActivityTaskCompleted ends with ActivityCompleted and Activity.Data holding the
        /// activity's result.
        /// </summary>
        public WorkflowExecutionContext GetCurrentWorkflowContext(string hostName)
        {
            if (_swfClient == null)
                Initialize();

            WorkflowExecutionContext context = null;
            PollForDecisionTaskResponse resp = null;
            // Collects the events from every page of the history, because SWF splits long
            // histories across several poll responses.
            List<HistoryEvent> events = new List<HistoryEvent>();
            string token = null;
            // Non-empty while SWF reports more pages; passing it back fetches the next page of the
            // same decision task.
            string nextToken = null;
            do
            {
                var req = new PollForDecisionTaskRequest()
                {
                    Domain = _domain,
                    Identity = Guid.NewGuid().ToString(),
                    TaskList = new TaskList()
                    {
                        Name = hostName
                    },
                    NextPageToken = nextToken                    
                };

                var resptask = _swfClient.PollForDecisionTaskAsync(req);
                resptask.Wait();
                resp = resptask.Result;
                // The token of the last page read is kept and becomes the context's ReferenceToken
                // for the reply.
                token = resp.DecisionTask.TaskToken;
                if (!String.IsNullOrEmpty(token))
                {
                    foreach (var ev in resp.DecisionTask.Events)
                        events.Add(ev);

                }

                // An empty or null page token ends the loop, including when the poll timed out
                // with no task.
                nextToken = resp.DecisionTask.NextPageToken;



            } while (!String.IsNullOrEmpty(nextToken));



            // No events means no decision task arrived, and the method returns null.
            if (events.Count > 0)
            {
                context = new WorkflowExecutionContext();
                context.ReferenceToken = token;
                foreach (var evnt in events)
                {
                    // The start event supplies the workflow's input and type name, which
                    // FailWorkflow later reports as Details.
                    if (evnt.EventType == EventType.WorkflowExecutionStarted)
                    {
                        context.ExecutionAction = WorkflowExecutionAction.WorkflowStarted;
                        context.HostName = hostName;
                        context.InputData = evnt.WorkflowExecutionStartedEventAttributes.Input;
                        context.WorkflowTypeName = evnt.WorkflowExecutionStartedEventAttributes.WorkflowType.Name;
                    }
                    else if (evnt.EventType == EventType.ActivityTaskCompleted)
                    {
                        // A completed activity replaces Data, which held the scheduled input, with
                        // the activity's result; CompleteWorkflow returns this value as the
                        // workflow result.
                        context.ExecutionAction = WorkflowExecutionAction.ActivityCompleted;
                        context.HostName = hostName;
                        if (context.Activity == null)
                            context.Activity = new ActivityContext();
                        context.Activity.Data = evnt.ActivityTaskCompletedEventAttributes.Result;
                        context.Activity.Status = Orchestration.Status.Succeeded;
                    }
                    else if (evnt.EventType == EventType.ActivityTaskFailed)
                    {
                        // A failure keeps the Data set by the scheduling event and changes only
                        // the status.
                        context.ExecutionAction = WorkflowExecutionAction.ActivityFailed;
                        if (context.Activity == null)
                            context.Activity = new ActivityContext();
                        context.Activity.Status = Orchestration.Status.Failed;
                    }
                    else if (evnt.EventType == EventType.ActivityTaskTimedOut)
                    {
                        if (context == null)
                            context = new WorkflowExecutionContext();
                        context.ExecutionAction = WorkflowExecutionAction.ActivityTimedOut;
                        if (context.Activity == null)
                            context.Activity = new ActivityContext();
                        context.Activity.Status = Orchestration.Status.TimedOut;
                    }
                    else if (evnt.EventType == EventType.ActivityTaskScheduled)
                    {
                        // Scheduling fills in everything MarkActivityWithRetryCount needs to
                        // schedule the same activity again: ID, type name, version, input and task
                        // list.
                        if (context.Activity == null)
                            context.Activity = new ActivityContext();
                        context.Activity.ActivityID = evnt.ActivityTaskScheduledEventAttributes.ActivityId;
                        context.Activity.ActivityName = evnt.ActivityTaskScheduledEventAttributes.ActivityType.Name;
                        context.Activity.Version = evnt.ActivityTaskScheduledEventAttributes.ActivityType.Version;
                        context.Activity.Data = evnt.ActivityTaskScheduledEventAttributes.Input;
                        context.Activity.HostName = evnt.ActivityTaskScheduledEventAttributes.TaskList.Name;
                        context.Activity.Status = Orchestration.Status.Started;
                    }
                    else if (evnt.EventType == EventType.MarkerRecorded)
                    {
                        if (context.Activity == null)
                            context.Activity = new ActivityContext();
                        // "Activity" markers carry "activityID:retries", as written by Schedule
                        // and MarkActivityWithRetryCount.
                        if (evnt.MarkerRecordedEventAttributes.MarkerName == "Activity")
                        {
                            context.ExecutionAction = WorkflowExecutionAction.ActivityMarkedWithRetryCount;
                            // For example, "Validate:2" splits into "Validate" and "2", and
                            // Retries becomes 2 when the current ActivityID matches "Validate"
                            // ignoring case. The action changes even when the IDs do not match.
                            var recorded = evnt.MarkerRecordedEventAttributes.Details.Split(':');
                            string activityName = recorded[0];
                            if (context.Activity.ActivityID.ToLower() == activityName.ToLower())
                                context.Activity.Retries = Convert.ToInt32(recorded[1]);
                        }
                        // "ChildWorkflow" markers use the same "id:retries" form, looked up
                        // through the first segment.
                        if (evnt.MarkerRecordedEventAttributes.MarkerName == "ChildWorkflow")
                        {
                            var recorded = evnt.MarkerRecordedEventAttributes.Details.Split(':');
                            ChildWorkflowContext childContext = context.FindChildWorkflowByID(recorded[0]);
                            context.ExecutionAction = WorkflowExecutionAction.ChildWorkflowMarkedWithRetryCount;
                            childContext.Retries = Convert.ToInt32(recorded[1]);
                        }
                    }
                    else if (evnt.EventType == EventType.StartChildWorkflowExecutionInitiated)
                    {
                        // Each initiated child is appended, and the most recent one becomes
                        // CurrentChildWorkflowContextID.
                        if (context.ChildWorkflows == null)
                            context.ChildWorkflows = new List<ChildWorkflowContext>();
                        var childWF = new ChildWorkflowContext();
                        childWF.Data = evnt.StartChildWorkflowExecutionInitiatedEventAttributes.Input;
                        childWF.HostName = evnt.StartChildWorkflowExecutionInitiatedEventAttributes.TaskList.Name;
                        childWF.WorkflowID = evnt.StartChildWorkflowExecutionInitiatedEventAttributes.WorkflowId;
                        childWF.WorkflowTypeName = evnt.StartChildWorkflowExecutionInitiatedEventAttributes.WorkflowType.Name;
                        childWF.Version = evnt.StartChildWorkflowExecutionInitiatedEventAttributes.WorkflowType.Version;
                        childWF.Status = Orchestration.Status.Started;
                        context.CurrentChildWorkflowContextID = evnt.StartChildWorkflowExecutionInitiatedEventAttributes.WorkflowId;
                        context.ChildWorkflows.Add(childWF);

                    }
                    else if (evnt.EventType == EventType.ChildWorkflowExecutionCompleted)
                    {
                        // Completion, failure, timeout and termination events find the child by
                        // its full SWF workflow ID, as recorded when it was initiated.
                        string childWorkflowID = evnt.ChildWorkflowExecutionCompletedEventAttributes.WorkflowExecution.WorkflowId;

                        var childWF = context.FindChildWorkflowByID(childWorkflowID);

                        childWF.Data = evnt.ChildWorkflowExecutionCompletedEventAttributes.Result;
                        childWF.Status = Orchestration.Status.Succeeded;
                        context.ExecutionAction = WorkflowExecutionAction.ChildWorkflowCompleted;

                    }
                    else if (evnt.EventType == EventType.ChildWorkflowExecutionFailed)
                    {
                        string childWorkflowID = evnt.ChildWorkflowExecutionFailedEventAttributes.WorkflowExecution.WorkflowId;
                        var childWF = context.FindChildWorkflowByID(childWorkflowID);

                        childWF.Status = Orchestration.Status.Failed;
                        context.ExecutionAction = WorkflowExecutionAction.ChildWorkflowFailed;

                    }
                    else if (evnt.EventType == EventType.ChildWorkflowExecutionTimedOut)
                    {
                        string childWorkflowID = evnt.ChildWorkflowExecutionTimedOutEventAttributes.WorkflowExecution.WorkflowId;
                        var childWF = context.FindChildWorkflowByID(childWorkflowID);

                        childWF.Status = Orchestration.Status.TimedOut;
                        context.ExecutionAction = WorkflowExecutionAction.ChildWorkflowTimedOut;

                    }
                    else if (evnt.EventType == EventType.ChildWorkflowExecutionTerminated)
                    {
                        // A terminated child is given the same Failed status and
                        // ChildWorkflowFailed action as a failed one.
                        string childWorkflowID = evnt.ChildWorkflowExecutionTerminatedEventAttributes.WorkflowExecution.WorkflowId;
                        var childWF = context.FindChildWorkflowByID(childWorkflowID);

                        childWF.Status = Orchestration.Status.Failed;
                        context.ExecutionAction = WorkflowExecutionAction.ChildWorkflowFailed;

                    }
                }
            }

            return context;
        }

        /// <summary>
        /// Records the activity's current Retries in a marker and then schedules the same activity
        /// again with its original ID, input and task list, in one reply. Retries is written as it
        /// stands, so any change to the count must be made before this call.
        /// </summary>
        public void MarkActivityWithRetryCount(WorkflowExecutionContext context)
        {
            if (_swfClient == null)
                Initialize();

            var resp = new RespondDecisionTaskCompletedRequest()
            {
                Decisions = new List<Decision>()
                        {
                            new Decision()
                            {
                                // The marker comes first in the list, so the count is in the
                                // history alongside the rescheduled activity.
                                DecisionType = Amazon.SimpleWorkflow.DecisionType.RecordMarker,
                                RecordMarkerDecisionAttributes = new RecordMarkerDecisionAttributes()
                                {
                                    MarkerName = "Activity",
                                    Details = context.Activity.ActivityID + ":" + context.Activity.Retries.ToString()

                                }
                            },
                            new Decision()
                            {
                                DecisionType = Amazon.SimpleWorkflow.DecisionType.ScheduleActivityTask,
                                ScheduleActivityTaskDecisionAttributes = new ScheduleActivityTaskDecisionAttributes()
                                {
                                    ActivityId = context.Activity.ActivityID,
                                    ActivityType = new ActivityType()
                                    {
                                        Name = context.Activity.ActivityName,
                                        Version = context.Activity.Version
                                    },
                                    Input = context.Activity.Data,
                                    Control = string.Empty,
                                    TaskList = new TaskList()
                                    {
                                        Name = context.Activity.HostName
                                    }

                                }
                            }
                        },

                TaskToken = context.ReferenceToken
            };

            RespondWithDecision(resp);
        }

        /// <summary>
        /// Fails the whole execution. Reason is the ExecutionAction name, for example
        /// "ActivityFailed", and Details is the workflow's original input.
        /// </summary>
        public void FailWorkflow(WorkflowExecutionContext context)
        {
            if (_swfClient == null)
                Initialize();

            var resp = new RespondDecisionTaskCompletedRequest()
            {
                Decisions = new List<Decision>()
                        {
                            new Decision()
                            {
                                DecisionType = Amazon.SimpleWorkflow.DecisionType.FailWorkflowExecution,
                                FailWorkflowExecutionDecisionAttributes = new FailWorkflowExecutionDecisionAttributes()
                                {
                                    Reason = context.ExecutionAction.ToString(),
                                    Details = context.InputData
                                }
                            }
                        },
                TaskToken = context.ReferenceToken
            };

            RespondWithDecision(resp);
        }



        /// <summary>
        /// Long-polls the activity task list named hostName and maps the task to an
        /// ActivityInstance whose ReferenceToken must be handed back to CompleteActivity or
        /// FailActivity.
        /// </summary>
        public ActivityInstance GetScheduledActivity(string hostName)
        {
            if (_swfClient == null)
                Initialize();

            ActivityInstance instance = null;

            var req = new PollForActivityTaskRequest()
            {
                Domain = _domain,
                Identity = Guid.NewGuid().ToString(),
                TaskList = new TaskList()
                {
                    Name = hostName
                }
            };

            var resp = _swfClient.PollForActivityTaskAsync(req);
            resp.Wait();
            string token = resp.Result.ActivityTask.TaskToken;
            // A null or empty token means the poll ended with no task.
            if (!String.IsNullOrEmpty(token))
            {
                instance = new ActivityInstance()
                {
                    ActivityID = resp.Result.ActivityTask.ActivityId,
                    ActivityTypeName = resp.Result.ActivityTask.ActivityType.Name,
                    ActivityTypeVersion = resp.Result.ActivityTask.ActivityType.Version,
                    Data = resp.Result.ActivityTask.Input,
                    WorkflowID = resp.Result.ActivityTask.WorkflowExecution.WorkflowId,
                    ReferenceToken = resp.Result.ActivityTask.TaskToken
                };
            }

            // Null tells the caller that no activity task arrived during this poll.
            return instance;
        }

        /// <summary>
        /// Reports success for the polled task, with instance.Data as the result that the decider
        /// later sees in ActivityTaskCompleted.
        /// </summary>
        public void CompleteActivity(ActivityInstance instance)
        {
            if (_swfClient == null)
                Initialize();


            var req = new RespondActivityTaskCompletedRequest()
            {
                TaskToken = instance.ReferenceToken,
                Result = instance.Data
            };

            _swfClient.RespondActivityTaskCompletedAsync(req).Wait();
        }

        /// <summary>
        /// Reports failure for the polled task; with no Error set, both Reason and Details are sent
        /// as null.
        /// </summary>
        public void FailActivity(ActivityInstance instance)
        {
            if (_swfClient == null)
                Initialize();


            var req = new RespondActivityTaskFailedRequest()
            {
                TaskToken = instance.ReferenceToken,
                Details = instance.Error?.Details,
                Reason = instance.Error?.Reason
            };

            _swfClient.RespondActivityTaskFailedAsync(req).Wait();
        }


        /// <summary>
        /// Starts a new execution under a fresh GUID as its workflow ID and returns that ID without
        /// waiting for the run.
        /// </summary>
        public string InitiateWorkflow(string workflowTypeName, string version, string domain, string inputData)
        {
            if (_swfClient == null)
                Initialize();


            var workflowID = Guid.NewGuid().ToString();

            // No task list is set here, so SWF uses the default task list registered for the
            // workflow type.
            var req = new StartWorkflowExecutionRequest()
            {
                WorkflowId = workflowID,
                WorkflowType = new Amazon.SimpleWorkflow.Model.WorkflowType()
                {
                    Name = workflowTypeName,
                    Version = version
                },
                Domain = domain,       
                Input = inputData
            };
            _swfClient.StartWorkflowExecutionAsync(req).Wait();

            return workflowID;
        }

        /// <summary>
        /// Starts an execution and then waits for it to close, returning SWF's close status string
        /// such as "COMPLETED" or "FAILED". InitiateWorkflow creates the client first, which is why
        /// this method has no check of its own.
        /// </summary>
        public string RunSynchronousWorkflow(string workflowTypeName, string version, string domain, string inputData)
        {
            string workflowID = InitiateWorkflow(workflowTypeName, version, domain, inputData);
            // Looks for closed executions with this ID that started within the hour before the
            // request was built; the window is fixed once and reused on every query.
            var req = new ListClosedWorkflowExecutionsRequest()
            {
                Domain = domain,
                StartTimeFilter = new ExecutionTimeFilter()
                {
                    LatestDate = DateTime.Now,
                    OldestDate = DateTime.Now.Subtract(new TimeSpan(0,60,0))
                },
                ExecutionFilter = new WorkflowExecutionFilter()
                {
                    WorkflowId = workflowID
                }
            };

            string status = null;
            Task<ListClosedWorkflowExecutionsResponse> resptask = null;

            // Queries back to back until at least one closed execution matches, so a run that
            // never closes keeps this method blocked.
            do
            {
                resptask = _swfClient.ListClosedWorkflowExecutionsAsync(req);
                resptask.Wait();

                if (resptask.Result.WorkflowExecutionInfos != null && resptask.Result.WorkflowExecutionInfos.ExecutionInfos != null)
                {
                    if(resptask.Result.WorkflowExecutionInfos.ExecutionInfos.Count > 0)
                    { 
                        // Only the first matching execution's status is taken; the ID is a fresh
                        // GUID, so at most one execution should match.
                        status = resptask.Result.WorkflowExecutionInfos.ExecutionInfos[0].CloseStatus.Value;
                    }
                }
            } while (resptask == null || resptask.Result == null || resptask.Result.WorkflowExecutionInfos == null || resptask.Result.WorkflowExecutionInfos.ExecutionInfos == null || resptask.Result.WorkflowExecutionInfos.ExecutionInfos.Count == 0);

            return status;
        }

        /// <summary>
        /// Replies to a decision task with an optional activity plus one child workflow for each
        /// step in workflows. All of them receive the same inputData and go to the hostName task
        /// list. workflows must not be null, and with no activity and an empty list the reply
        /// carries no decisions.
        /// </summary>
        public void Schedule(string referenceToken, Step activity, List<Step> workflows, string inputData, string hostName)
        {
            if (_swfClient == null)
                Initialize();

            List<Decision> decisions = new List<Decision>();

            if (activity != null)
            {

                var decActivity = new Decision()
                {
                    DecisionType = Amazon.SimpleWorkflow.DecisionType.ScheduleActivityTask,
                    ScheduleActivityTaskDecisionAttributes = new ScheduleActivityTaskDecisionAttributes()
                    {
                        ActivityId = activity.ActivityID,
                        ActivityType = new ActivityType()
                        {
                            Name = activity.ActivityName,
                            Version = activity.Version
                        },
                        Input = inputData,
                        Control = string.Empty,
                        TaskList = new TaskList()
                        {
                            Name = hostName
                        }
                    }
                }; 

                decisions.Add(decActivity);


                // Schedules the activity together with an "Activity" marker that sets its retry
                // count to 1, which GetCurrentWorkflowContext later parses back as Retries.
                decisions.Add(new Decision()
                {
                    DecisionType = Amazon.SimpleWorkflow.DecisionType.RecordMarker,
                    RecordMarkerDecisionAttributes = new RecordMarkerDecisionAttributes()
                    {
                        MarkerName = "Activity",
                        Details = activity.ActivityID + ":1"
                    }
                });
            }


            foreach(var wf in workflows)
            { 
                // The child ID is the step's WorkflowID, a colon and a new GUID, so starting the
                // same step again never reuses an ID; FindChildWorkflowByID later sees this full
                // ID.
                var decWF = new Decision()
                {
                    DecisionType = Amazon.SimpleWorkflow.DecisionType.StartChildWorkflowExecution,
                    StartChildWorkflowExecutionDecisionAttributes =
                             new StartChildWorkflowExecutionDecisionAttributes()
                             {
                                 TaskList = new TaskList()
                                 {
                                     Name = hostName
                                 },
                                 WorkflowId = wf.WorkflowID + ":" + Guid.NewGuid().ToString(),
                                 WorkflowType = new Amazon.SimpleWorkflow.Model.WorkflowType()
                                 {
                                     Name = wf.WorkflowTypeName,
                                     Version = wf.Version
                                 },
                                 Control = string.Empty,
                                 Input = inputData
                             }

                };
                decisions.Add(decWF);

            }

            // referenceToken must come from the decision task being answered, normally the
            // context's ReferenceToken.
            var resp = new RespondDecisionTaskCompletedRequest()
            {
                Decisions = decisions,


                TaskToken = referenceToken
            };

            RespondWithDecision(resp);
        }
    }
}
