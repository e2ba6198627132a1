// Stand-in for Amazon's SWF client (package AWSSDK.SimpleWorkflow), which the package registry does not
// serve. It holds only what AWSWorkflowProvider uses: each call posts the request as JSON to the endpoint in
// AWS_ENDPOINT_URL_SWF (else AWS_ENDPOINT_URL, else the region's SWF endpoint) and maps the answer back.
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.SimpleWorkflow.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

[assembly: InternalsVisibleTo("SwfService")]

namespace Amazon.SimpleWorkflow
{
    public class AmazonSimpleWorkflowClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _endpoint;

        /// <summary>
        /// The credentials are ignored here and no request is signed; the SDK client signs each
        /// request with them using Signature Version 4.
        /// </summary>
        public AmazonSimpleWorkflowClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_SWF")
                ?? Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL")
                ?? "https://swf." + region.SystemName + ".amazonaws.com";
        }

        public Task RespondDecisionTaskCompletedAsync(RespondDecisionTaskCompletedRequest request)
            => CallAsync<JObject>("RespondDecisionTaskCompleted", request);

        public async Task<PollForDecisionTaskResponse> PollForDecisionTaskAsync(PollForDecisionTaskRequest request)
            => new PollForDecisionTaskResponse { DecisionTask = await CallAsync<DecisionTask>("PollForDecisionTask", request) };

        public async Task<PollForActivityTaskResponse> PollForActivityTaskAsync(PollForActivityTaskRequest request)
            => new PollForActivityTaskResponse { ActivityTask = await CallAsync<ActivityTask>("PollForActivityTask", request) };

        public Task RespondActivityTaskCompletedAsync(RespondActivityTaskCompletedRequest request)
            => CallAsync<JObject>("RespondActivityTaskCompleted", request);

        public Task RespondActivityTaskFailedAsync(RespondActivityTaskFailedRequest request)
            => CallAsync<JObject>("RespondActivityTaskFailed", request);

        /// <summary>
        /// Nothing is returned here; the SDK's StartWorkflowExecutionAsync gives a response
        /// carrying the new run's ID.
        /// </summary>
        public Task StartWorkflowExecutionAsync(StartWorkflowExecutionRequest request)
            => CallAsync<JObject>("StartWorkflowExecution", request);

        public async Task<ListClosedWorkflowExecutionsResponse> ListClosedWorkflowExecutionsAsync(ListClosedWorkflowExecutionsRequest request)
            => new ListClosedWorkflowExecutionsResponse { WorkflowExecutionInfos = await CallAsync<WorkflowExecutionInfos>("ListClosedWorkflowExecutions", request) };

        /// <summary>
        /// Each call is sent once; the SDK client retries throttled and server-error calls by
        /// default, which this stub does not.
        /// </summary>
        private async Task<T> CallAsync<T>(string operation, object request)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(JsonConvert.SerializeObject(request, Wire.Settings), Encoding.UTF8, "application/x-amz-json-1.0")
            };
            message.Headers.Add("X-Amz-Target", "SimpleWorkflowService." + operation);
            var response = await Http.SendAsync(message);
            string body = await response.Content.ReadAsStringAsync();
            // A failed call throws a plain AmazonServiceException with only the service's message;
            // the SDK throws the SWF-specific exception for the error, such as
            // UnknownResourceException, with its error code.
            if (!response.IsSuccessStatusCode)
                throw new AmazonServiceException(JObject.Parse(body).Value<string>("message"));
            return JsonConvert.DeserializeObject<T>(body, Wire.Settings);
        }
    }

    /// <summary>
    /// The service's JSON: camelCase names, nulls left out, constants by name, dates as epoch seconds.
    /// </summary>
    internal class Wire : JsonConverter
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new Wire() }
        };

        public override bool CanConvert(Type objectType)
            => objectType == typeof(DateTime) || typeof(ConstantClass).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime date)
                writer.WriteValue((date.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds);
            else
                writer.WriteValue(((ConstantClass)value).Value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(DateTime))
                return DateTime.UnixEpoch.AddTicks((long)(Convert.ToDouble(reader.Value) * TimeSpan.TicksPerSecond));
            return Activator.CreateInstance(objectType, (string)reader.Value);
        }
    }

    public class DecisionType : ConstantClass
    {
        public static readonly DecisionType ScheduleActivityTask = new DecisionType("ScheduleActivityTask");
        public static readonly DecisionType RecordMarker = new DecisionType("RecordMarker");
        public static readonly DecisionType CompleteWorkflowExecution = new DecisionType("CompleteWorkflowExecution");
        public static readonly DecisionType FailWorkflowExecution = new DecisionType("FailWorkflowExecution");
        public static readonly DecisionType StartChildWorkflowExecution = new DecisionType("StartChildWorkflowExecution");
        public DecisionType(string value) : base(value) { }
    }

    public class EventType : ConstantClass
    {
        public static readonly EventType WorkflowExecutionStarted = new EventType("WorkflowExecutionStarted");
        public static readonly EventType ActivityTaskScheduled = new EventType("ActivityTaskScheduled");
        public static readonly EventType ActivityTaskCompleted = new EventType("ActivityTaskCompleted");
        public static readonly EventType ActivityTaskFailed = new EventType("ActivityTaskFailed");
        public static readonly EventType ActivityTaskTimedOut = new EventType("ActivityTaskTimedOut");
        public static readonly EventType MarkerRecorded = new EventType("MarkerRecorded");
        public static readonly EventType StartChildWorkflowExecutionInitiated = new EventType("StartChildWorkflowExecutionInitiated");
        public static readonly EventType ChildWorkflowExecutionCompleted = new EventType("ChildWorkflowExecutionCompleted");
        public static readonly EventType ChildWorkflowExecutionFailed = new EventType("ChildWorkflowExecutionFailed");
        public static readonly EventType ChildWorkflowExecutionTimedOut = new EventType("ChildWorkflowExecutionTimedOut");
        public static readonly EventType ChildWorkflowExecutionTerminated = new EventType("ChildWorkflowExecutionTerminated");
        public EventType(string value) : base(value) { }
    }

    public class CloseStatus : ConstantClass
    {
        public CloseStatus(string value) : base(value) { }
    }
}
