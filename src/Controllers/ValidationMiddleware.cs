/*
 * Pass-through ASP.NET Core middleware. Invoke awaits the next delegate in the pipeline with the
 * same context and adds no work before or after it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace POSServer.Controllers
{
    public class ValidationMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<ValidationMiddleware> _logger;

        public ValidationMiddleware(RequestDelegate next, ILogger<ValidationMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            await _next(context);
        }

    }
}
