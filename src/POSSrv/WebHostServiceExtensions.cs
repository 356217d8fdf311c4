using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.ServiceProcess;

namespace POSSrv
{
    public class WebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        private Microsoft.Extensions.Logging.ILogger _logger;

        public WebHostService(IWebHost host)
            : base(host)
        {
            _logger = host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<WebHostService>>(); ;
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
