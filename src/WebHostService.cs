using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.ServiceProcess;

namespace POSServer
{
    public class WebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        private ILogger _logger;

        public WebHostService(IWebHost host) : base(host)
        {
            _logger = host.Services.GetRequiredService<ILogger<WebHostService>>();
        }

        protected override void OnStarting(string[] args)
        {
#if DEBUG
            Debugger.Launch();
#endif
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            base.OnStopping();
        }
    }

    public static class WebHostServiceExtensions
    {
        public static void RunAsCustomService(this IWebHost host)
        {
            var webHostService = new WebHostService(host);
            ServiceBase.Run(webHostService);
        }
    }
}
