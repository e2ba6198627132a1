/*
 * Holds the workflow definitions for one host. Each workflow type has success, failure and timeout
 * policies and a list of steps.
 */
using System.Collections.Generic;

namespace PineCone.Model
{
    public class BusinessLogicConfiguration
    {
        public string HostName { get; set; }

        public List<WorkflowConfiguration> Workflows { get; set; }
    }

    public class WorkflowConfiguration
    {     
        public string WorkflowTypeName { get; set; }

        public  TaskPolicy TaskSuccessPolicy { get; set; }

        public  TaskPolicy TaskFailurePolicy { get; set; }
     
        public TaskPolicy TaskTimeOutPolicy { get; set; }

        
        public List<Step> Steps { get; set; }
    }

    

    public class Step
    {
        public string WorkflowTypeName { get; set; }
        public string WorkflowID { get; set; }
        public string ActivityName { get; set; }
        public string ActivityID { get; set; }
        /// <summary>
        /// Holds a list of preceding step IDs, so one step can follow several others and steps form
        /// a graph rather than a single chain.
        /// </summary>
        public List<string> PreviousStepID { get; set; }
        public string Version { get; set; }
        public List<PineCone.Model.Orchestration.ConditionGroup> ConditionGroups { get; set; }
    }
}
