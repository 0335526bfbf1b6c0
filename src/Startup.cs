/*
 * Reads the tool paths from configuration and builds the web host: MVC controllers with camelCase
 * JSON, the renderer and CPU-stats services, a SignalR hub and Swagger. ASP.NET Core calls the
 * constructor first, then ConfigureServices, then Configure. Missing paths are only logged and do
 * not stop startup.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BGRendererMax.Middleware;
using BGRendererMax.Models;
using BGRendererMax.WSServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BGRendererMax
{
    public class Startup
    {
        /// <summary>
        /// An empty ffmpeg, processThrottler or audioPlayer value is logged as fatal and written to
        /// the console, but construction still finishes. A missing aftercodecs value goes only to
        /// the Serilog log.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            var ffmpeg = Configuration.GetValue<string>("ffmpeg");
            var aftercodecs = Configuration.GetValue<string>("aftercodecs");
            var processThrottler = Configuration.GetValue<string>("processThrottler");
            var audioPlayer = Configuration.GetValue<string>("audioPlayer");
            if (string.IsNullOrEmpty(ffmpeg) || 
                string.IsNullOrEmpty(processThrottler) || 
                string.IsNullOrEmpty(audioPlayer))
            {
                Log.Fatal("Just can't. Incorrect startup args");
                Console.WriteLine("Just can't. Incorrect startup args.");
            }

            if (string.IsNullOrEmpty(aftercodecs))
            {
                Log.Fatal("No aftercodecs provided");
            }
        }

        private IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Limits controller discovery to this assembly, and the manager is registered as a
            // singleton so MVC uses this instance.
            var manager = new ApplicationPartManager
            {
                ApplicationParts = { new AssemblyPart(typeof(Startup).Assembly) }
            };
            services.AddCors();
            services.AddSingleton(manager);
            // Endpoint routing is turned off because UseMvc in Configure throws while it is
            // enabled.
            services.AddMvcCore(option => option.EnableEndpointRouting = false)
                .AddJsonOptions(options =>
                    {
                        options.JsonSerializerOptions.DictionaryKeyPolicy = JsonNamingPolicy.CamelCase;
                        options.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                    }
                ).AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                })
                .AddApiExplorer();
            // StatusBroadcaster asks for this registration as BackgroundService and casts it to
            // AeRendererHostedService, so the implementation here must stay that type.
            services.AddSingleton<BackgroundService, AeRendererHostedService>();
            services.AddSingleton<IHostedService, AeRenderCoreCpuStatsService>();
            services.AddSignalR(hubOptions =>
            {
                hubOptions.EnableDetailedErrors = true;
                // The server pings each client every 15 seconds so that idle connections stay
                // open.
                hubOptions.KeepAliveInterval = TimeSpan.FromSeconds(15);
            });
            services.AddSwaggerGen(c =>
            {
                c.IgnoreObsoleteProperties();
                c.MapType<JsonElement>(() => new OpenApiSchema {Type = "object"});
                c.SwaggerDoc("v1", new OpenApiInfo {Title = "BgRenderer Api", Version = "v1"});
                c.OperationFilter<CustomHeaderSwaggerAttribute>();
                // Uses the controller method name as the operation id, or null when no method info
                // can be found.
                c.CustomOperationIds(apiDesc =>
                    apiDesc.TryGetMethodInfo(out var methodInfo) ? methodInfo.Name : null);
            });
        }

        public void Configure(IApplicationBuilder app, IHostEnvironment env)
        {
            // These two middlewares run first, ahead of CORS and MVC, in the order added.
            app.UseFrontendVersionCompatibilityMiddleware();
            app.UsePayloadLoggerMiddleware();
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Allows requests from any origin, with any method and header.
            app.UseCors(options => { options.WithOrigins("*").AllowAnyMethod().AllowAnyHeader(); });
            // MVC's conventional routing runs before UseRouting, and the SignalR hub is then
            // served at "/broadcaster" through endpoint routing.
            app.UseMvc();
            app.UseRouting();
            app.UseEndpoints(endpoints => { endpoints.MapHub<StatusBroadcaster>("/broadcaster"); });
            app.UseSwagger();
            // Points the UI at the JSON document that UseSwagger serves under the "v1" name given
            // to SwaggerDoc.
            app.UseSwaggerUI(c => { c.SwaggerEndpoint("/swagger/v1/swagger.json", "BgRenderer Api"); });
        }
    }
}
