/*
 * Checks SyncRunner directly against the provider, without the engine. One test starts a workflow,
 * schedules an activity by hand from the first decision, lets the worker run it, then reads the
 * completion from the next decision. The other checks that a worker in polling mode returns when
 * the poll brings nothing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PineCone.Model;
using PineCone.SimpleSync;
using Xunit;
using static PineCone.Tests.Harness;

namespace PineCone.Tests
{
    public class SyncRunnerTests
    {
        [Fact]
        public void WorkCompletesTheActivityWithItsInputWrapped()
        {
            Provider.InitiateWorkflow("SyncRunnerOnly", "1.0", Domain, "{\"v\":1}");
            var started = Provider.GetCurrentWorkflowContext(Host);
            // Schedules Wrap with no following steps, giving it the workflow's own input as data.
            Provider.Schedule(started.ReferenceToken, Activity("Wrap"), new List<Step>(), started.InputData, Host);

            var worker = new RecordingRunner();
            worker.InitializeActivityWorkerBase(Provider, Model.Activity.WorkerType.SyncRun, Host);
            worker.Work();

            var completed = Provider.GetCurrentWorkflowContext(Host);
            Provider.CompleteWorkflow(completed);
            Assert.Equal(WorkflowExecutionAction.ActivityCompleted, completed.ExecutionAction);
            var output = JObject.Parse(completed.Activity.Data);
            Assert.Equal("DemoSample", (string)output["Name"]);
            // The activity's input is kept as a string under Data, not parsed into an object.
            Assert.Equal("{\"v\":1}", (string)output["Data"]);
            Assert.True(Guid.TryParse((string)output["Id"], out _));
        }

        [Fact]
        public void WorkInPollingModeReportsNothingWhenThePollHasNothing()
        {
            var worker = new SyncRunner();
            worker.InitializeActivityWorkerBase(Provider, Model.Activity.WorkerType.AsyncIncommingPoll, Host);
            worker.Work();
        }
    }
}
