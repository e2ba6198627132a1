/*
 * Builds configuration, loads a workflow provider and an orchestration initiator by reflection
 * from assemblies named in configuration, then calls the initiator forever. Each call gets the
 * configured workflow type name, version and domain, plus the provider. A failed call is printed
 * and the loop goes on, but a failure during setup ends the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PineCone.Model;
using PineCone.Model.Orchestration;
using Microsoft.Extensions.Configuration;
using Assembly = System.Reflection.Assembly;

namespace PineCone.OrchestrationInitiator
{
    public class Program
    {
        /// <summary>
        /// Setup must finish before the loop, because every attempt reuses the same provider and
        /// initiator instances.
        /// </summary>
        public static void Main(string[] args)
        {
            var configuration = LoadConfiguration();
            IWorkflowProvider provider = null;
            IOrchestrationInitiator initiator = null;
            var providerSections = configuration.GetSection("WorkflowProvider").GetChildren();
            foreach(var section in providerSections)
            {
                if(section.Key == "Assembly")
                {
                    // The three values are read by position, not by key, as assembly name, type
                    // name and version.
                    var sectionValues = section.GetChildren();
                    string assemblyName = sectionValues.ElementAt(0).Value;
                    string typeName = sectionValues.ElementAt(1).Value;
                    string version = sectionValues.ElementAt(2).Value;
                    var assemblyToLoad = new AssemblyName(assemblyName + ", Version=" + version);
                    var assembly = Assembly.Load(assemblyToLoad);
                    var type = assembly.GetType(typeName);
                    // The type needs a public parameterless constructor.
                    provider = (IWorkflowProvider)Activator.CreateInstance(type);
                    if(provider == null) throw new Exception("Unable to initiliaze WorkflowProvider");
                }
            }

            var domain = configuration["Domain"];
            var workflowTypeName = configuration["WorkflowTypeName"];
            var workflowTypeVersion = configuration["Version"];
            
            var initiatorSections = configuration.GetSection("OrchestrationInitiator").GetChildren();
            foreach(var section in initiatorSections)
            {
                if(section.Key == "Assembly")
                {
                    var sectionValues = section.GetChildren();
                    string assemblyName = sectionValues.ElementAt(0).Value;
                    string typeName = sectionValues.ElementAt(1).Value;
                    string version = sectionValues.ElementAt(2).Value;
                    var assemblyToLoad = new AssemblyName(assemblyName + ", Version=" + version);
                    var assembly = Assembly.Load(assemblyToLoad);
                    var type = assembly.GetType(typeName);
                    initiator = (IOrchestrationInitiator)Activator.CreateInstance(type);
                    if(initiator == null) throw new Exception("Unable to initiliaze Orchestrtaion Initiator");
                }
            }

            var pollingInterval = configuration["PollingIntervalInMilliseconds"];
            int sleepInterval = 0;
            // A missing or empty setting leaves zero, so attempts run back to back. A non-numeric
            // value throws before the loop and ends the program, while "5000" waits five seconds.
            if(!string.IsNullOrEmpty(pollingInterval))  sleepInterval = Convert.ToInt32(pollingInterval);
            while(true)
            {
                try
                {
                    Console.WriteLine("Initiating workflow");
                    initiator.InitiateWorkflow(workflowTypeName, workflowTypeVersion, domain, provider);
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                System.Threading.Thread.Sleep(sleepInterval);
            }
        }

        public static IConfiguration LoadConfiguration()
        {
            string basePath = Directory.GetCurrentDirectory();
            var builder = new ConfigurationBuilder()
                                .SetBasePath(basePath)
                                .AddJsonFile("appsettings.json")
                                .AddEnvironmentVariables("pinecone_");
            return builder.Build();
        }
    }
}
