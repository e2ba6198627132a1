using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PineCone.Model;
using PineCone.WorkflowProvider.AWS;

namespace PineCone.Services.Controllers
{
    /// <summary>
    /// Hosts the controllers with views; the request body is bound with Newtonsoft.Json.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddControllersWithViews().AddNewtonsoftJson();
            builder.Services.AddSingleton<IWorkflowProvider, AWSWorkflowProvider>();

            var app = builder.Build();
            app.MapControllers();
            app.Run();
        }
    }
}
