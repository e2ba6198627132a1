/*
 * Runs whole workflows through the harness to check how the engine applies stored rules. These
 * rules are step condition groups, failure and success policies, child workflows, and a failed
 * activity met together with a child's close in one decision task. Each test stores its types in
 * MySQL with Define and drives them with Run or Poll. It then checks the close status and the
 * RecordingRunner's list of activities in the order they ran. The tests share the engine, the
 * provider and its task list, so they rely on the harness's serial execution.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PineCone.Model;
using PineCone.Model.Orchestration;
using PineCone.WorkflowProvider.AWS;
using Xunit;
using static PineCone.Tests.Harness;

namespace PineCone.Tests
{
    public class OrchestrationRuleTests
    {
        /// <summary>
        /// The condition reads the input's v field; the literal is always held as a string in
        /// JsonValue, even for math operators.
        /// </summary>
        private static Condition Check(string op, string literal)
            => new Condition { Lhs = new JPath { JsonExpression = "$.v" }, Operator = op, Rhs = new JPath { JsonValue = literal } };

        /// <summary>
        /// Defines a one-step workflow gated by the given groups and reports whether the worker ran
        /// the step; a gated-out step still lets the run complete, so COMPLETED is asserted either
        /// way.
        /// </summary>
        private static bool StepRuns(string type, string input, params Condition[][] groups)
        {
            var step = Activity("Checked");
            // Each inner array becomes one ConditionGroup.
            step.ConditionGroups = groups.Select(g => new ConditionGroup { Conditions = g.ToList() }).ToList();
            Define(type, null, null, step);
            var worker = new RecordingRunner();
            Assert.Equal("COMPLETED", Run(type, input, worker));
            return worker.Seen.Count == 1;
        }

        [Fact]
        public void ConditionsGateTheSteps()
        {
            // Each row gives an operator, its literal, a value of v that satisfies it and one that
            // does not; 10.50 matching 10.5 shows numeric comparison, and rows like 5 against
            // MathGreaterThan 5 tell strict from inclusive.
            var cases = new (string Op, string Literal, string True, string False)[]
            {
                ("StringEquals", "abc", "\"abc\"", "\"abd\""),
                ("StringContains", "bc", "\"abcd\"", "\"xyz\""),
                ("MathEquals", "10.5", "10.50", "11"),
                ("MathGreaterThan", "5", "6", "5"),
                ("MathLessThan", "5", "4", "5"),
                ("MathGreaterThanOrEqualTo", "5", "5", "4"),
                ("MathLessThanOrEqualTo", "5", "5", "6"),
            };
            foreach (var c in cases)
            {
                // Both runs of a row use the same type name; Define deletes and re-adds it, so
                // each run meets a fresh copy of the same definition.
                Assert.True(StepRuns("Cond" + c.Op, "{\"v\":" + c.True + "}", new[] { Check(c.Op, c.Literal) }), c.Op + " true");
                Assert.False(StepRuns("Cond" + c.Op, "{\"v\":" + c.False + "}", new[] { Check(c.Op, c.Literal) }), c.Op + " false");
            }

            // A non-numeric operand under a math operator is not satisfied.
            Assert.False(StepRuns("CondNotANumber", "{\"v\":\"abc\"}", new[] { Check("MathLessThan", "5") }));

            // Conditions in a group must all hold; one group holding is enough.
            var yes = Check("StringEquals", "a");
            var no = Check("StringEquals", "b");
            // With v "a", the single group holds yes and no, so no fails and the whole group
            // fails; adding a second group holding only yes makes the step run.
            Assert.False(StepRuns("CondGroups", "{\"v\":\"a\"}", new[] { yes, no }));
            Assert.True(StepRuns("CondGroups", "{\"v\":\"a\"}", new[] { yes, no }, new[] { yes }));
        }

        [Fact]
        public void ConditionsAreCheckedAfterEachStep()
        {
            // The gate sits on the step after First, so it is tested where First finishes rather
            // than at the start of the run.
            var next = Activity("Checked", "First");
            next.ConditionGroups = new List<ConditionGroup> { new ConditionGroup { Conditions = new List<Condition> { Check("StringEquals", "go") } } };
            Define("CondAfterStep", null, null, Activity("First"), next);

            var worker = new RecordingRunner();
            Assert.Equal("COMPLETED", Run("CondAfterStep", "{\"v\":\"stop\"}", worker));
            Assert.Equal(new[] { "First" }, worker.Seen.Select(s => s.Type));
            // The worker is reused, so Seen grows: the second run adds First and Checked after the
            // first run's lone First.
            Assert.Equal("COMPLETED", Run("CondAfterStep", "{\"v\":\"go\"}", worker));
            Assert.Equal(new[] { "First", "First", "Checked" }, worker.Seen.Select(s => s.Type));
        }

        [Fact]
        public void FailurePolicyRetriesThenStopsOrContinues()
        {
            var worker = new RecordingRunner();
            // RetryCount 2 means two attempts of Fail in all, not one plus two retries; then Stop
            // fails the run and After never runs.
            Define("FailStop", null, new TaskPolicy { RetryCount = 2, Action = WorkflowAction.Stop }, Activity("Fail"), Activity("After", "Fail"));
            Assert.Equal("FAILED", Run("FailStop", "{}", worker));
            Assert.Equal(new[] { "Fail", "Fail" }, worker.Seen.Select(s => s.Type));

            worker = new RecordingRunner();
            // Continue with no retry count gives one attempt, then After runs and the run
            // completes.
            Define("FailContinue", null, new TaskPolicy { Action = WorkflowAction.Continue }, Activity("Fail"), Activity("After", "Fail"));
            Assert.Equal("COMPLETED", Run("FailContinue", "{}", worker));
            Assert.Equal(new[] { "Fail", "After" }, worker.Seen.Select(s => s.Type));

            worker = new RecordingRunner();
            // With no failure policy, one failed attempt fails the whole run.
            Define("FailNoPolicy", null, null, Activity("Fail"), Activity("After", "Fail"));
            Assert.Equal("FAILED", Run("FailNoPolicy", "{}", worker));
            Assert.Equal(new[] { "Fail" }, worker.Seen.Select(s => s.Type));
        }

        [Fact]
        public void SuccessPolicyStopFailsTheWorkflowAfterTheActivity()
        {
            // Stop on success fails the run right after First succeeds, so Second never runs.
            Define("SucceedStop", new TaskPolicy { Action = WorkflowAction.Stop }, null, Activity("First"), Activity("Second", "First"));
            var worker = new RecordingRunner();
            Assert.Equal("FAILED", Run("SucceedStop", "{}", worker));
            Assert.Equal(new[] { "First" }, worker.Seen.Select(s => s.Type));

            // With no step left the failed run is not completed as well.
            Define("SucceedStopLast", new TaskPolicy { Action = WorkflowAction.Stop }, null, Activity("First"));
            Assert.Equal("FAILED", Run("SucceedStopLast", "{}", worker));
        }

        /// <summary>
        /// Runs a parent that starts the activity Fail beside a child workflow, and lets the child
        /// close before the parent's decision for the failure comes back, so the engine meets both in
        /// one decision task.
        /// </summary>
        private static string FailureAndChildCloseInOneDecision(string type, TaskPolicy failure, RecordingRunner worker)
        {
            Define("OneStepChild", null, null, Activity("InChild"));
            // Fail and the child step have no predecessors, so both start at once; the child step
            // names OneStepChild by WorkflowTypeName.
            Define(type, null, failure, Activity("Fail"), new Step { WorkflowID = "Child", WorkflowTypeName = "OneStepChild", Version = "1.0" });
            var run = Task.Run(() => new AWSWorkflowProvider().RunSynchronousWorkflow(type, "1.0", Domain, "{}"));
            Poll(() => worker.Seen.Count == 1, worker);
            // This decision task is taken here and held as slow instead of going to the engine.
            var slow = Provider.GetCurrentWorkflowContext(Host);
            // Polling goes on until the child's InChild has run as well.
            Poll(() => worker.Seen.Count == 2, worker);
            // One more engine pass while slow is still held, so the child can close first.
            Engine.Run();
            // Answering the held task with no steps leaves the failure undecided, so the next
            // decision task brings it together with the child's close.
            Provider.Schedule(slow.ReferenceToken, null, new List<Step>(), null, Host);
            Poll(() => run.IsCompleted, worker);
            return run.Result;
        }

        [Fact]
        public void FailedActivityMetWithAChildCloseFollowsTheFailurePolicy()
        {
            var worker = new RecordingRunner();
            Assert.Equal("FAILED", FailureAndChildCloseInOneDecision("RaceStop", new TaskPolicy { Action = WorkflowAction.Stop }, worker));

            worker = new RecordingRunner();
            Assert.Equal("FAILED", FailureAndChildCloseInOneDecision("RaceNoPolicy", null, worker));

            worker = new RecordingRunner();
            Assert.Equal("COMPLETED", FailureAndChildCloseInOneDecision("RaceContinue", new TaskPolicy { Action = WorkflowAction.Continue }, worker));

            worker = new RecordingRunner();
            // Even when the failure arrives with the child's close, RetryCount 2 schedules Fail
            // again, so it runs once more after InChild.
            Assert.Equal("FAILED", FailureAndChildCloseInOneDecision("RaceRetry", new TaskPolicy { RetryCount = 2, Action = WorkflowAction.Stop }, worker));
            Assert.Equal(new[] { "Fail", "InChild", "Fail" }, worker.Seen.Select(s => s.Type));
        }

        [Fact]
        public void ChildWorkflowRunsAndCompletesItsParent()
        {
            Define("ChildType", null, null, Activity("InChild"));
            // The child step follows First, so it starts only after First completes.
            var child = new Step { WorkflowID = "Child", WorkflowTypeName = "ChildType", Version = "1.0", PreviousStepID = new List<string> { "First" } };
            Define("ParentType", null, null, Activity("First"), child);

            var worker = new RecordingRunner();
            Assert.Equal("COMPLETED", Run("ParentType", "{}", worker));
            Assert.Equal(new[] { "First", "InChild" }, worker.Seen.Select(s => s.Type));
            // The child's activity gets First's output as its input, so data crosses from the
            // parent step into the child run.
            Assert.Equal(worker.Seen[0].Output, worker.Seen[1].Input);

            // A run that starts with the child alone completes when the child does.
            Define("ChildOnlyType", null, null, new Step { WorkflowID = "Child", WorkflowTypeName = "ChildType", Version = "1.0" });
            worker = new RecordingRunner();
            Assert.Equal("COMPLETED", Run("ChildOnlyType", "{}", worker));
            Assert.Equal(new[] { "InChild" }, worker.Seen.Select(s => s.Type));
        }
    }
}
