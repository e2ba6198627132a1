using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PineCone.Model;
using System;

namespace PineCone.Services.Controllers
{
    /// <summary>
    /// [controller] resolves to "Workflow", so a call looks like POST
    /// api/Workflow/RunSynchronous/{domain}/{type}/{version}.
    /// </summary>
    [Route("api/[controller]")]
    public class WorkflowController : Controller
    {
        private IWorkflowProvider _provider;

        /// <summary>
        /// Required to enable the controller to run.
        /// </summary>
        /// <returns></returns>
        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">The workflow concrete instance provider</param>
        public WorkflowController(IWorkflowProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Initiates the specified workflow
        /// </summary>
        /// <remarks> This method will execute a workflow then return control straight away.</remarks>
        /// <param name="domainName">The workflow domain</param>
        /// <param name="workflowTypeName">The workflow type</param>
        /// <param name="version">The version of the workflow</param>
        /// <param name="jsonObject">The initial state</param>
        /// <returns>Returns no content if success otherwise an error 500</returns>
        [HttpPost("Initiate/{domainName}/{workflowTypeName}/{version}")]
        public ActionResult InitiateWorkflow(string domainName, string workflowTypeName, string version, [FromBody] Object jsonObject)
        {
            ActionResult retVal = null;

            try
            {
                // The body arrives as an untyped object and is turned back into a JSON string for
                // the provider. A missing or unparseable body binds as null and is passed on as
                // the text "null".
                string json = JsonConvert.SerializeObject(jsonObject);
                // The provider takes type, version, domain, which is not the route's order of
                // domain, type, version; keep the arguments in this order.
                _provider.InitiateWorkflow(workflowTypeName, version, domainName, json);
                retVal = NoContent();
            }
            catch (Exception exp)
            {
                // Every exception, including one from serialization, becomes a 500 that carries
                // only the exception message.
                retVal = StatusCode(500, new ErrorMessage<string>(exp.Message));
            }
            return retVal;
        }

        /// <summary>
        /// Runs the specified workflow
        /// </summary>
        /// <remarks> This method will execute the workflow and return the result of the workflow.</remarks>
        /// <param name="domainName">The workflow domain</param>
        /// <param name="workflowTypeName">The workflow type</param>
        /// <param name="version">The version of the workflow</param>
        /// <param name="jsonObject">The initial state</param>
        /// <returns>The resultant state object</returns>
        [HttpPost("RunSynchronous/{domainName}/{workflowTypeName}/{version}")]
        public ActionResult RunWorkflow(string domainName, string workflowTypeName, string version, [FromBody] Object jsonObject)
        {
            ActionResult retVal = null;

            try
            {
                string json = JsonConvert.SerializeObject(jsonObject);
                string result = _provider.RunSynchronousWorkflow(workflowTypeName, version, domainName, json);
                retVal = Ok(result);
            }
            catch (Exception exp)
            {
                retVal = StatusCode(500, new ErrorMessage<string>(exp.Message));
            }
            return retVal;
        }
    }
}
