/*
 * Sets up the ASP.NET Core host. ConfigureServices enables synchronous body I/O, a default CORS
 * policy tied to the configured port, MVC without endpoint routing, and a Swagger document built
 * from the assembly's XML comments. Configure then builds the pipeline in order: validation
 * middleware, CORS, static files, the exception page or handler, WebSockets, Swagger, and MVC.
 */
using System.Reflection;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.WebSockets;

namespace POSServer
{
    public class Startup
    {

        private readonly string _title = "Northwind PayLink API";
        private readonly string _version = "v1";

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Kestrel rejects synchronous reads and writes of request and response bodies unless
            // this flag is set.
            services.Configure<KestrelServerOptions>(options => { options.AllowSynchronousIO = true; });

            services.AddCors(options =>
            {
                options.AddDefaultPolicy(builder =>
                {
                    // The origin pattern uses Program.POSConfig.port, so that configuration must
                    // be loaded before the host calls ConfigureServices.
                    builder.WithOrigins($"http://*:{Program.POSConfig.port}").AllowAnyHeader().AllowAnyMethod();
                });
            });

            services.AddMvc(options =>
                    {
                        // Endpoint routing is turned off because the pipeline uses UseMvc, which
                        // needs it disabled.
                        options.EnableEndpointRouting = false;
                    })
                    .SetCompatibilityVersion(
                        CompatibilityVersion.Version_2_2);

            services.AddOptions();

            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc(_version, new Microsoft.OpenApi.Models.OpenApiInfo { Version = _version, Title = _title, Description = _title + " (" + _version + ")"});
                // The XML documentation file name comes from the executing assembly's name and is
                // looked up in the application base directory.
                string xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, xmlFile));
            });

        }

        public void Configure(IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IHostingEnvironment env)
        {
            // Registered first, so it sees every request before the other middleware, and
            // exceptions it throws are outside the exception handler added later.
            app.UseMiddleware<Controllers.ValidationMiddleware>();

            app.UseCors();
            app.UseStaticFiles();

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
            }

            // The receive buffer size matches WebSocketHandler.BufferSize, and keep-alive frames
            // are sent every 60 seconds.
            app.UseWebSockets(new WebSocketOptions()
            {
                KeepAliveInterval = TimeSpan.FromSeconds(60),
                ReceiveBufferSize = WebSocketService.WebSocketHandler.BufferSize
            });
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint($"/swagger/{_version}/swagger.json", _title + " (" + _version + ")");
            });
            app.UseMvc();
        }
    }
}
