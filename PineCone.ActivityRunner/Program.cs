/*
 * Starts a long-running activity worker from configuration. It builds a workflow provider and an
 * activity runner by reflection from the assembly name, type and version given in config. Then it
 * calls the runner's Work over and over. The provider must exist before
 * InitializeActivityWorkerBase, which takes it along with the worker type and host name before the
 * first Work call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Configuration;
using PineCone.Model;
using PineCone.Model.Activity;
using Assembly = System.Reflection.Assembly;

namespace PineCone.ActivityRunner
{
    public class Program
    {
        public static void Main(string[] args)
        {


            var config = LoadConfiguration();

            // load WorkflowProvider, setup assemly binding
            IWorkflowProvider provider = null;            
            // If this section has no Assembly entry, provider stays null and is passed on as null.
            var providerConfig = config.GetSection("WorkflowProvider").GetChildren();
            foreach (var providerSetting in providerConfig)
            {
                if (providerSetting.Key == "Assembly")
                {
                    var assemblyConfig = providerSetting.GetChildren();
                    // The three children are read by position, not by key, so the order in which
                    // GetChildren returns them decides which value is used as name, type and
                    // version.
                    string name = assemblyConfig.ElementAt(0).Value;
                    string type = assemblyConfig.ElementAt(1).Value;
                    string version = assemblyConfig.ElementAt(2).Value;

                    AssemblyName assemblyName = new AssemblyName($"{name}, Version={version}");
                    var providerAssembly = Assembly.Load(assemblyName);
                    var providerType = providerAssembly.GetType(type);
                    provider = (IWorkflowProvider)Activator.CreateInstance(providerType);
                    if (provider == null)
                        throw new Exception("Unable to initiliaze WorkflowProvider");
                }
            }

            // configure Activity Runnder
            var hostName = config["HostName"];

            ActivityWorkerBase runner = null;
            // Used when the ActivityRunner section has no WorkerType entry.
            var workerType = WorkerType.SyncRun;

            var configSection = config.GetSection("ActivityRunner").GetChildren();
            foreach (var configSetting in configSection)
            {
                if (configSetting.Key == "WorkerType")
                {
                    // A value that names no WorkerType member makes Enum.Parse throw, which stops
                    // startup.
                    workerType = (WorkerType)Enum.Parse(typeof(WorkerType), configSetting.Value);
                }
                else if (configSetting.Key == "Assembly")
                {
                    var assemblyConfig = configSetting.GetChildren();
                    string name = assemblyConfig.ElementAt(0).Value;
                    string type = assemblyConfig.ElementAt(1).Value;
                    string version = assemblyConfig.ElementAt(2).Value;

                    AssemblyName assemblyName = new AssemblyName($"{name}, Version={version}");
                    var runnerAssembly = Assembly.Load(assemblyName);
                    var runnerType = runnerAssembly.GetType(type);
                    runner = (ActivityWorkerBase)Activator.CreateInstance(runnerType);
                    if (runner == null)
                        throw new Exception("Unable to initiliaze Activity Runner");
                }
            }

            runner.InitializeActivityWorkerBase(provider, workerType, hostName);

            string pollDelay = config["PollingIntervalInMilliseconds"];
            int delayInMilliseconds = 0;
            // A missing or empty setting gives no delay between passes, and a non-numeric one
            // makes Convert.ToInt32 throw before the loop starts.
            if (!string.IsNullOrEmpty(pollDelay))
                delayInMilliseconds = Convert.ToInt32(pollDelay);


            while (true)
            {
                try
                {
                    Console.WriteLine("Runnng activity runner");
                    runner.Work();
                }
                catch (Exception e)
                {
                    // Only the message is printed and the loop goes on, so a failing pass is
                    // retried after the delay.
                    Console.WriteLine(e.Message);
                }
                // For example, a setting of 5000 pauses five seconds after every pass, whether it
                // succeeded or not.
                Thread.Sleep(delayInMilliseconds);
            }
        }
        public static IConfiguration LoadConfiguration()
        {
            // Environment variables starting with pinecone_ are added after the JSON file, so they
            // override its values, with the prefix removed from each key.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json")
                .AddEnvironmentVariables("pinecone_");

            return builder.Build();
        }
    }
}
