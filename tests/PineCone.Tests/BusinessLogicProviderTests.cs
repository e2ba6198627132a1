/*
 * Tests the MySQL and DynamoDB business-logic providers. Each test stores a two-step definition,
 * reads it back in every form the engine asks for, then modifies and deletes it. RoundTrip holds
 * that shared sequence. The Dynamo tests add two cases checked only for that provider: an empty
 * predecessor list, and adding a type that already exists. Definitions are compared through their
 * Newtonsoft JSON, so a field lost or altered by storage fails the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PineCone.BusinessLogicProvider.DynamoDB;
using PineCone.BusinessLogicProvider.MySql;
using PineCone.Model;
using PineCone.Model.Orchestration;
using Xunit;
using static PineCone.Tests.Harness;

namespace PineCone.Tests
{
    public class BusinessLogicProviderTests
    {
        /// <summary>
        /// Every test and both providers write under this one type name for Host, so the tests
        /// clear it before or after use.
        /// </summary>
        private const string Type = "StoredDefinition";

        private static WorkflowConfiguration Definition()
        {
            // The first step gets one condition comparing $.name with "Finance", so condition
            // groups are part of what storage must keep.
            var first = Activity("First");
            first.ConditionGroups = new List<ConditionGroup> { new ConditionGroup { Conditions = new List<Condition> {
                new Condition { Lhs = new JPath { JsonExpression = "$.name" }, Operator = "StringEquals", Rhs = new JPath { JsonValue = "Finance" } } } } };
            // Success and failure use different actions, so swapping the two policy getters would
            // fail the asserts.
            return new WorkflowConfiguration
            {
                WorkflowTypeName = Type,
                TaskSuccessPolicy = new TaskPolicy { Action = WorkflowAction.Continue },
                TaskFailurePolicy = new TaskPolicy { RetryCount = 2, Action = WorkflowAction.Stop },
                Steps = new List<Step> { first, Activity("Second", "First") }
            };
        }

        private static void RoundTrip(IBusinessLogicProvider provider)
        {
            // Clears a definition left by an earlier run that stopped before its final delete; the
            // test relies on this not throwing when none exists.
            provider.DeleteWorkflow(Type, Host);
            var definition = Definition();
            provider.AddWorkflow(definition, Host);

            Assert.Equal(JsonConvert.SerializeObject(definition), JsonConvert.SerializeObject(provider.GetWorkflow(Type, Host)));
            Assert.Equal("First", provider.GetEntryActivities(Type, Host).Single().ActivityID);
            Assert.Equal("Second", provider.GetNextActivities(Type, "First", Host).Single().ActivityID);
            // The last step has no successor, and the provider must answer null for it, not an
            // empty list.
            Assert.Null(provider.GetNextActivities(Type, "Second", Host));
            Assert.Equal(WorkflowAction.Stop, provider.GetTaskFailurePolicy(Type, Host).Action);
            Assert.Equal(WorkflowAction.Continue, provider.GetTaskSuccessPolicy(Type, Host).Action);

            // Changes a policy and appends a third step, so ModifyWorkflow must replace both the
            // policies and the step list.
            definition.TaskFailurePolicy = new TaskPolicy { RetryCount = 1, Action = WorkflowAction.Continue };
            definition.Steps.Add(Activity("Third", "Second"));
            provider.ModifyWorkflow(definition, Host);
            Assert.Equal(JsonConvert.SerializeObject(definition), JsonConvert.SerializeObject(provider.GetWorkflow(Type, Host)));

            provider.DeleteWorkflow(Type, Host);
            // After the delete, GetWorkflow may give null or an object with no type name; the ?.
            // accepts either.
            Assert.Null(provider.GetWorkflow(Type, Host)?.WorkflowTypeName);
        }

        [Fact]
        public void MySqlProviderStoresReadsModifiesAndDeletes() => RoundTrip(new MySqlProvider());

        [Fact]
        public void DynamoProviderStoresReadsModifiesAndDeletes()
        {
            var provider = new DynamoProvider();
            RoundTrip(provider);

            // An empty predecessor list is stored as none, so the step reads back as an entry step.
            var definition = Definition();
            definition.Steps[0].PreviousStepID = new List<string>();
            provider.AddWorkflow(definition, Host);
            Assert.Equal("First", provider.GetEntryActivities(Type, Host).Single().ActivityID);
            provider.DeleteWorkflow(Type, Host);
        }

        [Fact]
        public void DynamoProviderRefusesToAddADefinitionThatExists()
        {
            var provider = new DynamoProvider();
            // Modify puts the definition in place, so the Add that follows meets an existing one.
            provider.ModifyWorkflow(Definition(), Host);
            // xUnit's Assert.Throws<Exception> needs exactly Exception; a subclass thrown by the
            // provider would fail the test.
            Assert.Throws<Exception>(() => provider.AddWorkflow(Definition(), Host));
            provider.DeleteWorkflow(Type, Host);
        }
    }
}
