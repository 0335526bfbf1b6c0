using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace BGRendererMax.Middleware
{
    /// <summary>
    /// Logs each request's method, path and body, and leaves the body readable for what follows.
    /// </summary>
    public static class PayloadLoggerMiddleware
    {
        public static IApplicationBuilder UsePayloadLoggerMiddleware(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                context.Request.EnableBuffering();
                string body = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
                context.Request.Body.Position = 0;
                Log.Information("{Method} {Path} {Body}", context.Request.Method, context.Request.Path, body);
                await next();
            });
        }
    }
}
