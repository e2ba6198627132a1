/*
 * Stores and reads workflow definitions as one DynamoDB item for each pair of host name and
 * workflow type name, which together form the item key. Initialize builds the client and table
 * name from a JSON settings file the first time one is needed. Each public read method calls
 * InitializeWorkflowParameters, which queries the table and rebuilds a WorkflowConfiguration from
 * the item's TaskSuccessPolicy, TaskFailurePolicy and nested Steps map. PutItem does the reverse:
 * it flattens steps, condition groups and conditions into maps with counter-numbered keys. Every
 * AWS call is made synchronously by waiting on the async task, and nothing is cached between
 * calls.
 */
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PineCone.Model;
using PineCone.Model.Orchestration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Condition = PineCone.Model.Orchestration.Condition;

namespace PineCone.BusinessLogicProvider.DynamoDB
{
    /// <summary>
    /// Implements IBusinessLogicProvider; _client doubles as the marker for whether Initialize has
    /// run, and every method that touches the table checks it first.
    /// </summary>
    public class DynamoProvider : IBusinessLogicProvider
    {
        private WorkflowConfiguration _workflowConfiguration;
        /// <summary>
        /// Null until Initialize succeeds; InitializeWorkflowParameters, PutItem and DeleteWorkflow
        /// each call Initialize while it is still null.
        /// </summary>
        private AmazonDynamoDBClient _client;
        /// <summary>
        /// Assigned alongside _client in Initialize, so it is only meaningful once _client is
        /// non-null.
        /// </summary>
        private string _tableName;

        /// <summary>
        /// Reads DynamoDBBusinessLogicProvider.json by relative path, so it resolves against the
        /// process working directory, and File.ReadAllText throws if the file is not there.
        /// </summary>
        private void Initialize()
        {
            // configure AWS
            string tableSettings = System.IO.File.ReadAllText("DynamoDBBusinessLogicProvider.json");
            // A JSON document that is literally null deserializes to null and becomes a
            // PineConeException; missing properties are not checked here and simply stay null.
            var providerConfiguration = JsonConvert.DeserializeObject<DynamoDBConfiguration>(tableSettings);
            if (providerConfiguration == null)
                throw new PineConeException("Invalid AWS Configuration");

            // Region must be given as a system name such as us-east-1, because GetBySystemName
            // looks it up by that name.
            RegionEndpoint region = RegionEndpoint.GetBySystemName(providerConfiguration.Region);
            AWSCredentials credentials = new BasicAWSCredentials(providerConfiguration.AccessKeyID, providerConfiguration.SecretAccessKey);

            // Client and table name are assigned only after every step above succeeds, so a
            // failure leaves _client null and the next call runs Initialize again.
            _client = new AmazonDynamoDBClient(credentials, region);
            _tableName = providerConfiguration.TableName;

        }

        /// <summary>
        /// Rebuilds one host's workflow of the given type from the table. When no item matches, it
        /// returns an empty WorkflowConfiguration whose WorkflowTypeName is null, and AddWorkflow
        /// relies on that to tell an absent workflow apart.
        /// </summary>
        private WorkflowConfiguration InitializeWorkflowParameters(string workflowTypeName, string hostName)
        {
            // there is no caching envisaged at the moment as all workflow execution environments should
            // have a completely seperate AWS DynamoDb unless explicitly configured otherwise
            // in that instance , caching logic could be added later , by using a cached collection
            // and seeing if the items exists before doing a DynamoDB request , this would be the single
            // point that this logic could be added.
            if (_client == null)
                Initialize();

            // load the table manually
            ITable table = Table.LoadTable(_client, _tableName);
            // Both key attributes are matched with Equal, so the query can match at most the
            // single item stored under that HostName and WorkflowTypeName.
            QueryFilter filter = new QueryFilter();
            filter.AddCondition("HostName", QueryOperator.Equal, new List<AttributeValue> { new AttributeValue(hostName) });
            filter.AddCondition("WorkflowTypeName", QueryOperator.Equal, new List<AttributeValue> { new AttributeValue(workflowTypeName) });
            Amazon.DynamoDBv2.DocumentModel.ISearch search = table.Query(filter);

            // create the return object and all its components that will get populated by the dynamodb data
            WorkflowConfiguration returnWorkflowConfiguration = new WorkflowConfiguration();

            // Results arrive in pages; each page is fetched by blocking on GetNextSetAsync, and
            // the loop runs at least once before IsDone is checked.
            do
            {
                Task<List<Document>> nextSet = search.GetNextSetAsync();
                nextSet.Wait();

                var resultSet = nextSet.Result;
                // Every returned document writes into the same return object, so if more than one
                // came back, the last one's policies and Steps would win.
                foreach (Document document in resultSet)
                {
                    // Each policy map is turned back into JSON and deserialized into TaskPolicy;
                    // when the attribute is missing, the policy is null.
                    TaskPolicy taskSuccessPolicy = document.Keys.Contains("TaskSuccessPolicy") ? JsonConvert.DeserializeObject<TaskPolicy>(document["TaskSuccessPolicy"].AsDocument().ToJson()) : null;
                    TaskPolicy taskFailurePolicy = document.Keys.Contains("TaskFailurePolicy") ? JsonConvert.DeserializeObject<TaskPolicy>(document["TaskFailurePolicy"].AsDocument().ToJson()) : null;
                    // Steps is read as a JObject whose properties are the numbered step keys
                    // written by PutItem; only their values are used, and the keys are discarded.
                    JObject steps = document.Keys.Contains("Steps") ? JsonConvert.DeserializeObject<JObject>(document["Steps"].AsDocument().ToJson()) : null;

                    if (steps != null)
                    {
                        // deserialize steps
                        returnWorkflowConfiguration.Steps = new List<Step>();
                        // Each child is a JProperty, so jtoken.Children() yields the step's inner
                        // object, and indexing that by a field name yields the field's value, or
                        // nothing when it is absent.
                        var children = steps.Children();
                        foreach (JToken jtoken in children)
                        {
                            // get step

                            Step step = new Step();
                            // Each field is read only when the indexer yields at least one value,
                            // and ElementAt(0) then takes that value; a missing field stays null
                            // instead of throwing.
                            step.WorkflowTypeName = jtoken.Children()["WorkflowTypeName"] != null && jtoken.Children()["WorkflowTypeName"].Count() > 0 ? jtoken.Children()["WorkflowTypeName"].ElementAt(0).Value<string>() : null;
                            step.WorkflowID = jtoken.Children()["WorkflowID"] != null && jtoken.Children()["WorkflowID"].Count() > 0 ? jtoken.Children()["WorkflowID"].ElementAt(0).Value<string>() : null;
                            step.ActivityName = jtoken.Children()["ActivityName"] != null && jtoken.Children()["ActivityName"].Count() > 0 ? jtoken.Children()["ActivityName"].ElementAt(0).Value<string>() : null;
                            step.ActivityID = jtoken.Children()["ActivityID"] != null && jtoken.Children()["ActivityID"].Count() > 0 ? jtoken.Children()["ActivityID"].ElementAt(0).Value<string>() : null;
                            step.Version = jtoken.Children()["Version"] != null && jtoken.Children()["Version"].Count() > 0 ? jtoken.Children()["Version"].ElementAt(0).Value<string>() : null;
                            // add previous steps
                            if (jtoken.Children()["PreviousStepID"] != null && jtoken.Children()["PreviousStepID"].Count() > 0)
                            {
                                // A missing PreviousStepID leaves the list null, and
                                // GetEntryActivities uses that to recognise a step with no
                                // predecessor.
                                step.PreviousStepID = new List<string>();
                                // PutItem writes the IDs as a DynamoDB string set, which comes
                                // back as a JSON array, so each child here is one ID string.
                                foreach (var id in jtoken.Children()["PreviousStepID"].Children())
                                {
                                    step.PreviousStepID.Add(id.Value<string>());
                                }

                            }
                            // add conditiongroups
                            if (jtoken.Children()["ConditionGroups"] != null && jtoken.Children()["ConditionGroups"].Count() > 0)
                            {
                                // Condition groups are stored as a map keyed ConditionGroup_0,
                                // ConditionGroup_1 and so on, and only the map values are read.
                                step.ConditionGroups = new List<ConditionGroup>();
                                // Reassigning children does not disturb the outer step loop,
                                // because that foreach already holds the enumerator it obtained at
                                // its start.
                                children = jtoken.Children();
                                foreach (var conditionGroup in children["ConditionGroups"].Children())
                                {
                                    ConditionGroup cg = new ConditionGroup();

                                    // add conditions
                                    if (conditionGroup.Children()["Conditions"] != null && conditionGroup.Children()["Conditions"].Count() > 0)
                                    {
                                        // A group with no Conditions entry keeps Conditions null
                                        // but is still added to the step.
                                        cg.Conditions = new List<Condition>();

                                        children = conditionGroup.Children();
                                        // Conditions use the same numbered-key pattern,
                                        // Condition_0 upward, so only the values matter here.
                                        foreach (var jCondition in children["Conditions"].Children())
                                        {
                                            var condition = new Condition();
                                            // Operator is read with ElementAt(0) and no count
                                            // check; this relies on PutItem always writing an
                                            // Operator entry for each condition.
                                            condition.Operator = jCondition.Children()["Operator"] != null ? jCondition.Children()["Operator"].ElementAt(0).Value<string>() : null;
                                            // The Lhs map is reached through
                                            // jCondition.Children(), and indexing it again by
                                            // JsonExpression or JsonValue reaches its fields;
                                            // either field may be absent and then stays null.
                                            if (jCondition.Children()["Lhs"] != null)
                                            {
                                                condition.Lhs = new JPath();
                                                condition.Lhs.JsonExpression = jCondition.Children()["Lhs"] != null && (jCondition.Children()["Lhs"]["JsonExpression"] != null && jCondition.Children()["Lhs"]["JsonExpression"].Count() > 0) ? jCondition.Children()["Lhs"]["JsonExpression"].ElementAt(0).Value<string>() : null;
                                                condition.Lhs.JsonValue = jCondition.Children()["Lhs"] != null && (jCondition.Children()["Lhs"]["JsonValue"] != null && jCondition.Children()["Lhs"]["JsonValue"].Count() > 0) ? jCondition.Children()["Lhs"]["JsonValue"].ElementAt(0).Value<string>() : null;
                                            }
                                            if (jCondition.Children()["Lhs"] != null)
                                            {
                                                // Rhs is rebuilt the same way from its own map, and
                                                // any field that is missing is left null.
                                                condition.Rhs = new JPath();
                                                condition.Rhs.JsonExpression = jCondition.Children()["Rhs"] != null && (jCondition.Children()["Rhs"]["JsonExpression"] != null && jCondition.Children()["Rhs"]["JsonExpression"].Count() > 0) ? jCondition.Children()["Rhs"]["JsonExpression"].ElementAt(0).Value<string>() : null;
                                                condition.Rhs.JsonValue = jCondition.Children()["Rhs"] != null && (jCondition.Children()["Rhs"]["JsonValue"] != null && jCondition.Children()["Rhs"]["JsonValue"].Count() > 0) ? jCondition.Children()["Rhs"]["JsonValue"].ElementAt(0).Value<string>() : null;
                                            }
                                            cg.Conditions.Add(condition);
                                        }
                                    }

                                    step.ConditionGroups.Add(cg);
                                }
                            }

                            returnWorkflowConfiguration.Steps.Add(step);
                        }
                    }

                    // WorkflowTypeName is set only inside the document loop, so it stays null when
                    // nothing was found.
                    returnWorkflowConfiguration.WorkflowTypeName = workflowTypeName;
                    returnWorkflowConfiguration.TaskSuccessPolicy = taskSuccessPolicy;
                    returnWorkflowConfiguration.TaskFailurePolicy = taskFailurePolicy;

                }
            } while (!search.IsDone);

            return returnWorkflowConfiguration;

        }


        /// <summary>
        /// Entry steps are those with a null PreviousStepID; with step A having no predecessor and
        /// B following A, the result is [A]. Returns null rather than an empty list when there are
        /// no steps or none qualify.
        /// </summary>
        public List<Step> GetEntryActivities(string workflowTypeName, string hostName)
        {

            WorkflowConfiguration workflowConfiguration = InitializeWorkflowParameters(workflowTypeName, hostName);

            List<Step> returnList = null;
            if (workflowConfiguration.Steps != null)
            {
                foreach (Step step in workflowConfiguration.Steps)
                {
                    if (step.PreviousStepID == null)
                    {
                        if (returnList == null)
                            returnList = new List<Step>();
                        returnList.Add(step);
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Returns every step that lists stepID among its predecessors. For example, with B after A
        /// and C after both A and B, stepID A gives [B, C]. Returns null when nothing matches, and
        /// condition groups are passed along without being evaluated.
        /// </summary>
        public List<Step> GetNextActivities(string workflowTypeName, string stepID, string hostName)
        {

            WorkflowConfiguration workflowConfiguration = InitializeWorkflowParameters(workflowTypeName, hostName);

            List<Step> returnList = null;
            if (workflowConfiguration.Steps != null)
            {
                foreach (Step step in workflowConfiguration.Steps)
                {
                    if (step.PreviousStepID != null && step.PreviousStepID.Contains(stepID))
                    {
                        if (returnList == null)
                            returnList = new List<Step>();
                        returnList.Add(step);
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Reloads the whole item to read one field; the result is null when the item or its
        /// TaskFailurePolicy attribute is missing.
        /// </summary>
        public TaskPolicy GetTaskFailurePolicy(string workflowTypeName, string hostName)
        {
            WorkflowConfiguration workflowConfiguration = InitializeWorkflowParameters(workflowTypeName, hostName);
            return workflowConfiguration.TaskFailurePolicy;
        }

        /// <summary>
        /// Same reload as the failure policy; the result is null when the item or its
        /// TaskSuccessPolicy attribute is missing.
        /// </summary>
        public TaskPolicy GetTaskSuccessPolicy(string workflowTypeName, string hostName)
        {
            WorkflowConfiguration workflowConfiguration = InitializeWorkflowParameters(workflowTypeName, hostName);
            return workflowConfiguration.TaskSuccessPolicy;
        }

        /// <summary>
        /// Timeout policies are neither written by PutItem nor read back, so this lookup always
        /// throws.
        /// </summary>
        public TaskPolicy GetTaskTimeOutPolicy(string workflowTypeName, string hostName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Loads the workflow first and refuses to add it if one is already stored for this host,
        /// because PutItem alone would silently overwrite the existing item.
        /// </summary>
        public void AddWorkflow(WorkflowConfiguration workflowConfiguration, string hostName)
        {
            WorkflowConfiguration check = InitializeWorkflowParameters(workflowConfiguration.WorkflowTypeName, hostName);
            if (check != null && !string.IsNullOrEmpty(check.WorkflowTypeName))
                throw new Exception("Worlflow already exists, use PUT to modify existing workflow");

            PutItem(workflowConfiguration, hostName);
        }



        /// <summary>
        /// Writes the whole workflow as a single item and replaces any item with the same HostName
        /// and WorkflowTypeName, which is what lets ModifyWorkflow reuse it. TaskSuccessPolicy,
        /// TaskFailurePolicy and Steps are dereferenced without null checks.
        /// </summary>
        private void PutItem(WorkflowConfiguration workflowConfiguration, string hostName)
        {
            if (_client == null)
                Initialize();

            PutItemRequest request = new PutItemRequest();
            request.TableName = _tableName;
            request.Item = new Dictionary<string, AttributeValue>();
            request.Item.Add("HostName", new AttributeValue(hostName));
            request.Item.Add("WorkflowTypeName", new AttributeValue(workflowConfiguration.WorkflowTypeName));

            // Dynamo Document Objects
            AttributeValue attributeTaskSuccessPolicy = new AttributeValue();
            attributeTaskSuccessPolicy.M = new Dictionary<string, AttributeValue>();
            // Action is stored as its ToString text inside a map, and the read side deserializes
            // that map back into a TaskPolicy.
            attributeTaskSuccessPolicy.M.Add("Action", new AttributeValue(workflowConfiguration.TaskSuccessPolicy.Action.ToString()));
            request.Item.Add("TaskSuccessPolicy", attributeTaskSuccessPolicy);

            AttributeValue attributeTaskFailurePolicy = new AttributeValue();
            attributeTaskFailurePolicy.M = new Dictionary<string, AttributeValue>();
            // A RetryCount of zero or less is left out of the stored map, so it is absent when the
            // item is read back.
            if (workflowConfiguration.TaskFailurePolicy.RetryCount > 0)
                attributeTaskFailurePolicy.M.Add("RetryCount", new AttributeValue(workflowConfiguration.TaskFailurePolicy.RetryCount.ToString()));
            attributeTaskFailurePolicy.M.Add("Action", new AttributeValue(workflowConfiguration.TaskFailurePolicy.Action.ToString()));
            request.Item.Add("TaskFailurePolicy", attributeTaskFailurePolicy);

            AttributeValue attributeSteps = new AttributeValue();
            attributeSteps.M = new Dictionary<string, AttributeValue>();

            // Steps, groups and conditions are stored as maps instead of lists, keyed by running
            // counters; for a table named T, the third step goes under T_Step_2.
            int stepNumber = 0;
            foreach (var step in workflowConfiguration.Steps)
            {
                AttributeValue attributeStep = new AttributeValue();
                attributeStep.M = new Dictionary<string, AttributeValue>();
                if (step.ActivityID != null)
                    attributeStep.M.Add("ActivityID", new AttributeValue(step.ActivityID));
                if (step.ActivityName != null)
                    attributeStep.M.Add("ActivityName", new AttributeValue(step.ActivityName));
                if (step.Version != null)
                    attributeStep.M.Add("Version", new AttributeValue(step.Version));
                // An empty PreviousStepID list is not written, so it reads back as null and the
                // step is then treated as an entry step.
                if (step.PreviousStepID != null && step.PreviousStepID.Count > 0)
                    attributeStep.M.Add("PreviousStepID", new AttributeValue(step.PreviousStepID));
                if (step.WorkflowID != null)
                    attributeStep.M.Add("WorkflowID", new AttributeValue(step.WorkflowID));
                if (step.WorkflowTypeName != null)
                    attributeStep.M.Add("WorkflowTypeName", new AttributeValue(step.WorkflowTypeName));
                // A step with no condition groups, or an empty list of them, gets no
                // ConditionGroups attribute and reads back with that property null.
                if (step.ConditionGroups != null && step.ConditionGroups.Count > 0)
                {
                    AttributeValue attributeConditionGroups = new AttributeValue();
                    attributeConditionGroups.M = new Dictionary<string, AttributeValue>();
                    int conditionGroupNumber = 0;
                    foreach (var conditionGroup in step.ConditionGroups)
                    {
                        AttributeValue attributeConditionGroup = new AttributeValue();
                        attributeConditionGroup.M = new Dictionary<string, AttributeValue>();
                        // A group whose conditions are null or empty is still stored, but only as
                        // an empty map, so it reads back with Conditions null.
                        if (conditionGroup.Conditions != null && conditionGroup.Conditions.Count > 0)
                        {
                            AttributeValue attributeConditions = new AttributeValue();
                            attributeConditions.M = new Dictionary<string, AttributeValue>();
                            int conditionNumber = 0;
                            foreach (var condition in conditionGroup.Conditions)
                            {
                                // Operator is written for every condition, which the read side
                                // depends on because it reads the value without checking.
                                AttributeValue attributeOperator = new AttributeValue(condition.Operator);

                                // Lhs and Rhs are always stored as maps, empty when the side or
                                // its fields are null, so on read they come back as JPath objects
                                // with null fields.
                                AttributeValue attributeLhs = new AttributeValue();
                                attributeLhs.M = new Dictionary<string, AttributeValue>();
                                if (condition.Lhs != null && condition.Lhs.JsonExpression != null)
                                    attributeLhs.M.Add("JsonExpression", new AttributeValue(condition.Lhs.JsonExpression));
                                if (condition.Lhs != null && condition.Lhs.JsonValue != null)
                                    attributeLhs.M.Add("JsonValue", new AttributeValue(condition.Lhs.JsonValue));

                                AttributeValue attributeRhs = new AttributeValue();
                                attributeRhs.M = new Dictionary<string, AttributeValue>();
                                if (condition.Rhs != null && condition.Rhs.JsonExpression != null)
                                    attributeRhs.M.Add("JsonExpression", new AttributeValue(condition.Rhs.JsonExpression));
                                if (condition.Rhs != null && condition.Rhs.JsonValue != null)
                                    attributeRhs.M.Add("JsonValue", new AttributeValue(condition.Rhs.JsonValue));

                                AttributeValue attributeCondition = new AttributeValue();
                                attributeCondition.M = new Dictionary<string, AttributeValue>();
                                attributeCondition.M.Add("Lhs", attributeLhs);
                                attributeCondition.M.Add("Rhs", attributeRhs);
                                attributeCondition.M.Add("Operator", attributeOperator);
                                // Condition numbering restarts at zero in every group and group
                                // numbering restarts in every step, so keys are unique only within
                                // their parent map.
                                string key = "Condition_" + conditionNumber.ToString();
                                attributeConditions.M.Add(key, attributeCondition);
                                conditionNumber++;
                            }
                            attributeConditionGroup.M.Add("Conditions", attributeConditions);
                        }

                        string attributeKey = "ConditionGroup_" + conditionGroupNumber.ToString();
                        attributeConditionGroups.M.Add(attributeKey, attributeConditionGroup);
                        conditionGroupNumber++;
                    }
                    attributeStep.M.Add("ConditionGroups", attributeConditionGroups);
                }
                
                // The step key starts with the table name, which the read side ignores; the
                // counter alone keeps the keys distinct.
                attributeSteps.M.Add(_tableName + "_Step_" + stepNumber.ToString(), attributeStep);
                
                stepNumber++;
            }
            request.Item.Add("Steps", attributeSteps);
            // Blocks until DynamoDB accepts the put; a service error surfaces from Wait as an
            // AggregateException.
            _client.PutItemAsync(request).Wait();
        }

        /// <summary>
        /// Overwrites through PutItem without first checking that the workflow exists, so it also
        /// creates one that was not there before.
        /// </summary>
        public void ModifyWorkflow(WorkflowConfiguration workflowConfiguration, string hostName)
        {
            PutItem(workflowConfiguration, hostName);
        }

        /// <summary>
        /// Deletes by the full two-attribute key. DynamoDB treats deleting an item that is not
        /// there as success, so an absent workflow produces no error.
        /// </summary>
        public void DeleteWorkflow(string workflowTypeName, string hostName)
        {
            if (_client == null)
                Initialize();

            DeleteItemRequest request = new DeleteItemRequest();
            request.TableName = _tableName;
            request.Key = new Dictionary<string, AttributeValue>();
            request.Key.Add("HostName", new AttributeValue(hostName));
            request.Key.Add("WorkflowTypeName", new AttributeValue(workflowTypeName));
            _client.DeleteItemAsync(request).Wait();
        }

        /// <summary>
        /// An absent workflow comes back as an empty configuration, not null, so callers check
        /// WorkflowTypeName to tell whether it exists.
        /// </summary>
        public WorkflowConfiguration GetWorkflow(string workflowTypeName, string hostName)
        {
            return InitializeWorkflowParameters(workflowTypeName, hostName);
        }
    }
}
