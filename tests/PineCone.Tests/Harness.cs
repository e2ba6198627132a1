using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PineCone.BusinessLogicProvider.MySql;
using PineCone.Model;
using PineCone.Model.Activity;
using PineCone.OrchestrationEngine;
using PineCone.SimpleSync;
using PineCone.WorkflowProvider.AWS;
using Xunit;

// The runs share the SWF stand-in's one decision task list, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PineCone.Tests
{
    /// <summary>
    /// Joins the parts as the programs do: definitions in MySQL, the engine and a worker polling the
    /// SWF stand-in through AWSWorkflowProvider.
    /// </summary>
    public static class Harness
    {
        public const string Host = "PineConeHost";
        public const string Domain = "PineCone";
        public static readonly MySqlProvider Definitions = new MySqlProvider();
        public static readonly AWSWorkflowProvider Provider = new AWSWorkflowProvider();
        public static readonly Orchestration Engine = new Orchestration(Definitions, Provider, Host);

        public static Step Activity(string name, params string[] previous)
            => new Step { ActivityID = name, ActivityName = name, Version = "1.0", PreviousStepID = previous.Length > 0 ? previous.ToList() : null };

        public static void Define(string type, TaskPolicy success, TaskPolicy failure, params Step[] steps)
        {
            Definitions.DeleteWorkflow(type, Host);
            Definitions.AddWorkflow(new WorkflowConfiguration { WorkflowTypeName = type, TaskSuccessPolicy = success, TaskFailurePolicy = failure, Steps = steps.ToList() }, Host);
        }

        /// <summary>
        /// Runs the workflow to its close through RunSynchronousWorkflow, the engine and the worker polling
        /// meanwhile, and answers its close status.
        /// </summary>
        public static string Run(string type, string input, RecordingRunner worker)
        {
            var run = Task.Run(() => new AWSWorkflowProvider().RunSynchronousWorkflow(type, "1.0", Domain, input));
            Poll(() => run.IsCompleted, worker);
            return run.Result;
        }

        public static void Poll(Func<bool> done, RecordingRunner worker)
        {
            worker.InitializeActivityWorkerBase(Provider, WorkerType.SyncRun, Host);
            var deadline = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "the run did not close in time");
                Engine.Run();
                worker.Work();
            }
        }
    }

    /// <summary>
    /// SyncRunner that notes each activity it runs, and fails those of the type "Fail".
    /// </summary>
    public class RecordingRunner : SyncRunner
    {
        public List<(string Type, string Input, string Output)> Seen = new List<(string, string, string)>();

        protected override ActivityInstance SyncRun(ActivityInstance instance)
        {
            string input = instance.Data;
            if (instance.ActivityTypeName == "Fail")
                instance.Status = Model.Activity.TaskStatus.FAIL;
            else
                instance = base.SyncRun(instance);
            Seen.Add((instance.ActivityTypeName, input, instance.Data));
            return instance;
        }
    }
}
