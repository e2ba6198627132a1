/*
 * Runs workflows end to end through the shared harness. Each test defines a workflow type with
 * Define and Activity, starts a run, and uses a RecordingRunner to check which activities ran and
 * the input and output each one saw.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using PineCone.SimpleSync;
using Xunit;
using static PineCone.Tests.Harness;

namespace PineCone.Tests
{
    public class WorkflowRunTests
    {
        [Fact]
        public void TwoStepWorkflowCompletesWithTheFirstResultHandedToTheSecond()
        {
            Define("TwoSteps", null, null, Activity("First"), Activity("Second", "First"));
            var worker = new RecordingRunner();

            Assert.Equal("COMPLETED", Run("TwoSteps", "{\"v\":1}", worker));

            Assert.Equal(new[] { "First", "Second" }, worker.Seen.Select(s => s.Type));
            Assert.Equal("{\"v\":1}", worker.Seen[0].Input);
            // The second Activity call names First, and the second activity's input must equal
            // First's output.
            Assert.Equal(worker.Seen[0].Output, worker.Seen[1].Input);
        }

        [Fact]
        public void InitiatorStartsARunThatTheEnginePicksUp()
        {
            Define("Initiated", null, null, Activity("Only"));
            var worker = new RecordingRunner();

            // No input is passed to the initiator, so the Name check tests the payload the
            // initiator supplies itself.
            new SyncInitiator().InitiateWorkflow("Initiated", "1.0", Domain, Provider);
            Poll(() => worker.Seen.Count > 0, worker);
            Engine.Run();

            Assert.Equal("Only", worker.Seen[0].Type);
            Assert.Equal("DemoSample", (string)JObject.Parse(worker.Seen[0].Input)["Name"]);
        }
    }
}
