using PineCone.Model.Orchestration;
using System;
using System.Collections.Generic;


namespace PineCone.Model
{
    /// <summary>
    /// Snapshot of one workflow run handed to the orchestrator, with the event that triggered this
    /// decision.
    /// </summary>
    public class WorkflowExecutionContext
    {
        public string HostName { get; set; } 

        public string WorkflowTypeName { get; set; }

        public string WorkflowID { get; set; }

        public string InputData { get; set; }

        //Track the Parent'S event
        public WorkflowExecutionAction ExecutionAction { get; set; }

        //HANDLE ONE ACTIVITY AT A TIME (Sequential Orchestration)
        public ActivityContext Activity { get; set; }


        // TRACK CHILD ORCHESTRATIONS KICKED OFF BY THE PARENT
        public List<ChildWorkflowContext> ChildWorkflows { get; set; }


        // WHEN A CHILD WORKFLOW KICKS OFF, INFORM THE PARENT TO WAIT ON THIS CHILD WORKFLOW CONTEXT
        public string CurrentChildWorkflowContextID { get; set; }


        //TO COMPLETE THE WORKFLOW
        public string ReferenceToken { get; set; }

        /// <summary>
        /// Case-insensitive lookup by lower-casing both sides, so "ABC" matches "abc".
        /// </summary>
        public ChildWorkflowContext FindChildWorkflowByID(string workflowID)
        {
            // The first match wins if IDs repeat.
            ChildWorkflowContext retVal = null;
            // workflowID and each child's WorkflowID must be non-null, or ToLower throws
            // NullReferenceException.
            if (this.ChildWorkflows != null)
            {
                foreach (var cw in ChildWorkflows)
                {
                    if (cw.WorkflowID.ToLower() == workflowID.ToLower())
                    {
                        retVal = cw;
                        break;
                    }

                }
            }
            return retVal;
        }

    }
}
