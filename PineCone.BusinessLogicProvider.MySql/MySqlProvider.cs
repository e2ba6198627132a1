/*
 * Stores each host's workflow definitions in MySQL through stored procedures and answers
 * step-routing and policy lookups from them. Every public method that reaches the database first
 * loads the connection string lazily from a JSON file. It then opens a new connection for that
 * call and closes it in a finally block. Steps and both task policies travel as JSON text: the add
 * and modify paths serialize them, and GetWorkflow deserializes them back. The step and policy
 * lookups each call GetWorkflow, so every lookup makes its own database round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using PineCone.Model;

namespace PineCone.BusinessLogicProvider.MySql
{
    /// <summary>
    /// Implements IBusinessLogicProvider; the only state kept between calls is the cached
    /// connection string.
    /// </summary>
    public class MySqlProvider : IBusinessLogicProvider
    {
        /// <summary>
        /// Stays null until Initialize reads a non-null ConnectionString; if the file's value is
        /// null, every call reads the file again.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Resolves the file name against the process's current directory. JSON that deserializes
        /// to null raises PineConeException, while a missing ConnectionString property is accepted
        /// and leaves the field null.
        /// </summary>
        private void Initialize()
        {
            string text = File.ReadAllText("MySqlBusinessLogicProvider.json");
            MySqlConfiguration mySqlConfiguration = JsonConvert.DeserializeObject<MySqlConfiguration>(text);
            if (mySqlConfiguration == null) throw new PineConeException("Invalid MySql Configuration");
            _connectionString = mySqlConfiguration.ConnectionString;
        }

        /// <summary>
        /// Inserts a workflow for the host via Orchestration_Add. Steps and both policies are sent
        /// as JSON strings in the same shape GetWorkflow later deserializes from columns 2 to 4.
        /// </summary>
        public void AddWorkflow(WorkflowConfiguration workflowConfiguration, string hostName)
        {
            if (_connectionString == null)
                Initialize();

            MySqlConnection connection = null;

            try
            {
                connection = new MySqlConnection(_connectionString);

                MySqlCommand command = new MySqlCommand("Orchestration_Add", connection);
                command.CommandType = System.Data.CommandType.StoredProcedure;

                // Parameter names must match those declared by the stored procedure, or the call
                // fails at execution.
                command.Parameters.AddWithValue("@in_HostName", hostName);
                command.Parameters["@in_HostName"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_WorkflowTypeName", workflowConfiguration.WorkflowTypeName);
                command.Parameters["@in_WorkflowTypeName"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_Steps", JsonConvert.SerializeObject(workflowConfiguration.Steps));
                command.Parameters["@in_Steps"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_TaskSuccessPolicy", JsonConvert.SerializeObject(workflowConfiguration.TaskSuccessPolicy));
                command.Parameters["@in_TaskSuccessPolicy"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_TaskFailurePolicy", JsonConvert.SerializeObject(workflowConfiguration.TaskFailurePolicy));
                command.Parameters["@in_TaskFailurePolicy"].Direction = System.Data.ParameterDirection.Input;

                // The connection opens only after every parameter is bound, and the finally block
                // closes it whether execution succeeds or throws.
                connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Removes the workflow identified by the same host and type-name pair that
        /// Orchestration_Get takes.
        /// </summary>
        public void DeleteWorkflow(string workflowTypeName, string hostName)
        {
            if (_connectionString == null)
                Initialize();

            MySqlConnection connection = null;

            try
            {
                connection = new MySqlConnection(_connectionString);
                
                MySqlCommand command = new MySqlCommand("Orchestration_Delete", connection);
                command.CommandType = System.Data.CommandType.StoredProcedure;

                command.Parameters.AddWithValue("@in_HostName", hostName);
                command.Parameters["@in_HostName"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_WorkflowTypeName", workflowTypeName);
                command.Parameters["@in_WorkflowTypeName"].Direction = System.Data.ParameterDirection.Input;

                connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Entry steps are those with no PreviousStepID. Returns null rather than an empty list
        /// when the workflow has no steps or none qualify, so callers must check for null.
        /// GetWorkflow is expected to find a row, because workflow.Steps is read without a null
        /// check.
        /// </summary>
        public List<Step> GetEntryActivities(string workflowTypeName, string hostName)
        {
            WorkflowConfiguration workflow = GetWorkflow(workflowTypeName, hostName);
            List<Step> entrySteps = null;
            if (workflow.Steps != null)
            {
                foreach (Step step in workflow.Steps)
                {
                    // Example: for step A with no predecessor and step B whose PreviousStepID
                    // holds A, only A is returned.
                    if (step.PreviousStepID == null)
                    {
                        if (entrySteps == null)
                            entrySteps = new List<Step>();

                        entrySteps.Add(step);
                    }
                }
            }
            return entrySteps;
        }

        /// <summary>
        /// Selects the steps whose PreviousStepID contains stepID. With steps A and B, where B's
        /// PreviousStepID holds A, passing A yields a list holding B. Like GetEntryActivities, it
        /// returns null when nothing matches.
        /// </summary>
        public List<Step> GetNextActivities(string workflowTypeName, string stepID, string hostName)
        {
            WorkflowConfiguration workflow = GetWorkflow(workflowTypeName, hostName);
            List<Step> nextSteps = null;
            if (workflow.Steps != null)
            {
                foreach (Step step in workflow.Steps)
                {
                    // The null check skips entry steps, which have no predecessor and would
                    // otherwise throw on Contains.
                    if (step.PreviousStepID != null && step.PreviousStepID.Contains(stepID))
                    {
                        if (nextSteps == null)
                            nextSteps = new List<Step>();

                        nextSteps.Add(step);
                    }
                }
            }
            return nextSteps;
        }

        /// <summary>
        /// Loads the whole workflow and returns one field. The result is null if a null policy was
        /// stored, since it serializes as JSON null and deserializes back to null.
        /// </summary>
        public TaskPolicy GetTaskFailurePolicy(string workflowTypeName, string hostName)
        {
            WorkflowConfiguration workflow = GetWorkflow(workflowTypeName, hostName);
            return workflow.TaskFailurePolicy;
        }

        /// <summary>
        /// Follows the same pattern as the failure-policy getter, including the database round trip
        /// on each call.
        /// </summary>
        public TaskPolicy GetTaskSuccessPolicy(string workflowTypeName, string hostName)
        {
            WorkflowConfiguration workflow = GetWorkflow(workflowTypeName, hostName);
            return workflow.TaskSuccessPolicy;
        }

        /// <summary>
        /// Throws NotSupportedException on every call; no time-out policy is stored alongside the
        /// other two.
        /// </summary>
        public TaskPolicy GetTaskTimeOutPolicy(string workflowTypeName, string hostName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs Orchestration_Get and maps at most one row; returns null when the procedure yields
        /// no rows.
        /// </summary>
        public WorkflowConfiguration GetWorkflow(string workflowTypeName, string hostName)
        {
            if (_connectionString == null)
                Initialize();

            MySqlConnection connection = null;
            WorkflowConfiguration workflow = null;

            try
            {
                connection = new MySqlConnection(_connectionString);

                MySqlCommand command = new MySqlCommand("Orchestration_Get", connection);
                command.CommandType = System.Data.CommandType.StoredProcedure;

                command.Parameters.AddWithValue("@in_HostName", hostName);
                command.Parameters["@in_HostName"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_WorkflowTypeName", workflowTypeName);
                command.Parameters["@in_WorkflowTypeName"].Direction = System.Data.ParameterDirection.Input;

                connection.Open();

                MySqlDataReader dataReader = command.ExecuteReader();
                while (dataReader.Read())
                {
                    workflow = new WorkflowConfiguration();
                    // Columns are read by ordinal: column 0 is skipped, and columns 1 to 4 must
                    // hold the type name, steps JSON, success-policy JSON and failure-policy JSON
                    // in that order.
                    workflow.WorkflowTypeName = dataReader.GetString(1);
                    workflow.Steps = JsonConvert.DeserializeObject<List<Step>>(dataReader.GetString(2));
                    workflow.TaskSuccessPolicy = JsonConvert.DeserializeObject<TaskPolicy>(dataReader.GetString(3));
                    workflow.TaskFailurePolicy = JsonConvert.DeserializeObject<TaskPolicy>(dataReader.GetString(4));
                    // Exits after the first row, so if several rows match, only the first is
                    // mapped.
                    break;
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }

            return workflow;
        }

        /// <summary>
        /// Uses the same parameters and JSON encoding as AddWorkflow but calls
        /// Orchestration_Modify. Together with the host, the configuration's WorkflowTypeName
        /// determines which stored workflow changes.
        /// </summary>
        public void ModifyWorkflow(WorkflowConfiguration workflowConfiguration, string hostName)
        {
            if (_connectionString == null)
                Initialize();

            MySqlConnection connection = null;

            try
            {
                connection = new MySqlConnection(_connectionString);
                
                MySqlCommand command = new MySqlCommand("Orchestration_Modify", connection);
                command.CommandType = System.Data.CommandType.StoredProcedure;

                command.Parameters.AddWithValue("@in_HostName", hostName);
                command.Parameters["@in_HostName"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_WorkflowTypeName", workflowConfiguration.WorkflowTypeName);
                command.Parameters["@in_WorkflowTypeName"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_Steps", JsonConvert.SerializeObject(workflowConfiguration.Steps));
                command.Parameters["@in_Steps"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_TaskSuccessPolicy", JsonConvert.SerializeObject(workflowConfiguration.TaskSuccessPolicy));
                command.Parameters["@in_TaskSuccessPolicy"].Direction = System.Data.ParameterDirection.Input;

                command.Parameters.AddWithValue("@in_TaskFailurePolicy", JsonConvert.SerializeObject(workflowConfiguration.TaskFailurePolicy));
                command.Parameters["@in_TaskFailurePolicy"].Direction = System.Data.ParameterDirection.Input;

                // As in AddWorkflow, the connection opens only after all parameters are bound, and
                // the finally block closes it on both success and failure.
                connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }
    }
}
