/*
 * Starts the engine as a console process. It reads settings, loads the business-logic and workflow
 * providers from assemblies named in configuration, and then calls Orchestration.Run in an endless
 * polling loop, printing and swallowing any exception that a run throws.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Reflection;
using System.Threading;
using PineCone.Model;
using System.IO;
using Assembly = System.Reflection.Assembly;

namespace PineCone.OrchestrationEngine
{
    public class Program
    {
        public static void Main(string[] args)
        {
            IConfiguration config = LoadConfiguration();

            IBusinessLogicProvider blProvider = null;
            IWorkflowProvider wfProvider = null;

            string hostName = config["HostName"];
            string pollingInterval = config["PollingIntervalInMilliseconds"];

            var blProviderSection = config.GetSection("BusinessLogicProvider").GetChildren();
            foreach (var section in blProviderSection)
            {
                if (section.Key == "Assembly")
                {
                    var kv = section.GetChildren();
                    // The children are read by position, so the order they come back in decides
                    // which value is used as the assembly name, type name and version; fewer than
                    // three children makes ElementAt throw and stops startup.
                    string name = kv.ElementAt(0).Value;
                    string typeName = kv.ElementAt(1).Value;
                    string version = kv.ElementAt(2).Value;

                    var assemblyName = new AssemblyName(name + ", Version=" + version);
                    var assembly = Assembly.Load(assemblyName);
                    var type = assembly.GetType(typeName);
                    // The type needs a public parameterless constructor, and the cast throws if
                    // the type does not implement the interface.
                    blProvider = (IBusinessLogicProvider)Activator.CreateInstance(type);
                    if (blProvider == null)
                        throw new Exception("Unable to initiliaze BusinessLogicProvider");
                }
            }

            var wfProviderSection = config.GetSection("WorkflowProvider").GetChildren();
            foreach (var section in wfProviderSection)
            {
                if (section.Key == "Assembly")
                {
                    var kv = section.GetChildren();
                    string name = kv.ElementAt(0).Value;
                    string typeName = kv.ElementAt(1).Value;
                    string version = kv.ElementAt(2).Value;

                    var assemblyName = new AssemblyName(name + ", Version=" + version);
                    var assembly = Assembly.Load(assemblyName);
                    var type = assembly.GetType(typeName);
                    wfProvider = (IWorkflowProvider)Activator.CreateInstance(type);
                    if (wfProvider == null)
                        throw new Exception("Unable to initiliaze WorkflowProvider");
                }
            }

            // If a provider section has no Assembly child, that provider is still null here and
            // every Run call throws, which the loop prints before polling again.
            Orchestration orchestration = new Orchestration(blProvider, wfProvider, hostName);

            int sleepInterval = 0;
            // A missing or empty interval gives Sleep(0), so polls run back to back; a non-numeric
            // value throws here and stops startup.
            if (!string.IsNullOrEmpty(pollingInterval))
                sleepInterval = Convert.ToInt32(pollingInterval);


            while (true)
            {
                try
                {
                    Console.WriteLine("Running orchestration engine");
                    orchestration.Run(); 
                }
                catch(Exception ex)
                { 
                    Console.WriteLine(ex.Message);
                } 

                // Sleep is outside the try, so a negative interval other than -1 throws and ends
                // Main, while -1 blocks forever after the first run.
                Thread.Sleep(sleepInterval);
            }
        }

        
        /// <summary>
        /// appsettings.json is required and is read from the current working directory. Variables
        /// prefixed PineCone_ come later, so they override the file. For example,
        /// PineCone_PollingIntervalInMilliseconds=500 replaces the interval.
        /// </summary>
        public static IConfiguration LoadConfiguration()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json")
                .AddEnvironmentVariables("PineCone_");
            return builder.Build();
        }
    }
}
