/*
 * Makes one orchestration decision per Run call for a single host. It asks the workflow provider
 * for the pending workflow event and asks the business-logic provider for the workflow's entry or
 * next steps and its success or failure policy. It answers through the workflow provider by
 * scheduling steps, raising a retry count, failing the workflow or completing it. Candidate steps
 * are kept or dropped by JSON conditions evaluated against the workflow's input, with the
 * conditions in a group ANDed and the groups ORed. Nothing is kept between calls except the two
 * providers and the host name, so each decision rests only on the context returned for that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PineCone.Model;
using PineCone.Model.Orchestration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PineCone.OrchestrationEngine
{
    public class Orchestration
    {
        IBusinessLogicProvider _blProvider;
        IWorkflowProvider _wfProvider;
        string _hostName;

        /// <summary>
        /// Stores the providers and host name without checks; a null provider only shows up as an
        /// exception when Run calls it.
        /// </summary>
        public Orchestration(IBusinessLogicProvider blProvider, IWorkflowProvider wfProvider, string hostName)
        { 
            _blProvider = blProvider;
            _wfProvider = wfProvider;
            _hostName = hostName;
        }

        /// <summary>
        /// Handles at most the one context the provider returns for this host, and returns without
        /// action when there is none; an ExecutionAction matching none of the four branches is
        /// ignored.
        /// </summary>
        public void Run()
        {        
            string hostName = this._hostName;

            WorkflowExecutionContext context = _wfProvider.GetCurrentWorkflowContext(hostName);

            if (context == null)
            {
                return;
            }

            if (context.ExecutionAction == WorkflowExecutionAction.WorkflowStarted)
            {
                // get starting activities
                string workflowTypeName = context.WorkflowTypeName;
                // Entry steps are filtered by the workflow input; when the filter returns null
                // because nothing passed, the workflow is completed at once with nothing
                // scheduled.
                List<Step> activities = _blProvider.GetEntryActivities(workflowTypeName, hostName);
                activities = FilterStepsByCondition(activities, context.InputData);
                if (activities == null || activities.Count == 0)
                {
                    _wfProvider.CompleteWorkflow(context);
                    return;
                }

                // If several entries carry an ActivityID and no WorkflowID, the last one is
                // scheduled; if none does, no activity is. Entries with both IDs set or both null
                // are dropped.
                Step activity = null;
                List<Step> childworkflows = new List<Step>();
                foreach (Step a in activities)
                {
                    if (a.ActivityID != null && a.WorkflowID == null)
                    {
                        activity = a;
                    }
                    else if (a.ActivityID == null && a.WorkflowID != null)
                    {
                        childworkflows.Add(a);
                    }
                }

                // schedule
                _wfProvider.Schedule(context.ReferenceToken, activity, childworkflows, context.InputData, hostName);
            }
            else if (context.ExecutionAction == WorkflowExecutionAction.ActivityCompleted)
            {
                string workflowTypeName = context.WorkflowTypeName;
                string activityID = context.Activity.ActivityID;

                // The success policy is looked up per workflow type, not per activity, and a null
                // policy is treated like Continue further down.
                TaskPolicy policy = _blProvider.GetTaskSuccessPolicy(workflowTypeName, hostName);
                if (policy != null)
                {
                    // A Stop policy fails the run and ends the decision here, so nothing is
                    // scheduled or completed after it.
                    if (policy.Action == WorkflowAction.Stop)
                    {
                        // abort wf
                        _wfProvider.FailWorkflow(context);
                        return;
                    }
                }

                // get activities to schedule
                List<Step> activities = _blProvider.GetNextActivities(workflowTypeName, activityID, hostName);
                // Next steps are filtered against the workflow's InputData, while the steps
                // scheduled below receive the completed activity's Data instead.
                activities = FilterStepsByCondition(activities, context.InputData);
                // With no next steps, the workflow completes only when no child workflow is still
                // Started; otherwise this event ends with no call to the provider.
                if (activities == null || activities.Count == 0)
                {
                    // no more steps found, mark wf completed
                    bool bAllDone = true;
                    if (context.ChildWorkflows != null && context.ChildWorkflows.Count > 0)
                    {
                        foreach (ChildWorkflowContext wf in context.ChildWorkflows)
                        {
                            if (wf.Status == Status.Started)
                            {
                                bAllDone = false;
                                break;
                            }
                        }
                    }
                    if (bAllDone)
                    {
                        // wait for all child wfs to complete before marking complete
                        _wfProvider.CompleteWorkflow(context);
                        return;
                    }
                }
                else if (policy == null || policy.Action == WorkflowAction.Continue)
                {
                    // Reached only when next steps exist and the policy is absent or Continue;
                    // with any other policy Action nothing is scheduled. The steps are split the
                    // same way as entry steps.
                    Step activity = null;
                    List<Step> childworkflows = new List<Step>();
                    foreach (Step a in activities)
                    {
                        if (a.ActivityID != null && a.WorkflowID == null)
                        {
                            activity = a;
                        }
                        else if (a.ActivityID == null && a.WorkflowID != null)
                        {
                            childworkflows.Add(a);
                        }
                    }
                    // schedule new activity
                    _wfProvider.Schedule(context.ReferenceToken, activity, childworkflows, context.Activity.Data, hostName);
                }
            }
            else if (context.ExecutionAction == WorkflowExecutionAction.ActivityFailed
                    || context.ExecutionAction == WorkflowExecutionAction.ActivityTimedOut)
            {
                string workflowTypeName = context.WorkflowTypeName;
                // Failure and timeout share one failure policy per workflow type; without a policy
                // the workflow is failed at once.
                TaskPolicy policy = _blProvider.GetTaskFailurePolicy(workflowTypeName, hostName);

                if (policy != null)
                {
                    // With RetryCount 2, failures seen with Retries 0 and 1 only raise the count
                    // to 1 and 2; the next failure, seen with Retries 2, applies the policy's
                    // Action. A RetryCount of 0 applies it on the first failure.
                    if (context.Activity.Retries >= policy.RetryCount)
                    {
                        if (policy.Action == WorkflowAction.Stop)
                        {
                            // abort wf
                            _wfProvider.FailWorkflow(context);
                        }
                        if (policy.Action == WorkflowAction.Continue)
                        {
                            // Continue moves past the failed activity as if it had completed: its
                            // next steps are filtered and scheduled the same way, or the workflow
                            // completes when none remain and no child is Started.
                            string activityID = context.Activity.ActivityID;
                            // get step to schedule
                            List<Step> activities = _blProvider.GetNextActivities(workflowTypeName, activityID, hostName);
                            activities = FilterStepsByCondition(activities, context.InputData);
                            if (activities == null || activities.Count == 0)
                            {
                                // no more steps found, mark wf completed
                                bool bAllDone = true;
                                if (context.ChildWorkflows != null && context.ChildWorkflows.Count > 0)
                                {
                                    foreach (ChildWorkflowContext wf in context.ChildWorkflows)
                                    {
                                        if (wf.Status == Status.Started)
                                        {
                                            bAllDone = false;
                                            break;
                                        }
                                    }
                                }
                                if (bAllDone)
                                {
                                    // wait for all child wfs to complete before marking complete
                                    _wfProvider.CompleteWorkflow(context);
                                    return;
                                }
                            }
                            else
                            {
                                context.Activity.Retries = 0;
                                
                                Step activity = null;
                                List<Step> childworkflows = new List<Step>();
                                foreach (Step a in activities)
                                {
                                    if (a.ActivityID != null && a.WorkflowID == null)
                                    {
                                        activity = a;
                                    }
                                    else if (a.ActivityID == null && a.WorkflowID != null)
                                    {
                                        childworkflows.Add(a);
                                    }
                                }
                                // schedule new activity
                                _wfProvider.Schedule(context.ReferenceToken, activity, childworkflows, context.Activity.Data, hostName);
                            }
                        }
                    }
                    else
                    {
                        // Below the limit nothing is scheduled or failed; the raised count is
                        // handed back through MarkActivityWithRetryCount.
                        context.Activity.Retries += 1;
                        _wfProvider.MarkActivityWithRetryCount(context);
                    }
                }
                else
                {
                    _wfProvider.FailWorkflow(context);
                }
            }
            else if (context.ExecutionAction == WorkflowExecutionAction.ChildWorkflowCompleted 
                || context.ExecutionAction == WorkflowExecutionAction.ChildWorkflowFailed
                || context.ExecutionAction == WorkflowExecutionAction.ChildWorkflowTimedOut )
            {
                // bAllDone starts true and is cleared only by a child that is still Started, so a
                // path below that neither returns nor finds such a child ends by completing the
                // parent.
                bool bAllDone = true;
                // A Completed activity, or none when the run started with child workflows only,
                // together with a child workflow event completes the parent here without checking
                // other children.
                if (context.Activity != null && context.Activity.Status != Status.Succeeded)
                {
                    // An activity in any other status than Succeeded, Failed or TimedOut, such as
                    // Started, leaves this event without any provider call.
                    if (context.Activity.Status == Status.Failed || context.Activity.Status == Status.TimedOut)
                    {
                        // checking failure policy
                        string workflowTypeName = context.WorkflowTypeName;
                        // As in the branch above, no failure policy ends the run at once.
                        TaskPolicy policy = _blProvider.GetTaskFailurePolicy(workflowTypeName, hostName);
                        // A null policy counts as both exhausted and Stop; otherwise retries are
                        // counted the same way as for a plain activity failure.
                        if (policy == null || context.Activity.Retries >= policy.RetryCount)
                        {
                            if (policy == null || policy.Action == WorkflowAction.Stop)
                            {
                                // abort wf
                                _wfProvider.FailWorkflow(context);
                                return;
                            }
                            if (policy.Action == WorkflowAction.Continue)
                            {
                                string activityID = context.Activity.ActivityID;

                                // get activities to schedule
                                List<Step> activities = _blProvider.GetNextActivities(workflowTypeName, activityID, hostName);
                                // These next steps are not passed through the condition filter and
                                // are not scheduled here; the list only decides whether the
                                // remaining children must be checked.
                                if (activities == null || activities.Count == 0)
                                {
                                    // no more steps found, mark wf completed
                                    if (context.ChildWorkflows != null && context.ChildWorkflows.Count > 0)
                                    {
                                        foreach (ChildWorkflowContext wf in context.ChildWorkflows)
                                        {
                                            if (wf.Status == Status.Started)
                                            {
                                                bAllDone = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (bAllDone)
                                    {
                                        _wfProvider.CompleteWorkflow(context);
                                        return;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The failure came in with the child's close, so it is retried here.
                            context.Activity.Retries += 1;
                            _wfProvider.MarkActivityWithRetryCount(context);
                            return;
                        }
                        // Steps found after the failed activity were scheduled when its failure
                        // was handled, so the close of a child completes the parent.
                        if (bAllDone)
                        {
                            _wfProvider.CompleteWorkflow(context);
                        }
                    }
                }
                else
                {
                    _wfProvider.CompleteWorkflow(context);
                }
            }
        }
        /// <summary>
        /// Keeps the steps whose conditions pass, in their original order. It returns null instead
        /// of an empty list when steps is null or none pass, which is why every caller tests for
        /// both null and Count == 0.
        /// </summary>
        private List<Step> FilterStepsByCondition(List<Step> steps, string input)
        {
            List<Step> filteredSteps = null;
            if (steps != null)
            {
                foreach (Step step in steps)
                {
                    if (IfStepShouldRun(input, step))
                    {
                        if (filteredSteps == null)
                        {
                            filteredSteps = new List<Step>();
                        }
                        filteredSteps.Add(step);
                    }
                }
            }
            return filteredSteps;
        }

        /// <summary>
        /// Resolves each side to a string: a non-empty JsonValue is the literal, and a non-empty
        /// JsonExpression replaces it with the JSONPath match from the input when a match exists.
        /// An expression that finds nothing therefore falls back to the literal or to null. Any
        /// exception, from unparsable input, a null side in StringContains or a non-numeric math
        /// operand, is swallowed and reads as false.
        /// </summary>
        private bool IsConditionSatisfied(JPath lhs, string op, JPath rhs, string input)
        {
            bool bConditionSatisfied = false;
            try
            {
                // The input is parsed again for every condition evaluated.
                JObject jsonInput = JsonConvert.DeserializeObject<JObject>(input);

                string LhsValue = !string.IsNullOrEmpty(lhs.JsonValue) ? lhs.JsonValue : null; // Value in LHS is assumed to be string only right now
                if (!string.IsNullOrEmpty(lhs.JsonExpression))
                {
                    JToken jToken = jsonInput.SelectToken(lhs.JsonExpression);
                    if (jToken != null)
                    {
                        // A number or boolean match is turned into its string form, for example 42
                        // becomes "42"; a match on an object or array throws and so makes the
                        // condition false.
                        LhsValue = jToken.Value<string>();
                    }
                }

                string RhsValue = !string.IsNullOrEmpty(rhs.JsonValue) ? rhs.JsonValue : null; // Value in RHS is assumed to be string only right now
                if (!string.IsNullOrEmpty(rhs.JsonExpression))
                {
                    JToken jToken = jsonInput.SelectToken(rhs.JsonExpression);
                    if (jToken != null)
                    {
                        RhsValue = jToken.Value<string>();
                    }
                }

                // Operator names are compared after lower-casing, so StringEquals and stringequals
                // are the same, and an unknown operator leaves the result false. StringEquals uses
                // ordinal string equality, so two missing sides, both null, count as equal.
                if (op.ToLower() == "stringequals")
                {
                    if (LhsValue == RhsValue)
                    {
                        bConditionSatisfied = true;
                    }
                }
                if (op.ToLower() == "stringcontains")
                {
                    if(LhsValue.Contains(RhsValue))
                    {
                        bConditionSatisfied = true;
                    }
                }

                // Any operator containing math converts both sides with Convert.ToDecimal, which
                // parses by the current culture and turns a null side into 0. With Lhs missing and
                // Rhs "5", MathLessThan is true. A math operator matching none of the five names
                // stays false.
                if (op.ToLower().Contains("math"))
                {
                    decimal numLhs = Convert.ToDecimal(LhsValue);
                    decimal numRhs = Convert.ToDecimal(RhsValue);

                    if (op.ToLower() == "mathequals" && numLhs == numRhs)
                        bConditionSatisfied = true;
                    if (op.ToLower() == "mathgreaterthan" && numLhs > numRhs)
                        bConditionSatisfied = true;
                    if (op.ToLower() == "mathlessthan" && numLhs < numRhs)
                        bConditionSatisfied = true;
                    if (op.ToLower() == "mathgreaterthanorequalto" && numLhs >= numRhs)
                        bConditionSatisfied = true;
                    if (op.ToLower() == "mathlessthanorequalto" && numLhs <= numRhs)
                        bConditionSatisfied = true;
                }
            }
            catch
            {
                // noop
            }
            return bConditionSatisfied;
        }

        /// <summary>
        /// A step without ConditionGroups always runs, while an empty group list, or a group with
        /// no conditions, contributes false. With groups {true, false} and {true}, the result is
        /// false || true, so the step runs. Every condition is evaluated; none is skipped early.
        /// </summary>
        private bool IfStepShouldRun(string input, Step step)
        {
            bool bStepShouldRun = true;

            /*
            * e.g. of ConditionGroups structure = {c1 && c2 && c3} || {c4 && c5 && c6}
            *
            * "ConditionGroups": [
            *  {
            *      "Conditions": [
            *        {
            *          "Lhs": {
            *              "JsonExpression": "$.name"
            *          },
            *          "Operator": "StringEquals",
            *          "Rhs": {
            *              "JsonValue": "Finance-Squad"
            *          }
            *        },
            *        ...
            *      ]
            *  },
            *  ...
            * ]
            */

            if (step.ConditionGroups != null)
            {
                bStepShouldRun = false;

                int nConditionGroup = 0;
                foreach (ConditionGroup conditionGroup in step.ConditionGroups)
                {
                    int nCondition = 0;
                    bool bConditionSatisfied = false;

                    if (conditionGroup.Conditions != null)
                    {
                        foreach (Condition condition in conditionGroup.Conditions)
                        {
                            bool bCurrentConditionSatisfied = IsConditionSatisfied(condition.Lhs, condition.Operator, condition.Rhs, input);
                            
                            // apply && with next condition
                            if (nCondition == 0)
                                bConditionSatisfied = bCurrentConditionSatisfied;
                            else
                                bConditionSatisfied = bConditionSatisfied && bCurrentConditionSatisfied;

                            nCondition += 1;
                        }
                    }

                    // apply || with next condition group
                    if (nConditionGroup == 0)
                        bStepShouldRun = bConditionSatisfied;
                    else
                        bStepShouldRun = bStepShouldRun || bConditionSatisfied;

                    nConditionGroup += 1;
                }
            }

            return bStepShouldRun;
        }
    }

}
