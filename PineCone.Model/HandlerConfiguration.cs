/*
 * Outcome policy: a retry count, plus whether the workflow should continue or stop.
 */
using PineCone.Model.Orchestration;
using System;

namespace PineCone.Model
{
    public class TaskPolicy
    {

        public int RetryCount { get; set; }

        public WorkflowAction Action { get; set; }


    }

    public enum WorkflowAction
    {
        Continue,
        Stop
    }
}
