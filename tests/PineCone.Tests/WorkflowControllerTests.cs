/*
 * Tests the Workflow controller over HTTP. A static initializer runs the service's Main on a
 * background thread at a fixed local address and waits until it answers. Each test then posts to
 * an endpoint built from a call path and version 1.0 and checks the status and body. ClosedSince
 * counts closed executions in the shared Domain through the Simple Workflow client, so a test can
 * wait for a run that gets no synchronous answer.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.SimpleWorkflow;
using Amazon.SimpleWorkflow.Model;
using Xunit;
using static PineCone.Tests.Harness;

namespace PineCone.Tests
{
    public class WorkflowControllerTests
    {
        private const string Service = "http://127.0.0.1:5081/api/Workflow";
        /// <summary>
        /// Static, so the service is started once, when the class is first used, and every test in
        /// the class shares it.
        /// </summary>
        private static readonly HttpClient Http = Start();

        private static HttpClient Start()
        {
            var args = new[] { "--urls", "http://127.0.0.1:5081", "--applicationName", "PineCone.Services.Controllers" };
            // A background thread, so the running host does not keep the test process alive after
            // the tests finish.
            new Thread(() => Services.Controllers.Program.Main(args)) { IsBackground = true }.Start();
            var http = new HttpClient();
            // Tries up to 100 times, 100 ms apart, for about ten seconds in all; a refused
            // connection surfaces from Wait as an AggregateException. If every try fails, the
            // client is still returned and the first request in a test fails.
            for (int i = 0; i < 100; i++)
            {
                try { http.GetAsync(Service).Wait(); break; }
                catch (AggregateException) { Thread.Sleep(100); }
            }
            return http;
        }

        private static HttpResponseMessage Post(string call, string body)
            => Http.PostAsync($"{Service}/{call}/1.0", new StringContent(body, Encoding.UTF8, "application/json")).Result;

        private static int ClosedSince(DateTime start)
        {
            var client = new AmazonSimpleWorkflowClient(new BasicAWSCredentials("placeholder", "placeholder"), Amazon.RegionEndpoint.USEast1);
            // Only executions started between start and now are counted, so runs from earlier
            // tests that started before start are excluded.
            var request = new ListClosedWorkflowExecutionsRequest
            {
                Domain = Domain,
                StartTimeFilter = new ExecutionTimeFilter { OldestDate = start, LatestDate = DateTime.Now }
            };
            return client.ListClosedWorkflowExecutionsAsync(request).Result.WorkflowExecutionInfos.ExecutionInfos.Count;
        }

        [Fact]
        public void InitiateAnswersNoContentAndTheRunCompletes()
        {
            Define("ServiceRun", null, null, Activity("Only"));
            var start = DateTime.Now;
            var worker = new RecordingRunner();

            Assert.Equal(HttpStatusCode.NoContent, Post("Initiate/PineCone/ServiceRun", "{\"v\":1}").StatusCode);
            // Waits until exactly one execution started after start has closed.
            Poll(() => ClosedSince(start) == 1, worker);
            Assert.Equal("{\"v\":1}", worker.Seen.Single().Input);
        }

        [Fact]
        public void RunSynchronousAnswersTheCloseStatus()
        {
            Define("ServiceRun", null, null, Activity("Only"));
            // Runs on the thread pool so the test can keep polling while the synchronous call
            // waits for the run to close.
            var call = Task.Run(() => Post("RunSynchronous/PineCone/ServiceRun", "{\"v\":1}"));
            Poll(() => call.IsCompleted, new RecordingRunner());

            Assert.Equal(HttpStatusCode.OK, call.Result.StatusCode);
            Assert.Equal("COMPLETED", call.Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void UnknownDomainAnswersServerErrorWithTheMessage()
        {
            var answer = Post("Initiate/NoSuchDomain/ServiceRun", "{}");
            Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
            Assert.Contains("Unknown domain: NoSuchDomain", answer.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void IndexRendersItsPage()
        {
            var answer = Http.GetAsync(Service).Result;
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Contains("<h1>PineCone workflows</h1>", answer.Content.ReadAsStringAsync().Result);
        }
    }
}
